/*
 * Installation row keyed by IdInstalacion, holding IdEmpresaGenerica and the users linked through
 * InstalacionUsuario; that collection starts empty so links can be added before saving.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class Instalacion
    {
        public Instalacion()
        {
            this.InstalacionUsuario = new HashSet<InstalacionUsuario>();
        }

        public long IdInstalacion { get; set; }
        public string Descripcion { get; set; }
        public long IdEmpresaGenerica { get; set; }
        public string EncriptadoPM { get; set; }
        public long VersionFila { get; set; }

        public virtual ICollection<InstalacionUsuario> InstalacionUsuario { get; set; }
    }
}
