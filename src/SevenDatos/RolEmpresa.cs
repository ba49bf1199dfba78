/*
 * Role defined for one company, keyed by IdRolEmpresa, with its entity actions, its users and its
 * system actions; IdRolGenerico is nullable.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class RolEmpresa
    {
        /// <summary>
        /// The three collections start as empty sets; RolEmpresaUsuario and RolEmpresaAccionSistema
        /// carry IdRolEmpresa in their keys, so removing a child from its set deletes that row.
        /// </summary>
        public RolEmpresa()
        {
            this.AccionEntidadRolEmpresa = new HashSet<AccionEntidadRolEmpresa>();
            this.RolEmpresaUsuario = new HashSet<RolEmpresaUsuario>();
            this.RolEmpresaAccionSistema = new HashSet<RolEmpresaAccionSistema>();
        }

        public long IdRolEmpresa { get; set; }
        public long IdEmpresa { get; set; }
        public string NombreRol { get; set; }
        public string DescripcionRol { get; set; }
        public long? IdRolGenerico { get; set; }
        public long VersionFila { get; set; }

        public virtual Empresa Empresa { get; set; }
        public virtual ICollection<AccionEntidadRolEmpresa> AccionEntidadRolEmpresa { get; set; }
        public virtual ICollection<RolEmpresaUsuario> RolEmpresaUsuario { get; set; }
        public virtual ICollection<RolEmpresaAccionSistema> RolEmpresaAccionSistema { get; set; }
    }
}
