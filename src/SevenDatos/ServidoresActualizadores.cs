/*
 * Server row keyed by IdServidoresActualizadores with IP and NombreMaquina, plus the
 * EmpresaActualizador rows that point to it; that collection starts as an empty set.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class ServidoresActualizadores
    {
        public ServidoresActualizadores()
        {
            this.EmpresaActualizador = new HashSet<EmpresaActualizador>();
        }

        public long IdServidoresActualizadores { get; set; }
        public string IP { get; set; }
        public string NombreMaquina { get; set; }
        public long VersionFila { get; set; }

        public virtual ICollection<EmpresaActualizador> EmpresaActualizador { get; set; }
    }
}
