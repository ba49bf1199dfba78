namespace SevenAuthComponente
{
    using GenericClases;
    using PsigInterfaces;
    using UtilesGenerales;
    using UtilesGenerales.Excepciones;

    /// <summary>
    ///  Constantes Componente Actualizador
    /// </summary>
    public class ConstantesComponenteActualizador : ConstantesComponente
    {
        /// <summary>
        /// Verifica que toda la informacion que actualizo de manera correcta con una transaccion
        /// </summary>
        public const string ModificarActualizador = "ModificarActualizador";
    }
}
