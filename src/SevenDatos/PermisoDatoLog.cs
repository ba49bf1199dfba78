/*
 * Log row with the fields of PermisoDatoExplotado plus an integer AccionLog and no VersionFila,
 * keyed by IdPermisoDatoLog.
 */
namespace SevenDatos
{
    public partial class PermisoDatoLog
    {
        public long IdPermisoDatoLog { get; set; }
        public long IdEmpresa { get; set; }
        public long IdUsuario { get; set; }
        public string EntidadCodigo { get; set; }
        public string Accion { get; set; }
        public string Valor { get; set; }
        public int IndiceAccion { get; set; }
        public bool CriterioAuthPositivo { get; set; }
        public int AccionLog { get; set; }
    }
}
