/*
 * Sends an email over SMTP, built entirely from a list of channel metadata entries that are each
 * found by CampoCod. ValidarParametros checks that the message fields are present. EnviarMensaje
 * builds the SmtpClient and MailMessage from the same entries, attaches file entries and sends,
 * turning any exception into an eCodErrorCanal result instead of throwing. Both read values
 * through Valores, which decrypts entries marked Encriptado, and through Valor, which takes the
 * first of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using InterfacesMensajeria;
using UtilesGenerales;
using UtilesGenerales.Encriptar;

namespace SevenAuthComponente.Utiles
{
    /// <summary>
    /// Canal de correo electrónico: envía por SMTP con los datos fijos del canal (Host, Port, User, Password, From,
    /// EnableSsl) los variables del mensaje (To, CC, BCC, Subject, Body, BodyAsHtml y los archivos).
    /// </summary>
    public class ManejadorCanalEmail : IManejadorCanal
    {
        public string GetNombreImplementacionMensaje() { return "Correo electrónico (SMTP)"; }

        public bool SoyImplementacionCorreo() { return true; }

        public RetManejadorCanal ValidarParametros(List<MetadataCanal> pMetadatos)
        {
            // Checks in a fixed order and reports only the first gap. To needs at least one
            // non-blank value, while Subject and Body only need a non-null one, so an empty
            // subject passes. For example, if To is set and Subject is absent, "Subject" is
            // formatted into the eCodErrorCanal text. With nothing missing, the result is Codigo 0
            // with a null Descripcion.
            string vFalta = !Valores(pMetadatos, "To").Any(v => !String.IsNullOrWhiteSpace(v)) ? "To" : Valor(pMetadatos, "Subject") == null ? "Subject" : Valor(pMetadatos, "Body") == null ? "Body" : null;
            return new RetManejadorCanal { Codigo = vFalta == null ? 0 : eMensajesCodigos.eCodErrorCanal, Descripcion = vFalta == null ? null : String.Format(Constantes.GetDescripcion(eMensajesCodigos.eCodErrorCanal), vFalta) };
        }

        public RetManejadorCanal EnviarMensaje(List<MetadataCanal> pMetadatos, string pConnectionString, string pFullClassNameMotorBD)
        {
            try
            {
                // Port defaults to 25 when absent. A non-numeric Port throws FormatException
                // inside the try and comes back as a channel error.
                using (var vCliente = new SmtpClient(Valor(pMetadatos, "Host"), Convert.ToInt32(Valor(pMetadatos, "Port") ?? "25")))
                using (var vMensaje = new MailMessage())
                {
                    // EnableSsl defaults to false, and Convert.ToBoolean accepts only "True" or
                    // "False" in any letter case.
                    vCliente.EnableSsl = Convert.ToBoolean(Valor(pMetadatos, "EnableSsl") ?? "False");
                    // Credentials are set only when User has a value, and Password may then be
                    // null.
                    if (!String.IsNullOrEmpty(Valor(pMetadatos, "User")))
                        vCliente.Credentials = new NetworkCredential(Valor(pMetadatos, "User"), Valor(pMetadatos, "Password"));
                    // From is required, because without it MailAddress throws and the send is
                    // reported as a channel error.
                    vMensaje.From = new MailAddress(Valor(pMetadatos, "From"));
                    Valores(pMetadatos, "To").ForEach(v => vMensaje.To.Add(v));
                    Valores(pMetadatos, "CC").ForEach(v => vMensaje.CC.Add(v));
                    Valores(pMetadatos, "BCC").ForEach(v => vMensaje.Bcc.Add(v));
                    vMensaje.Subject = Valor(pMetadatos, "Subject");
                    vMensaje.Body = Valor(pMetadatos, "Body");
                    vMensaje.IsBodyHtml = Convert.ToBoolean(Valor(pMetadatos, "BodyAsHtml") ?? "False");
                    // Only entries typed "byte" that have content become attachments, named and
                    // typed from their own fields. Disposing the message at the end of the using
                    // block also releases their streams.
                    foreach (MetadataCanal vArchivo in pMetadatos.Where(m => m.Tipo == "byte" && m.ValorArchivo != null))
                        vMensaje.Attachments.Add(new Attachment(new MemoryStream(vArchivo.ValorArchivo), vArchivo.NombreArchivo, vArchivo.ContentType));
                    vCliente.Send(vMensaje);
                }
                return new RetManejadorCanal { Codigo = 0 };
            }
            catch (Exception ex)
            {
                // The caller gets the raw exception message here, not the catalog text that
                // ValidarParametros uses.
                return new RetManejadorCanal { Codigo = eMensajesCodigos.eCodErrorCanal, Descripcion = ex.Message };
            }
        }

        private static string Valor(List<MetadataCanal> pMetadatos, string pCampoCod)
        {
            // Returns the first matching value, or null when there is none, so later duplicates of
            // single-value fields such as Host are ignored.
            return Valores(pMetadatos, pCampoCod).FirstOrDefault();
        }

        /// <summary>
        /// Los valores del campo, descifrados si el metadato está encriptado.
        /// </summary>
        private static List<string> Valores(List<MetadataCanal> pMetadatos, string pCampoCod)
        {
            // Entries with a null Valor are skipped before decryption, and input order is kept, so
            // To, CC and BCC recipients are added in metadata order.
            return pMetadatos.Where(m => m.CampoCod == pCampoCod && m.Valor != null).Select(m => m.Encriptado ? new CEncriptador().Decrypt(m.Valor) : m.Valor).ToList();
        }
    }
}
