using System;
using System.Collections.Generic;
using System.Linq;
using InterfacesMensajeria;
using SevenAuthComponente.Mensajeria;
using SevenAuthComponente.Utiles;
using SevenDatos;
using ServidorSmtp;
using UtilesGenerales.Encriptar;
using Xunit;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Canales de mensajes, mensajes generados y el envío de correo al servidor SMTP de prueba.
    /// </summary>
    public class MensajeriaTests : BaseDeDatos, IDisposable
    {
        protected const string Motor = "ManejadorMotor.SQLite, ManejadorSQLite";
        protected readonly Servidor Smtp = new Servidor();

        private static CanalMetadata Metadato(string pCodigo, int pTipo, string pValor = null, bool pEncriptado = false)
        {
            var vMetadato = new CanalMetadata { Codigo = pCodigo, Texto = pCodigo, Tipo = "string", Encriptado = pEncriptado, MinOccurs = 0, MaxOccurs = 10, MetadataType = pTipo };
            if (pValor != null)
                vMetadato.CanalMetadataValor.Add(new CanalMetadataValor { Ocurrencia = 1, Valor = pEncriptado ? new CEncriptador().Encrypt(pValor) : pValor });
            return vMetadato;
        }

        /// <summary>
        /// Crea, con ComponenteCanal, un canal de correo que envía al servidor SMTP de prueba.
        /// </summary>
        protected Canal CrearCanalCorreo(string pCodigo, int pPuerto)
        {
            var vCanal = new Canal { Codigo = pCodigo, Descripcion = "Correo " + pCodigo, Implementacion = "SevenAuthComponente.Utiles.ManejadorCanalEmail, SevenAuthComponente" };
            vCanal.CanalMetadata.Add(Metadato("Host", 0, "127.0.0.1"));
            vCanal.CanalMetadata.Add(Metadato("Port", 0, pPuerto.ToString()));
            vCanal.CanalMetadata.Add(Metadato("User", 0, "envios"));
            vCanal.CanalMetadata.Add(Metadato("Password", 0, "secreta", true));
            vCanal.CanalMetadata.Add(Metadato("From", 0, "seven@psig.test"));
            vCanal.CanalMetadata.Add(Metadato("EnableSsl", 0, "False"));
            foreach (string vCodigo in new[] { "To", "CC", "BCC", "Subject", "Body", "BodyAsHtml" })
                vCanal.CanalMetadata.Add(Metadato(vCodigo, 1));
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = new ComponenteCanal(ConnectionString) { Notificacion = Notificacion })
                vComponente.Insert(vCanal, vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            return vCanal;
        }

        [Fact]
        public void EnviarUnCorreoPorElCanalDelParametro()
        {
            CrearCanalCorreo("mailPrueba", Smtp.Puerto);
            Ejecutar("INSERT INTO ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, Valor) SELECT IdParametroGlobal, 0, 'mailPrueba' FROM ParametroGlobal WHERE Nombre = 'CanalEnvioMail';");

            var vEmail = new EmailCanal(ConnectionString, Motor, 1);
            RetManejadorCanal vRet = vEmail.EnviarEmail(new List<string> { "ana@psig.test", "luis@psig.test" }, new List<string> { "copia@psig.test" }, new List<string> { "oculta@psig.test" }, "Alta de usuario", "Su clave es 1234", false);
            Assert.Equal(0, vRet.Codigo);
            MensajeSmtp vRecibido = Assert.Single(Smtp.Mensajes);
            Assert.Equal("seven@psig.test", vRecibido.Remitente);
            Assert.Equal(new[] { "ana@psig.test", "copia@psig.test", "luis@psig.test", "oculta@psig.test" }, vRecibido.Destinatarios.OrderBy(d => d));
            Assert.Equal(("envios", "secreta"), (vRecibido.Usuario, vRecibido.Clave));
            Assert.Contains("Subject: Alta de usuario", vRecibido.Datos);
            Assert.Contains("Su clave es 1234", vRecibido.Datos);
            Assert.DoesNotContain("oculta", vRecibido.Datos);

            vRet = vEmail.EnviarEmail(new List<string>(), new List<string>(), new List<string>(), "Sin destino", "Nada", false);
            Assert.Equal(224, vRet.Codigo);
            Assert.Contains("To", vRet.Descripcion);
            Assert.Single(Smtp.Mensajes);
        }

        void IDisposable.Dispose()
        {
            Smtp.Dispose();
            base.Dispose();
        }
    }
}
