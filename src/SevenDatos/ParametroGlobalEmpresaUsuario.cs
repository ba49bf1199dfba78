/*
 * Value of one global parameter for a company, user and terminal; the four ids together form the
 * key, so each combination holds one value.
 */
namespace SevenDatos
{
    public partial class ParametroGlobalEmpresaUsuario
    {
        public long IdParametroGlobal { get; set; }
        public long IdEmpresa { get; set; }
        public long IdUsuario { get; set; }
        public long IdTerminal { get; set; }
        public string Valor { get; set; }
        public long VersionFila { get; set; }

        public virtual ParametroGlobal ParametroGlobal { get; set; }
        public virtual Empresa Empresa { get; set; }
    }
}
