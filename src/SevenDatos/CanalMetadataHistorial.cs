/*
 * Dated past value of a metadata field, keyed by (IdCanalMetadata, Fecha), optionally pointing to
 * an ArchivoMsg.
 */
using System;

namespace SevenDatos
{
    public partial class CanalMetadataHistorial
    {
        public long IdCanalMetadata { get; set; }
        public DateTime Fecha { get; set; }
        public string Valor { get; set; }
        public long? IdArchivo { get; set; }

        public virtual ArchivoMsg ArchivoMsg { get; set; }
    }
}
