/*
 * Row keyed by IdSemaforo with a code and a nullable date, company and user, so any of those three
 * may be absent.
 */
using System;

namespace SevenDatos
{
    public partial class Semaforo
    {
        public long IdSemaforo { get; set; }
        public string Codigo { get; set; }
        public DateTime? Fecha { get; set; }
        public long? IdEmpresa { get; set; }
        public long? IdUsuario { get; set; }

        public virtual Usuario Usuario { get; set; }
    }
}
