/*
 * Tests channel maintenance, message queueing and e-mail delivery against a local SMTP test server
 * created with each test instance. CrearCanalCorreo inserts an e-mail channel for company 1
 * through ComponenteCanal, then adds its Password metadata in a second Update call, so most tests
 * start from twelve metadata rows. Metadata is changed or removed by sending a Canal that carries
 * only the affected CanalMetadata together with an operation name. The tests then read the channel
 * tables directly to check values, history and cascading deletes. The message tests queue
 * MensajeGenerado rows, send them to the test server and compare what it captured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InterfacesMensajeria;
using SevenAuthComponente.Mensajeria;
using SevenAuthComponente.Utiles;
using SevenDatos;
using ServidorSmtp;
using UtilesGenerales.Encriptar;
using UtilesGenerales.Excepciones;
using Xunit;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Canales de mensajes, mensajes generados y el envío de correo al servidor SMTP de prueba.
    /// </summary>
    public class MensajeriaTests : BaseDeDatos, IDisposable
    {
        /// <summary>
        /// Assembly-qualified engine handler type passed to EmailCanal.
        /// </summary>
        protected const string Motor = "ManejadorMotor.SQLite, ManejadorSQLite";
        /// <summary>
        /// Tests read Puerto to point a channel at this server and Mensajes to inspect what
        /// arrived. It is disposed in Dispose and, in one test, earlier to make sending fail.
        /// </summary>
        protected readonly Servidor Smtp = new Servidor();

        /// <summary>
        /// Texto repeats the code, and each value becomes a CanalMetadataValor numbered from 1 in
        /// order. For example, "a","b","c","d" yields occurrences 1 to 4. Channel settings here use
        /// type 0, and the per-message fields use type 1 with no values.
        /// </summary>
        private static CanalMetadata Metadato(string pCodigo, int pTipo, params string[] pValores)
        {
            var vMetadato = new CanalMetadata { Codigo = pCodigo, Texto = pCodigo, Tipo = "string", MinOccurs = 0, MaxOccurs = 10, MetadataType = pTipo };
            for (int i = 0; i < pValores.Length; i++)
                vMetadato.CanalMetadataValor.Add(new CanalMetadataValor { Ocurrencia = i + 1, Valor = pValores[i] });
            return vMetadato;
        }

        protected ComponenteCanal Canales()
        {
            return new ComponenteCanal(ConnectionString) { Notificacion = Notificacion };
        }

        /// <summary>
        /// Validation failures come back in the list rather than as exceptions, so a test states
        /// how many it expects (0 by default). Some rejections, such as code 204, throw instead.
        /// </summary>
        protected void Actualizar(Canal pCanal, string pOperacion, int pValidaciones = 0)
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Canales())
                vComponente.Update(pCanal, vValidaciones, pOperacion);
            Assert.Equal(pValidaciones, vValidaciones.Count);
        }

        /// <summary>
        /// Crea, con ComponenteCanal, un canal de correo de la empresa 1 que envía al servidor SMTP de prueba, y le agrega
        /// la clave (que el componente encripta).
        /// </summary>
        protected Canal CrearCanalCorreo(string pCodigo, int pPuerto)
        {
            // Five settings plus six message fields plus Password make the twelve rows the tests
            // count. Insert fills vCanal.IdCanal, which the Password row then needs. The password
            // goes through a separate AgregarCanalMetadata update marked Encriptado, so the
            // component stores Encrypt("secreta").
            var vCanal = new Canal { Codigo = pCodigo, Descripcion = "Correo " + pCodigo, Implementacion = "SevenAuthComponente.Utiles.ManejadorCanalEmail, SevenAuthComponente" };
            vCanal.CanalMetadata.Add(Metadato("Host", 0, "127.0.0.1"));
            vCanal.CanalMetadata.Add(Metadato("Port", 0, pPuerto.ToString()));
            vCanal.CanalMetadata.Add(Metadato("User", 0, "envios"));
            vCanal.CanalMetadata.Add(Metadato("From", 0, "seven@psig.test"));
            vCanal.CanalMetadata.Add(Metadato("EnableSsl", 0, "False"));
            foreach (string vCodigo in new[] { "To", "CC", "BCC", "Subject", "Body", "BodyAsHtml" })
                vCanal.CanalMetadata.Add(Metadato(vCodigo, 1));
            vCanal.CanalEmpresa.Add(new CanalEmpresa { IdEmpresa = 1 });
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Canales())
                vComponente.Insert(vCanal, vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            var vClave = Metadato("Password", 0, "secreta");
            vClave.IdCanal = vCanal.IdCanal;
            vClave.Encriptado = true;
            Actualizar(new Canal { CanalMetadata = { vClave } }, "AgregarCanalMetadata");
            return vCanal;
        }

        /// <summary>
        /// Unboxing the SQLite Int64 result to long throws NullReferenceException if no row matches
        /// the channel and code.
        /// </summary>
        protected long IdMetadato(Canal pCanal, string pCodigo)
        {
            return (long)Escalar("SELECT IdCanalMetadata FROM CanalMetadata WHERE IdCanal = " + pCanal.IdCanal + " AND Codigo = '" + pCodigo + "'");
        }

        /// <summary>
        /// The implementation entries are read through reflection on their className property,
        /// because the test does not depend on their type. It throws if the property is missing.
        /// </summary>
        private static string Clase(object pImplementacion)
        {
            return (string)pImplementacion.GetType().GetProperty("className").GetValue(pImplementacion);
        }

        [Fact]
        public void CrearUnCanalYLeerlo()
        {
            // Lookup by code ignores case, since "MAILPRUEBA" finds the channel. The stored
            // password is in encrypted form, and Host's value is read by occurrence 1.
            Canal vCanal = CrearCanalCorreo("mailPrueba", 25);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Canal" && m.Metodo == "Insert");
            long vIdHost = IdMetadato(vCanal, "Host"), vIdClave = IdMetadato(vCanal, "Password");
            using (var vComponente = Canales())
            {
                Assert.Equal(1, vComponente.GetCanalCantidad());
                Assert.Equal("mailPrueba", vComponente.CanalGetAll().Single().Codigo);
                Assert.Equal("mailPrueba", vComponente.CanalGet(vCanal.IdCanal).Codigo);
                Assert.Equal(12, vComponente.CanalGet("MAILPRUEBA").CanalMetadata.Count);
                Assert.Equal("Correo mailPrueba", vComponente.CanalDescGet("mailPrueba"));
                Assert.Equal(1L, vComponente.CanalEmpresaGet(vCanal.IdCanal).Single().IdEmpresa);
                Assert.Equal("Host", vComponente.CanalMetadataGet(vIdHost).Codigo);
                Assert.Equal(new CEncriptador().Encrypt("secreta"), vComponente.CanalMetadataValorGet(vIdClave).Single().Valor);
                Assert.Equal("127.0.0.1", vComponente.CanalMetadataValorGet(vIdHost, 1).Valor);
                Assert.Contains(vComponente.GetEnumerableImplementacionCanal(), i => Clase(i) == "SevenAuthComponente.Utiles.ManejadorCanalEmail, SevenAuthComponente");
                Assert.Contains(vComponente.GetEnumerableImplementacionCanal(ComponenteCanal.AddCanalEmail), i => Clase(i) == "SevenAuthComponente.Utiles.ManejadorCanalEmail, SevenAuthComponente");
            }
            // A code-only lookup for "Subject" is unambiguous here because a single channel
            // exists.
            using (var vComponente = new ComponenteCanalMetadata(ConnectionString))
            {
                Assert.Equal(12, vComponente.CanalMetadataGetAll(vCanal.IdCanal).Count());
                Assert.Equal("Host", vComponente.CanalMetadataGet(vIdHost).Codigo);
                Assert.Equal(1, vComponente.CanalMetadataGet("Subject").MetadataType);
                Assert.Equal(12, vComponente.CanalMetadataGetByCanalCode("mailPrueba").Count);
            }
        }

        [Fact]
        public void ModificarLaCabeceraExigeLaVersionDeFilaVigente()
        {
            // An "Entidad" update with the current VersionFila of 0 succeeds and raises it to 1. A
            // second update still carrying 0 is refused with one validation entry, and the
            // description keeps its first change.
            Canal vCanal = CrearCanalCorreo("mailPrueba", 25);
            Actualizar(new Canal { IdCanal = vCanal.IdCanal, Codigo = "mailPrueba", Descripcion = "Correo nuevo", Implementacion = vCanal.Implementacion, VersionFila = 0 }, "Entidad");
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Canal" && m.Metodo == "Update");
            Assert.Equal(1L, Escalar("SELECT VersionFila FROM Canal"));
            Actualizar(new Canal { IdCanal = vCanal.IdCanal, Codigo = "mailPrueba", Descripcion = "Otro", Implementacion = vCanal.Implementacion, VersionFila = 0 }, "Entidad", 1);
            Assert.Equal("Correo nuevo", Escalar("SELECT Descripcion FROM Canal"));
        }

        private static CanalMetadata Modificado(Canal pCanal, long pId, string pCodigo, string pValor, bool pEncriptado = false)
        {
            // Targets an existing metadata id with a single type-0 value, so it can drive
            // ModificarCanalMetadata.
            var vMetadato = Metadato(pCodigo, 0, pValor);
            vMetadato.IdCanalMetadata = pId;
            vMetadato.IdCanal = pCanal.IdCanal;
            vMetadato.Encriptado = pEncriptado;
            return vMetadato;
        }

        [Fact]
        public void AgregarModificarYEliminarMetadata()
        {
            Canal vCanal = CrearCanalCorreo("mailPrueba", 25);
            long vIdHost = IdMetadato(vCanal, "Host"), vIdClave = IdMetadato(vCanal, "Password");
            // A "byte" metadata marked Encriptado is refused with one validation entry, and no row
            // is written.
            var vArchivo = Metadato("Logo", 0);
            vArchivo.IdCanal = vCanal.IdCanal;
            vArchivo.Tipo = "byte";
            vArchivo.Encriptado = true;
            Actualizar(new Canal { CanalMetadata = { vArchivo } }, "AgregarCanalMetadata", 1);
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM CanalMetadata WHERE Codigo = 'Logo'"));

            // Each modification copies the previous value into CanalMetadataHistorial.
            Actualizar(new Canal { CanalMetadata = { Modificado(vCanal, vIdHost, "Host", "smtp.psig.test") } }, "ModificarCanalMetadata");
            Assert.Equal("smtp.psig.test", Escalar("SELECT Valor FROM CanalMetadataValor WHERE IdCanalMetadata = " + vIdHost));
            Assert.Equal("127.0.0.1", Escalar("SELECT Valor FROM CanalMetadataHistorial WHERE IdCanalMetadata = " + vIdHost));
            // sin valores: queda vacío y el anterior pasa al historial
            var vSinValor = Metadato("Host", 0);
            vSinValor.IdCanalMetadata = vIdHost;
            vSinValor.IdCanal = vCanal.IdCanal;
            Actualizar(new Canal { CanalMetadata = { vSinValor } }, "ModificarCanalMetadata");
            Assert.Equal("", Escalar("SELECT Valor FROM CanalMetadataValor WHERE IdCanalMetadata = " + vIdHost));
            // Ordered by Fecha, the history keeps both earlier values in the order they were
            // replaced.
            Assert.Equal("127.0.0.1,smtp.psig.test", Escalar("SELECT group_concat(Valor) FROM (SELECT Valor FROM CanalMetadataHistorial WHERE IdCanalMetadata = " + vIdHost + " ORDER BY Fecha)"));
            // Sending the mask "******" on an encrypted field keeps the stored value. A real value
            // is encrypted. The same field sent without Encriptado is refused with one validation
            // entry.
            Actualizar(new Canal { CanalMetadata = { Modificado(vCanal, vIdClave, "Password", "******", true) } }, "ModificarCanalMetadata");
            Assert.Equal(new CEncriptador().Encrypt("secreta"), Escalar("SELECT Valor FROM CanalMetadataValor WHERE IdCanalMetadata = " + vIdClave));
            Actualizar(new Canal { CanalMetadata = { Modificado(vCanal, vIdClave, "Password", "otra", true) } }, "ModificarCanalMetadata");
            Assert.Equal(new CEncriptador().Encrypt("otra"), Escalar("SELECT Valor FROM CanalMetadataValor WHERE IdCanalMetadata = " + vIdClave));
            Actualizar(new Canal { CanalMetadata = { Modificado(vCanal, vIdClave, "Password", "otra") } }, "ModificarCanalMetadata", 1);
            // un texto que pasa a archivo pierde sus valores.
            long vIdUsuario = IdMetadato(vCanal, "User");
            var vAArchivo = Modificado(vCanal, vIdUsuario, "User", "envios");
            vAArchivo.MetadataType = 1;
            // Its value rows go even though the update carries "envios".
            Actualizar(new Canal { CanalMetadata = { vAArchivo } }, "ModificarCanalMetadata");
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM CanalMetadataValor WHERE IdCanalMetadata = " + vIdUsuario));

            // Four values become four value rows, all of which must go with the metadata.
            var vVarios = Metadato("Firma", 0, "a", "b", "c", "d");
            vVarios.IdCanal = vCanal.IdCanal;
            Actualizar(new Canal { CanalMetadata = { vVarios } }, "AgregarCanalMetadata");
            long vIdVarios = IdMetadato(vCanal, "Firma");
            // Any MensajeGenerado row for the channel, even one with no values, makes deletion
            // throw 204.
            Ejecutar("INSERT INTO MensajeGenerado (IdEmpresa, IdCanal) VALUES (1, " + vCanal.IdCanal + ");");
            using (var vComponente = Canales())
                Assert.Equal(204, Assert.Throws<PsigException>(() => vComponente.Update(new Canal { CanalMetadata = { new CanalMetadata { IdCanalMetadata = vIdVarios } } }, new List<Tuple<string, Exception>>(), "EliminarCanalMetadata")).Codigo);
            Ejecutar("DELETE FROM MensajeGenerado;");
            Actualizar(new Canal { CanalMetadata = { new CanalMetadata { IdCanalMetadata = vIdVarios } } }, "EliminarCanalMetadata");
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM CanalMetadata WHERE IdCanalMetadata = " + vIdVarios));
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM CanalMetadataValor WHERE IdCanalMetadata = " + vIdVarios));
        }

        [Fact]
        public void ModificarYEliminarVariosMetadatosEnUnaLlamada()
        {
            Canal vCanal = CrearCanalCorreo("mailPrueba", 25);
            long vIdHost = IdMetadato(vCanal, "Host"), vIdClave = IdMetadato(vCanal, "Password"), vIdDe = IdMetadato(vCanal, "From");
            // Modifications of several kinds are applied in one call: Host changes, the masked
            // password stays, and From's old value moves to history.
            Actualizar(new Canal { CanalMetadata = { Modificado(vCanal, vIdHost, "Host", "smtp.psig.test"), Modificado(vCanal, vIdClave, "Password", "******", true), Modificado(vCanal, vIdDe, "From", "otro@psig.test") } }, "ModificarCanalMetadata");
            Assert.Equal(new CEncriptador().Encrypt("secreta"), Escalar("SELECT Valor FROM CanalMetadataValor WHERE IdCanalMetadata = " + vIdClave));
            Assert.Equal("seven@psig.test", Escalar("SELECT Valor FROM CanalMetadataHistorial WHERE IdCanalMetadata = " + vIdDe));

            // Both metadata named in one call are deleted.
            Actualizar(new Canal { CanalMetadata = { new CanalMetadata { IdCanalMetadata = vIdHost }, new CanalMetadata { IdCanalMetadata = vIdDe } } }, "EliminarCanalMetadata");
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM CanalMetadata WHERE IdCanalMetadata IN (" + vIdHost + ", " + vIdDe + ")"));
        }

        [Fact]
        public void EliminarUnCanalSeRechazaMientrasTengaMensajes()
        {
            // Three modifications leave three history rows, which the channel delete must also
            // remove.
            Canal vCanal = CrearCanalCorreo("mailPrueba", 25);
            long vIdHost = IdMetadato(vCanal, "Host");
            Actualizar(new Canal { CanalMetadata = { Modificado(vCanal, vIdHost, "Host", "uno") } }, "ModificarCanalMetadata");
            Actualizar(new Canal { CanalMetadata = { Modificado(vCanal, vIdHost, "Host", "dos") } }, "ModificarCanalMetadata");
            Actualizar(new Canal { CanalMetadata = { Modificado(vCanal, vIdHost, "Host", "tres") } }, "ModificarCanalMetadata");
            Assert.Equal(3L, Escalar("SELECT COUNT(*) FROM CanalMetadataHistorial"));
            Ejecutar("INSERT INTO MensajeGenerado (IdEmpresa, IdCanal) VALUES (1, " + vCanal.IdCanal + ");");
            using (var vComponente = Canales())
                Assert.Equal(204, Assert.Throws<PsigException>(() => vComponente.Delete(new Canal { IdCanal = vCanal.IdCanal }, new List<Tuple<string, Exception>>(), "Prueba")).Codigo);
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM Canal"));

            Ejecutar("DELETE FROM MensajeGenerado;");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Canales())
                vComponente.Delete(new Canal { IdCanal = vCanal.IdCanal }, vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Canal" && m.Metodo == "Delete");
            // After the messages are cleared, the delete empties the channel and every table that
            // hangs from it.
            foreach (string vTabla in new[] { "Canal", "CanalEmpresa", "CanalMetadata", "CanalMetadataValor", "CanalMetadataHistorial" })
                Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM " + vTabla));
        }

        /// <summary>
        /// Message component sharing the Notificacion, so tests can assert its Insert and Update
        /// notifications.
        /// </summary>
        private ComponenteMensajeGenerado Mensajes()
        {
            return new ComponenteMensajeGenerado(ConnectionString) { Notificacion = Notificacion };
        }

        /// <summary>
        /// Encola, con ComponenteMensajeGenerado, un mensaje de la empresa 1 por el canal.
        /// </summary>
        private MensajeGenerado Encolar(Canal pCanal, string pPara, string pAsunto)
        {
            // Attaching a MensajeGeneradoCola makes Insert also queue the message. Its values
            // point at the channel's To, Subject and Body metadata ids, and the body is "Texto de
            // " plus the subject.
            var vMensaje = new MensajeGenerado { IdEmpresa = 1, IdCanal = pCanal.IdCanal, MensajeGeneradoCola = new MensajeGeneradoCola() };
            vMensaje.MensajeGeneradoValor.Add(new MensajeGeneradoValor { IdCanalMetadata = IdMetadato(pCanal, "To"), Valor = pPara });
            vMensaje.MensajeGeneradoValor.Add(new MensajeGeneradoValor { IdCanalMetadata = IdMetadato(pCanal, "Subject"), Valor = pAsunto });
            vMensaje.MensajeGeneradoValor.Add(new MensajeGeneradoValor { IdCanalMetadata = IdMetadato(pCanal, "Body"), Valor = "Texto de " + pAsunto });
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Mensajes())
                vComponente.Insert(vMensaje, vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            return vMensaje;
        }

        [Fact]
        public void EncolarYEnviarLosMensajes()
        {
            // Company 1 and its installation are seeded here. The channel uses Smtp.Puerto so
            // deliveries reach the test server.
            Ejecutar("INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (1, 'Prueba', 1); INSERT INTO Empresa (IdEmpresa, Descripcion, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion) VALUES (1, 'Empresa', 0, 0, 0, 1, 1);");
            Canal vCanal = CrearCanalCorreo("mailPrueba", Smtp.Puerto);
            MensajeGenerado vPrimero = Encolar(vCanal, "ana@psig.test", "Uno");
            Encolar(vCanal, "luis@psig.test", "Dos");
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "MensajeGenerado" && m.Metodo == "Insert");
            using (var vComponente = Mensajes())
            {
                Assert.Equal(2, vComponente.MensajeGeneradoColaGetAll().Count());
                Assert.Equal(vCanal.IdCanal, vComponente.MensajeGeneradolGet(vPrimero.IdMensajeGenerado).IdCanal);
                Assert.Equal("ana@psig.test", vComponente.MensajeGeneradoValorGetAll(vPrimero.IdMensajeGenerado, IdMetadato(vCanal, "To")).Single().Valor);
            }

            var vValidaciones = new List<Tuple<string, Exception>>();
            // Success returns null. Messages go out in queue order, ana then luis. The queue
            // empties, and each message gets FechaHoraEnviados with VersionFila 1.
            using (var vComponente = Mensajes())
                Assert.Null(vComponente.EnviarTodosMensajes(vValidaciones));
            Assert.Empty(vValidaciones);
            Assert.Equal(new[] { "ana@psig.test", "luis@psig.test" }, Smtp.Mensajes.Select(m => m.Destinatarios.Single()));
            Assert.Contains("Subject: Dos", Smtp.Mensajes[1].Datos);
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM MensajeGeneradoCola"));
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM MensajeGenerado WHERE FechaHoraEnviados IS NULL OR VersionFila <> 1"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "MensajeGenerado" && m.Metodo == "Update");

            // With the server stopped, sending throws 224. The new message stays queued and
            // unsent.
            Encolar(vCanal, "eva@psig.test", "Tres");
            Smtp.Dispose();
            using (var vComponente = Mensajes())
                Assert.Equal(224, Assert.Throws<PsigException>(() => vComponente.EnviarTodosMensajes(vValidaciones)).Codigo);
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM MensajeGeneradoCola"));
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM MensajeGenerado WHERE FechaHoraEnviados IS NULL"));
        }

        [Fact]
        public void EnviarUnCorreoPorElCanalDelParametro()
        {
            CrearCanalCorreo("mailPrueba", Smtp.Puerto);
            // The channel is named through the CanalEnvioMail parameter stored for IdEmpresa 0,
            // and EmailCanal for company 1 finds it that way.
            Ejecutar("INSERT INTO ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, Valor) SELECT IdParametroGlobal, 0, 'mailPrueba' FROM ParametroGlobal WHERE Nombre = 'CanalEnvioMail';");

            var vEmail = new EmailCanal(ConnectionString, Motor, 1);
            // Code 0 means sent. All To, CC and BCC addresses travel in one message's envelope.
            // The sender and credentials come from the channel metadata, with the password
            // delivered decrypted as "secreta". The BCC address never appears in the message data.
            RetManejadorCanal vRet = vEmail.EnviarEmail(new List<string> { "ana@psig.test", "luis@psig.test" }, new List<string> { "copia@psig.test" }, new List<string> { "oculta@psig.test" }, "Alta de usuario", "Su clave es 1234", false);
            Assert.Equal(0, vRet.Codigo);
            MensajeSmtp vRecibido = Assert.Single(Smtp.Mensajes);
            Assert.Equal("seven@psig.test", vRecibido.Remitente);
            Assert.Equal(new[] { "ana@psig.test", "copia@psig.test", "luis@psig.test", "oculta@psig.test" }, vRecibido.Destinatarios.OrderBy(d => d));
            Assert.Equal(("envios", "secreta"), (vRecibido.Usuario, vRecibido.Clave));
            Assert.Contains("Subject: Alta de usuario", vRecibido.Datos);
            Assert.Contains("Su clave es 1234", vRecibido.Datos);
            Assert.DoesNotContain("oculta", vRecibido.Datos);

            // An empty To list returns 224 with a description naming To, and nothing further is
            // sent.
            vRet = vEmail.EnviarEmail(new List<string>(), new List<string>(), new List<string>(), "Sin destino", "Nada", false);
            Assert.Equal(224, vRet.Codigo);
            Assert.Contains("To", vRet.Descripcion);
            Assert.Single(Smtp.Mensajes);
        }

        /// <summary>
        /// Stops the test server before the base cleanup runs. xUnit calls this after each test.
        /// </summary>
        void IDisposable.Dispose()
        {
            Smtp.Dispose();
            base.Dispose();
        }
    }
}
