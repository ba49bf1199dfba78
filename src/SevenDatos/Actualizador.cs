/*
 * Entity for a class named by NombreClase, with a Concurrencia flag, linked to companies through
 * ActualizadorXEmpresa, a collection the constructor starts empty.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class Actualizador
    {
        public Actualizador()
        {
            this.ActualizadorXEmpresa = new HashSet<ActualizadorXEmpresa>();
        }

        public long IdActualizador { get; set; }
        public string NombreClase { get; set; }
        public bool Concurrencia { get; set; }
        public long VersionFila { get; set; }

        public virtual ICollection<ActualizadorXEmpresa> ActualizadorXEmpresa { get; set; }
    }
}
