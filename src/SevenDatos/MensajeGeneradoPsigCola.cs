/*
 * Queue row that shares its key with exactly one MensajeGeneradoPsig.
 */
namespace SevenDatos
{
    public partial class MensajeGeneradoPsigCola
    {
        public long IdMensajeGeneradoPsig { get; set; }

        public virtual MensajeGeneradoPsig MensajeGeneradoPsig { get; set; }
    }
}
