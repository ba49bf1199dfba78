namespace SevenAuthComponente
{
    /// <summary>
    /// Clase que tiene las constantes que usa componente EmpresaActualizador
    /// </summary>    
    public class ConstantesComponenteEmpresaActualizador : ConstantesComponente
    {
        /// <summary>
        /// De la base
        /// </summary>
        public const string Entidad = "Entidad";

        #region Identificadores de métodos

        /// <summary>
        /// Mensaje de EmpresaActualizador
        /// </summary>
        public const string AgregarActualizador = "AgregarActualizador";
        /// <summary>
        /// Mensaje de EmpresaActualizador
        /// </summary>
        public const string BorrarActualizador = "BorrarActualizador";


        #endregion
    }
}
