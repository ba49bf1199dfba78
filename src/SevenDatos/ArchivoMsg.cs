/*
 * Stored file row with its name, content type and raw bytes, keyed by IdArchivo.
 */
namespace SevenDatos
{
    public partial class ArchivoMsg
    {
        public long IdArchivo { get; set; }
        public string Nombre { get; set; }
        public string ContentType { get; set; }
        public byte[] Valor { get; set; }
    }
}
