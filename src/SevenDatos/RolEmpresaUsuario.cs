/*
 * Assignment of a Usuario to a RolEmpresa, keyed by (IdUsuario, IdRolEmpresa), with an EsBase flag
 * and a MotivoCreate text.
 */
namespace SevenDatos
{
    public partial class RolEmpresaUsuario
    {
        public long IdUsuario { get; set; }
        public long IdRolEmpresa { get; set; }
        public bool EsBase { get; set; }
        public string MotivoCreate { get; set; }
        public long VersionFila { get; set; }

        public virtual RolEmpresa RolEmpresa { get; set; }
        public virtual Usuario Usuario { get; set; }
    }
}
