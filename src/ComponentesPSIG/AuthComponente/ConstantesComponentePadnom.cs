/*
 * Defines the "Entidad" key that ComponentePadnom.DoUpdate matches to run a Padnom update.
 */
namespace SevenAuthComponente
{
    public class ConstantesComponentePadnom : ConstantesComponente
    {        
        #region Constantes

        public const string Entidad = "Entidad";

        #endregion
    }
}
