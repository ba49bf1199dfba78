/*
 * Per-company, per-user permission row for one AccionSistema, with ControladorPsig and AccionPsig
 * names and a boolean criterion, keyed by IdPermisoAccionSistemaExplotado.
 */
namespace SevenDatos
{
    public partial class PermisoAccionSistemaExplotado
    {
        public long IdPermisoAccionSistemaExplotado { get; set; }
        public long IdEmpresa { get; set; }
        public long IdUsuario { get; set; }
        public long IdAccionSistema { get; set; }
        public string ControladorPsig { get; set; }
        public string AccionPsig { get; set; }
        public bool CriterioAuthAccionSistema { get; set; }
        public long VersionFila { get; set; }
    }
}
