/*
 * Declares string constants naming session update operations, added to what the base
 * ConstantesComponente class declares.
 */
namespace SevenAuthComponente
{
    public class ConstantesComponenteSesion : ConstantesComponente
    {
        public const string ActualizarHoraUltimaAccion = "ActualizarHoraUltimaAccion";

        public const string ActualizarEmail = "ActualizarEmail";

        public const string ActualizarTerminal = "ActualizarTerminal";
    }
}
