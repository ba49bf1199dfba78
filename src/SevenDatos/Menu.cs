/*
 * Menu code of one company, keyed by IdMenu and linked to Empresa through IdEmpresa.
 */
namespace SevenDatos
{
    public partial class Menu
    {
        public long IdMenu { get; set; }
        public string Codigo { get; set; }
        public long IdEmpresa { get; set; }
        public long VersionFila { get; set; }

        public virtual Empresa Empresa { get; set; }
    }
}
