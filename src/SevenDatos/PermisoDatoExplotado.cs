/*
 * Per-company, per-user data permission row holding an entity code, an action, a value and an
 * action index with a boolean criterion, keyed by its own id.
 */
namespace SevenDatos
{
    public partial class PermisoDatoExplotado
    {
        public long IdPermisoDatoExplotado { get; set; }
        public long IdEmpresa { get; set; }
        public long IdUsuario { get; set; }
        public string EntidadCodigo { get; set; }
        public string Accion { get; set; }
        public string Valor { get; set; }
        public int IndiceAccion { get; set; }
        public bool CriterioAuthPositivo { get; set; }
        public long VersionFila { get; set; }
    }
}
