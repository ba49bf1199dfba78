/*
 * Value of one connection attribute for one company, keyed by (IdEmpresa, IdAtributoConexion).
 */
namespace SevenDatos
{
    public partial class EmpresaAtributosConexion
    {
        public long IdEmpresa { get; set; }
        public long IdAtributoConexion { get; set; }
        public string Valor { get; set; }

        public virtual Empresa Empresa { get; set; }
        public virtual AtributosConexion AtributosConexion { get; set; }
    }
}
