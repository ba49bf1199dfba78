/*
 * Value of one CanalMetadata field in one MensajeGenerado, stored as text with an optional
 * ArchivoMsg reached through nullable IdArchivo.
 */
namespace SevenDatos
{
    public partial class MensajeGeneradoValor
    {
        public long IdMensajeGeneradoValor { get; set; }
        public long IdMensajeGenerado { get; set; }
        public long IdCanalMetadata { get; set; }
        public string Valor { get; set; }
        public long? IdArchivo { get; set; }

        public virtual ArchivoMsg ArchivoMsg { get; set; }
    }
}
