/*
 * Channel row keyed by IdCanal, with its metadata field definitions and the companies it is linked
 * to through CanalEmpresa.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class Canal
    {
        /// <summary>
        /// Both collections start as empty sets, so children can be added to a new Canal before it
        /// is saved.
        /// </summary>
        public Canal()
        {
            this.CanalMetadata = new HashSet<CanalMetadata>();
            this.CanalEmpresa = new HashSet<CanalEmpresa>();
        }

        public long IdCanal { get; set; }
        public string Codigo { get; set; }
        public string Descripcion { get; set; }
        public string Implementacion { get; set; }
        public long VersionFila { get; set; }

        public virtual ICollection<CanalMetadata> CanalMetadata { get; set; }
        public virtual ICollection<CanalEmpresa> CanalEmpresa { get; set; }
    }
}
