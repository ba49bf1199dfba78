/*
 * Link between one company and one Actualizador, with IdEmpresa and IdActualizador as its only
 * scalar fields and its own EmpresaActualizador rows, a collection the constructor starts empty.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class ActualizadorXEmpresa
    {
        public ActualizadorXEmpresa()
        {
            this.EmpresaActualizador = new HashSet<EmpresaActualizador>();
        }

        public long IdEmpresa { get; set; }
        public long IdActualizador { get; set; }

        public virtual Actualizador Actualizador { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual ICollection<EmpresaActualizador> EmpresaActualizador { get; set; }
    }
}
