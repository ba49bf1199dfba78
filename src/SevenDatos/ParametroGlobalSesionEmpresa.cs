/*
 * Value of a global parameter for one session and company, keyed by those three ids.
 */
namespace SevenDatos
{
    public partial class ParametroGlobalSesionEmpresa
    {
        public long IdSesion { get; set; }
        public long IdEmpresa { get; set; }
        public long IdParametroGlobal { get; set; }
        public string Valor { get; set; }
        public long VersionFila { get; set; }
    }
}
