/*
 * Declares the Entidad key constant for the AccionSistema component.
 */
namespace SevenAuthComponente
{
    public class ConstantesComponenteAccionSistema : ConstantesComponente
    {
        public const string Entidad = "Entidad";
    }
}
