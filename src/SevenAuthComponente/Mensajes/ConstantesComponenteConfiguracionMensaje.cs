/*
 * Adds the key "Entidad" to the constants inherited from ConstantesComponente.
 */
using SevenAuthComponente.Mensajes;

namespace SevenAuthComponente.Mensajes
{
    public class ConstantesComponenteConfiguracionMensaje : ConstantesComponente
    {
        public const string Entidad = "Entidad";
    }
}
