/*
 * Link between a Canal and an Empresa, keyed by the pair (IdCanal, IdEmpresa).
 */
namespace SevenDatos
{
    public partial class CanalEmpresa
    {
        public long IdCanal { get; set; }
        public long IdEmpresa { get; set; }

        public virtual Canal Canal { get; set; }
        public virtual Empresa Empresa { get; set; }
    }
}
