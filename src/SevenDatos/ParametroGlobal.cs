/*
 * Global parameter definition keyed by IdParametroGlobal, with the values set for each company,
 * user and terminal in ParametroGlobalEmpresaUsuario; that collection starts empty.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class ParametroGlobal
    {
        public ParametroGlobal()
        {
            this.ParametroGlobalEmpresaUsuario = new HashSet<ParametroGlobalEmpresaUsuario>();
        }

        public long IdParametroGlobal { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
        public string Clasificacion { get; set; }
        public long VersionFila { get; set; }

        public virtual ICollection<ParametroGlobalEmpresaUsuario> ParametroGlobalEmpresaUsuario { get; set; }
    }
}
