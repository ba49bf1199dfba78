/*
 * Log row for one message of a process and subprocess, keeping the affected row's key as text in
 * StringPK and the message in the user's language.
 */
using System;

namespace SevenDatos
{
    public partial class AccionesLog
    {
        public long IdAccionesLog { get; set; }
        public string IdProceso { get; set; }
        public DateTime Fecha { get; set; }
        public string StringPK { get; set; }
        public string TipoMensaje { get; set; }
        public string Subproceso { get; set; }
        public string MensajeIdiomaUsuario { get; set; }
    }
}
