/*
 * Message row with process, company, session and user ids, an origin, a text and a time; it may
 * have one MensajeGeneradoPsigCola sharing its key.
 */
using System;

namespace SevenDatos
{
    public partial class MensajeGeneradoPsig
    {
        public long IdMensajeGeneradoPsig { get; set; }
        public string IdProceso { get; set; }
        public long IdEmpresa { get; set; }
        public long IdSesion { get; set; }
        public long IdUsuario { get; set; }
        public string Origen { get; set; }
        public string TextoMensaje { get; set; }
        public DateTime FechaHora { get; set; }

        public virtual MensajeGeneradoPsigCola MensajeGeneradoPsigCola { get; set; }
    }
}
