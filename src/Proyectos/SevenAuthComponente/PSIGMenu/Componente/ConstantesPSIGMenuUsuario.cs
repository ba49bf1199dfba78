/*
 * Holds an entity constant with the same string as ConstantesPSIGMenu.Entidad.
 */
namespace SevenAuthComponente
{
    public class ConstantesPSIGMenuUsuario: ConstantesComponente
    {
        public const string Entidad = "Entidad";
    }
}
