/*
 * One value and its positive or negative criterion for a single grant, tied to it by
 * IdAccionEntidadRolEmpresa.
 */
namespace SevenDatos
{
    public partial class AccionEntidadRolEmpresaDato
    {
        public long IdAccionEntidadRolEmpresa { get; set; }
        public string Valor { get; set; }
        public bool CriterioAuthPositivo { get; set; }

        public virtual AccionEntidadRolEmpresa AccionEntidadRolEmpresa { get; set; }
    }
}
