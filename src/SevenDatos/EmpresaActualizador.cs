/*
 * Row tying a server from ServidoresActualizadores to an ActualizadorXEmpresa assignment, found by
 * the pair (IdEmpresa, IdActualizador). Deleting that assignment also deletes these rows, through
 * the cascade set in SevenAuthEntities.
 */
namespace SevenDatos
{
    public partial class EmpresaActualizador
    {
        public long IdEmpresaActualizador { get; set; }
        public long IdEmpresa { get; set; }
        public long IdActualizador { get; set; }
        public long IdServidoresActualizadores { get; set; }
        public bool EstadoLogico { get; set; }
        public bool NotificacionCambioEstado { get; set; }
        public string Mensaje { get; set; }
        public long VersionFila { get; set; }

        public virtual ActualizadorXEmpresa ActualizadorXEmpresa { get; set; }
        public virtual ServidoresActualizadores ServidoresActualizadores { get; set; }
    }
}
