/*
 * Entity for a terminal of a company: keys, name, description and row version, with navigation to
 * its Empresa and its ParametroGlobalEmpresaUsuario rows.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class Terminal
    {
        public Terminal()
        {
            // Starts the set empty so callers can add rows without a null check.
            this.ParametroGlobalEmpresaUsuario = new HashSet<ParametroGlobalEmpresaUsuario>();
        }

        public long IdTerminal { get; set; }
        public long IdEmpresa { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
        public long VersionFila { get; set; }

        public virtual Empresa Empresa { get; set; }
        public virtual ICollection<ParametroGlobalEmpresaUsuario> ParametroGlobalEmpresaUsuario { get; set; }
    }
}
