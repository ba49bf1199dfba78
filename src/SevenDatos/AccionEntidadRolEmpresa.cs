/*
 * Grant of one AccionEntidad to one RolEmpresa, with its per-value rows in
 * AccionEntidadRolEmpresaDato, a collection the constructor starts empty.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class AccionEntidadRolEmpresa
    {
        public AccionEntidadRolEmpresa()
        {
            this.AccionEntidadRolEmpresaDato = new HashSet<AccionEntidadRolEmpresaDato>();
        }

        public long IdAccionEntidadRolEmpresa { get; set; }
        public long IdRolEmpresa { get; set; }
        public long IdAccionEntidad { get; set; }
        /// <summary>
        /// This is nullable here, while AccionEntidadRolEmpresaDato.CriterioAuthPositivo is not, so
        /// code reading it must handle null.
        /// </summary>
        public bool? CriterioAuthPositivo { get; set; }
        public long VersionFila { get; set; }

        public virtual AccionEntidad AccionEntidad { get; set; }
        public virtual RolEmpresa RolEmpresa { get; set; }
        public virtual ICollection<AccionEntidadRolEmpresaDato> AccionEntidadRolEmpresaDato { get; set; }
    }
}
