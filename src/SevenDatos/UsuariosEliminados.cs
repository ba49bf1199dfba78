/*
 * Flat record of a user's columns, including password, hash, role, registration state, login
 * attempt count and row version, with no navigation properties. Only FechaUltimoIntento is
 * nullable, so rows with no last attempt keep null there.
 */
using System;

namespace SevenDatos
{
    public partial class UsuariosEliminados
    {
        public long IdUsuario { get; set; }
        public string UsuarioPsig { get; set; }
        public string Nombre { get; set; }
        public string Apellido { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string Cultura { get; set; }
        public string Tema { get; set; }
        public string Hash { get; set; }
        public short Rol { get; set; }
        public short EstadoRegistracion { get; set; }
        public DateTime FechaRegistro { get; set; }
        public DateTime FechaPassword { get; set; }
        public int IntentosLoginRealizados { get; set; }
        public DateTime? FechaUltimoIntento { get; set; }
        public long VersionFila { get; set; }
    }
}
