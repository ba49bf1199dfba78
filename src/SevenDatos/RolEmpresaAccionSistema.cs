/*
 * Grant of one AccionSistema to one RolEmpresa, keyed by (IdRolEmpresa, IdAccionSistema) and
 * holding a boolean criterion.
 */
namespace SevenDatos
{
    public partial class RolEmpresaAccionSistema
    {
        public long IdRolEmpresa { get; set; }
        public long IdAccionSistema { get; set; }
        public bool CriterioAuthAccionSistema { get; set; }
        public long VersionFila { get; set; }

        public virtual RolEmpresa RolEmpresa { get; set; }
        public virtual AccionSistema AccionSistema { get; set; }
    }
}
