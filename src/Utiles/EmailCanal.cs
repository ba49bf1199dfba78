/*
 * Sends an email at once through the channel configured for mail, without storing a generated
 * message or using the queue. EnviarEmail finds the channel code through a global parameter, loads
 * the Canal, fills the channel's fixed metadata with CargarMetadataFija, appends To, CC and BCC
 * entries per address plus Subject, Body and BodyAsHtml, then creates the handler named by
 * Canal.Implementacion. The handler first validates the list and sends only when validation
 * returns code 0. The connection string and engine class name given to the constructor are passed
 * through to the handler's EnviarMensaje.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data.Entity;
using UtilesGenerales;
using System.Data.Common;
using SevenDatos;
using UtilesLogEntidad;
using UtilesGenerales.Excepciones;
using System.Xml.Schema;
using InterfacesMensajeria;

namespace SevenAuthComponente.Utiles
{
    public class EmailCanal
    {
        string mConnectionString;
        string mFullClassNameMotorBD;
        long mIdInstalcion;

        public EmailCanal(string pConnectionStringSistema, string pFullClassNameMotorBD, long pIdInstalacion)
        {
            mConnectionString = pConnectionStringSistema;
            mFullClassNameMotorBD = pFullClassNameMotorBD;
            mIdInstalcion = pIdInstalacion;
        }

        public RetManejadorCanal EnviarEmail(List<string> emailTo, List<string> emailCC, List<string> emailBCC, string subject, string body, Boolean bodyEsHtml)
        {
            ComponenteParametroGlobalEmpresaUsuario unComponenteParametro = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
            // The channel code is looked up with the EmailMasterId value from
            // Constantes.EstructuraMetadataCanal.
            string canalcodigo = unComponenteParametro.GetCanalEnvioMail((long)Constantes.EstructuraMetadataCanal.EmailMasterId);

            Mensajeria.ComponenteCanal componenteCanal = new Mensajeria.ComponenteCanal(mConnectionString);
            Canal unCanal = componenteCanal.CanalGet(canalcodigo);


            List<MetadataCanal> listaMetadataCanal = new List<MetadataCanal>();
            Mensajeria.ComponenteMensajeGenerado componenteMensajeGenerado = new Mensajeria.ComponenteMensajeGenerado(mConnectionString);

            // Fixed values come first, so the handler sees stored channel settings before the
            // entries added below.
            componenteMensajeGenerado.CargarMetadataFija(unCanal, listaMetadataCanal);

            // One entry is added per address; an empty list adds none, while a null list throws
            // NullReferenceException in the foreach.
            foreach (var to in emailTo)
            {
                AgregarMetadataCampo(listaMetadataCanal, "To", to);
            }

            foreach (var cc in emailCC)
            {
                AgregarMetadataCampo(listaMetadataCanal, "CC", cc);
            }

            foreach (var bcc in emailBCC)
            {
                AgregarMetadataCampo(listaMetadataCanal, "BCC", bcc);
            }

            AgregarMetadataCampo(listaMetadataCanal, "Subject", subject);
            AgregarMetadataCampo(listaMetadataCanal, "Body", body);
            // Boolean.ToString gives True or False as the field's text.
            AgregarMetadataCampo(listaMetadataCanal, "BodyAsHtml", bodyEsHtml.ToString());


            IManejadorCanal manejadorCanal = ((IManejadorCanal)UtilesGenerales.UtilesGral.CreateInstance(unCanal.Implementacion));
            RetManejadorCanal res = manejadorCanal.ValidarParametros(listaMetadataCanal);

            // A non-zero validation result is returned as it is, and nothing is sent.
            if (res.Codigo == 0)
                  res = manejadorCanal.EnviarMensaje(listaMetadataCanal, mConnectionString, mFullClassNameMotorBD);

            return res;
        }

        private void AgregarMetadataCampo(List<MetadataCanal> listaMetadataCanal, String pCampoCod, String pValor)
        {
            // Only CampoCod, Valor and Encriptado are set; other MetadataCanal fields keep their
            // defaults.
            listaMetadataCanal.Add(new MetadataCanal() { CampoCod = pCampoCod, Valor = pValor, Encriptado = false });
        }
    }
}
