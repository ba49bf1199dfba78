/*
 * Defines the "Entidad" key that ComponenteMenu.DoUpdate matches to run a menu update.
 */
namespace SevenAuthComponente
{
    public class ConstantesComponenteMenu : ConstantesComponente
    {        
        #region Constantes

        public const string Entidad = "Entidad";

        #endregion
    }
}
