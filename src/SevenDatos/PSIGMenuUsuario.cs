/*
 * Menu entry of a company keyed by IdMenu, with nullable IdMenuPadre and IdAccionSistema, so a row
 * may have no parent and no action.
 */
namespace SevenDatos
{
    public partial class PSIGMenuUsuario
    {
        public long IdMenu { get; set; }
        public string TipoMenu { get; set; }
        public long IdEmpresa { get; set; }
        public long? IdMenuPadre { get; set; }
        public long Orden { get; set; }
        public string Data { get; set; }
        public string Descripcion { get; set; }
        public string PalabrasClaves { get; set; }
        public long? IdAccionSistema { get; set; }
        public long VersionFila { get; set; }
    }
}
