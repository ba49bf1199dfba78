using System;
using System.Net.Mail;

namespace UtilesGenerales
{
    public static class Correo
    {
        /// <summary>
        /// Indica si pEmail es una dirección de correo válida (una sola dirección, sin nombre visible).
        /// </summary>
        public static bool IsValidEmail(string pEmail)
        {
            MailAddress vDireccion;
            // The trimmed text must equal the parsed address, which rejects forms with a display
            // name or angle brackets.
            return !String.IsNullOrWhiteSpace(pEmail) && MailAddress.TryCreate(pEmail.Trim(), out vDireccion) && vDireccion.Address == pEmail.Trim();
        }
    }
}
