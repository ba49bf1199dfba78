using UtilesGenerales.Excepciones;

namespace SevenAuthComponente
{
    /// <summary>
    /// Representa las excepciones generadas por esta entidad.
    /// </summary>
    public class ConstantesComponenteAccionEntidad : ConstantesComponente
    {
        /// <summary>
        /// DoUpdate modifies only for this value; any other returns null.
        /// </summary>
        public const string Entidad = "Entidad";    
    }
}
