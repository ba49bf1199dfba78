/*
 * Entity definition keyed by IdEntidad, with its Consulta texts and the actions attached through
 * AccionEntidad, which starts as an empty set.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class Entidad
    {
        public Entidad()
        {
            this.AccionEntidad = new HashSet<AccionEntidad>();
        }

        public long IdEntidad { get; set; }
        public string Codigo { get; set; }
        public string Consulta { get; set; }
        public string ConsultaRelativity { get; set; }
        public long VersionFila { get; set; }

        public virtual ICollection<AccionEntidad> AccionEntidad { get; set; }
    }
}
