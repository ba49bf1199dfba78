/*
 * Membership of a user in a company, keyed by (IdEmpresa, IdUsuario), with per-user start
 * settings; its two nullable criteria may be left unset.
 */
namespace SevenDatos
{
    public partial class EmpresaUsuario
    {
        public long IdEmpresa { get; set; }
        public long IdUsuario { get; set; }
        public bool EmpresaPrincipal { get; set; }
        public string ComAutoExec { get; set; }
        public string URLInicial { get; set; }
        public bool? CriterioAnteAusencia { get; set; }
        public bool? CriterioAnteContradiccion { get; set; }
        public long VersionFila { get; set; }

        public virtual Empresa Empresa { get; set; }
        public virtual Usuario Usuario { get; set; }
    }
}
