/*
 * Holds the entity constant that DoUpdate compares against to choose MenusModificar.
 */
namespace SevenAuthComponente
{
    public class ConstantesPSIGMenu: ConstantesComponente
    {
        public const string Entidad = "Entidad";
    }
}
