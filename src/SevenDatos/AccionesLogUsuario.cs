/*
 * Log row of one controller action a user ran in a session and company; it holds plain ids and has
 * no navigation properties.
 */
using System;

namespace SevenDatos
{
    public partial class AccionesLogUsuario
    {
        public long IdAccionesLogUsuario { get; set; }
        public string IdProceso { get; set; }
        public long IdSesion { get; set; }
        public long IdEmpresa { get; set; }
        public DateTime Fecha { get; set; }
        public string ControladorAccion { get; set; }
        public string Accion { get; set; }
        public long UsuarioPsig7 { get; set; }
    }
}
