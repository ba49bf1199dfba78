/*
 * Holds the same "Entidad" value as the configuration-message class, so DoUpdate accepts either.
 */
using SevenAuthComponente.Mensajes;

namespace SevenAuthComponente.Mensajes
{
    public class ConstantesComponenteMensajeGenerado : ConstantesComponente
    {
        public const string Entidad = "Entidad";

    }
}
