namespace SevenAuthComponente.TipoRetornoNegocio
{
    /// <summary>
    /// Tipo de retono de la validación del permiso
    /// </summary>
    public class RetornoValidarPermiso
    {
        /// <summary>
        /// Valor que determinal si el usuario tiene permisos la funcionalidad
        /// </summary>
        public bool EsValido { get; set; }

        /// <summary>
        /// Si se ha tenido que determinal el permiso por defecto por que no se
        /// encontro en la matriz el permiso.
        /// </summary>
        public bool ValorDeterminado { get; set; }

        /// <summary>
        /// Determinal si la sesión ha expirado 
        /// </summary>
        public bool ExpiroSesion { get; set; }
    }
}
