/*
 * Metadata field definition of one Canal, found through IdCanal, with its current values per
 * occurrence and a dated history of past values.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class CanalMetadata
    {
        /// <summary>
        /// Both collections start empty, so values and history can be attached to a new definition
        /// before saving.
        /// </summary>
        public CanalMetadata()
        {
            this.CanalMetadataValor = new HashSet<CanalMetadataValor>();
            this.CanalMetadataHistorial = new HashSet<CanalMetadataHistorial>();
        }

        public long IdCanalMetadata { get; set; }
        public long IdCanal { get; set; }
        public string Codigo { get; set; }
        public string Texto { get; set; }
        public string Formato { get; set; }
        public string Tipo { get; set; }
        public bool Encriptado { get; set; }
        public int MinOccurs { get; set; }
        public int MaxOccurs { get; set; }
        /// <summary>
        /// Largo is nullable, so a field may have no length stored.
        /// </summary>
        public int? Largo { get; set; }
        public int MetadataType { get; set; }
        public long VersionFila { get; set; }

        public virtual Canal Canal { get; set; }
        public virtual ICollection<CanalMetadataValor> CanalMetadataValor { get; set; }
        public virtual ICollection<CanalMetadataHistorial> CanalMetadataHistorial { get; set; }
    }
}
