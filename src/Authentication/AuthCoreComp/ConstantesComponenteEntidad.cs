namespace SevenAuthComponente
{
    using GenericClases;
    using PsigInterfaces;
    using UtilesGenerales;
    using UtilesGenerales.Excepciones;

    /// <summary>
    ///  Constantes Componente Entidad
    /// </summary>
    public class ConstantesComponenteEntidad : ConstantesComponente
    {

        /// <summary>
        /// Verifica que toda la informacion que cambio de manera correcta con una transaccion
        /// </summary>
        public const string Entidad = "Entidad";

        /// <summary>
        /// Verifica que toda la informacion agregada al AccionEntidadRolEmpresa fue de manera correcta con una transaccion.
        /// </summary>
        public const string AgregarAccionEntidad = "AgregarAccionEntidad";
    }
    
}
