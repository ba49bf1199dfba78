/*
 * Queue row that shares its key with exactly one MensajeGenerado.
 */
namespace SevenDatos
{
    public partial class MensajeGeneradoCola
    {
        public long IdMensajeGenerado { get; set; }

        public virtual MensajeGenerado MensajeGenerado { get; set; }
    }
}
