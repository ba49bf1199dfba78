/*
 * Defscom row keyed by IdDefscom and tied to one AccionSistema through IdAccionSistema, holding an
 * entity name, four integer action settings and two flags.
 */
namespace SevenDatos
{
    public partial class Defscom
    {
        public long IdDefscom { get; set; }
        public string Codigo { get; set; }
        public string EntidadBase { get; set; }
        public long IdAccionSistema { get; set; }
        public int AccionGeneral { get; set; }
        public int AccionLinea { get; set; }
        public int AccionMarca { get; set; }
        public int AccionToolBar { get; set; }
        public bool AccionPorDefecto { get; set; }
        public bool IconoEnLinea { get; set; }
        public long VersionFila { get; set; }

        public virtual AccionSistema AccionSistema { get; set; }
    }
}
