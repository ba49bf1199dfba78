/*
 * Login session of a user in a company, keyed by IdSesion, with client details and the login and
 * last-action times.
 */
using System;

namespace SevenDatos
{
    public partial class Sesion
    {
        public long IdSesion { get; set; }
        public long IdUsuario { get; set; }
        public long IdEmpresa { get; set; }
        public string Email { get; set; }
        public string IpPublica { get; set; }
        public string TerminalPsig { get; set; }
        public string TipoAcceso { get; set; }
        public string InformacionTipoAcceso { get; set; }
        public string SistemaOperarivo { get; set; }
        public string UserAgentJSON { get; set; }
        public DateTime FechaLogueo { get; set; }
        /// <summary>
        /// Both times are non-nullable DateTime, so an unset one is saved as DateTime.MinValue.
        /// </summary>
        public DateTime UltimaAccion { get; set; }

        public virtual Usuario Usuario { get; set; }
        public virtual Empresa Empresa { get; set; }
    }
}
