/*
 * Entity for one action on an entity, with its IndiceAccion, tied to the roles that hold it
 * through AccionEntidadRolEmpresa; the constructor starts that collection empty, so rows can be
 * added at once.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class AccionEntidad
    {
        public AccionEntidad()
        {
            this.AccionEntidadRolEmpresa = new HashSet<AccionEntidadRolEmpresa>();
        }

        public long IdAccionEntidad { get; set; }
        public long IdEntidad { get; set; }
        public string Accion { get; set; }
        public int IndiceAccion { get; set; }
        public long VersionFila { get; set; }

        public virtual Entidad Entidad { get; set; }
        public virtual ICollection<AccionEntidadRolEmpresa> AccionEntidadRolEmpresa { get; set; }
    }
}
