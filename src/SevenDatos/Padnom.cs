/*
 * Padnom code of one company, keyed by IdPadnom and linked to Empresa through IdEmpresa.
 */
namespace SevenDatos
{
    public partial class Padnom
    {
        public long IdPadnom { get; set; }
        public string Codigo { get; set; }
        public long IdEmpresa { get; set; }
        public long VersionFila { get; set; }

        public virtual Empresa Empresa { get; set; }
    }
}
