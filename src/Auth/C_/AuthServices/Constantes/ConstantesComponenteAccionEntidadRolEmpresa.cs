using SevenDatos;
using UtilesLogEntidad;

namespace SevenAuthComponente
{
    /// <summary>
    /// Clase que contendrá todas las contantes para el uso del componente del aplicativo
    /// </summary>
    public class ConstantesComponenteAccionEntidadRolEmpresa : ConstantesComponente
    {
        /// <summary>
        /// Constante que representa a la entidad
        /// </summary>
        public const string Entidad = "Entidad";
        
        /// <summary>
        /// Constante que representa a la al suceso de Agregar Registro AccionEntidadRolEmpresaDato
        /// </summary>
        public const string AgregarDatoEnAccionEntidadRolEmpresa = "AgregarDatoEnAccionEntidadRolEmpresa";

        /// <summary>
        /// Constante que representa a la al suceso de Eliminar Registro AccionEntidadRolEmpresaDato
        /// </summary>
        public const string EliminarDatoEnAccionEntidadRolEmpresa = "EliminarDatoEnAccionEntidadRolEmpresa";
    }
}
