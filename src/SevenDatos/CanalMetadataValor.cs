/*
 * Value of a CanalMetadata field at one Ocurrencia, as text plus an optional ArchivoMsg reached
 * through nullable IdArchivo.
 */
namespace SevenDatos
{
    public partial class CanalMetadataValor
    {
        public long IdCanalMetadataValor { get; set; }
        public long IdCanalMetadata { get; set; }
        public long Ocurrencia { get; set; }
        public string Valor { get; set; }
        public long? IdArchivo { get; set; }

        public virtual ArchivoMsg ArchivoMsg { get; set; }
    }
}
