/*
 * Exercises ComponenteUsuario and ComponenteUsuariosEliminados on the system database from
 * BaseDeDatos, plus a second SQLite file for company 3, whose TrabajaEnSeven is 1. The constructor
 * seeds installation 1, companies 1 to 3 with their connection attributes, and users 1 and 2, then
 * builds the company schema in that file; Dispose removes the file. Tests seed users with Fila or
 * NuevoUsuario and act through a component from Componente whose acting user is user 1. They check
 * results in both databases with Contar and ContarSur, in the SMTP server started by Correo, and
 * in the Notificacion recorder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SevenAuthComponente.TipoRetornoNegocio;
using SevenDatos;
using UtilesGenerales.Encriptar;
using UtilesGenerales.Excepciones;
using Xunit;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Usuarios: una instalación (1) con su empresa genérica (1), la empresa Norte (2, sin Seven) y la empresa Sur
    /// (3, trabaja en Seven, con su base de datos SQLite), el usuario SYSTEM (id 1, el que actúa) y $ACTU (id 2).
    /// </summary>
    public class UsuarioTests : BaseDeDatos, IDisposable
    {
        /// <summary>
        /// A fresh file name per test instance, so each test gets its own company 3 database.
        /// </summary>
        private readonly string mArchivoSur = "sur-" + Guid.NewGuid().ToString("N") + ".db";
        private readonly string mConexionSur;
        private ServidorSmtp.Servidor mSmtp;
        /// <summary>
        /// Assertions compare stored passwords with Encrypt of the plain text, so they rely on
        /// Encrypt returning the same text for the same input.
        /// </summary>
        private static readonly CEncriptador Encriptador = new CEncriptador();

        public UsuarioTests()
        {
            // The file lives next to the system database file Archivo. Company 3's Database
            // attribute stores only mArchivoSur, and DatosDeConexionParaElPsig checks that bare
            // name.
            mConexionSur = "Data Source=" + Path.Combine(Path.GetDirectoryName(Archivo), mArchivoSur) + ";Pooling=True";
            // Company 2 has TrabajaBD 1 and TrabajaEnSeven 0, so its exploded permissions stay in
            // the system database. Company 3 has both flags set, so its permissions go to its own
            // file. Company 1 is the installation's IdEmpresaGenerica. Company 2's password
            // attribute is stored encrypted and read back decrypted as ClaveBD.
            Ejecutar("INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (1, 'Central', 1);" +
                     "INSERT INTO Empresa (IdEmpresa, Descripcion, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion, Proveedor, DirectorioPsig, NombreBiblioteca, UNCPsig) VALUES " +
                     "(1, 'Genérica', 0, 0, 0, 0, 1, NULL, NULL, NULL, NULL), (2, 'Norte', 1, 0, 1, 0, 1, 'System.Data.SqlClient', 'C:\\Norte', 'NORLIB', '\\\\srv\\norte'), (3, 'Sur', 0, 0, 1, 1, 1, 'System.Data.SQLite', 'C:\\Sur', 'SURLIB', NULL);" +
                     "INSERT INTO EmpresaAtributosConexion SELECT 3, IdAtributoConexion, '" + mArchivoSur + "' FROM AtributosConexion WHERE Nombre = 'Database';" +
                     "INSERT INTO EmpresaAtributosConexion SELECT 2, IdAtributoConexion, 'PSIG71' FROM AtributosConexion WHERE Nombre = 'VERSION_PSIG';" +
                     "INSERT INTO EmpresaAtributosConexion SELECT 2, IdAtributoConexion, 'norte' FROM AtributosConexion WHERE Nombre = 'user id';" +
                     "INSERT INTO EmpresaAtributosConexion SELECT 2, IdAtributoConexion, '" + Encriptador.Encrypt("secreta") + "' FROM AtributosConexion WHERE Nombre = 'password';" +
                     "INSERT INTO Usuario (IdUsuario, UsuarioPsig, Nombre, Apellido, Email, Password, Cultura, Rol, EstadoRegistracion, FechaRegistro, FechaPassword, IntentosLoginRealizados) VALUES " +
                     "(1, 'SYSTEM', 'Sistema', 'Seven', 'system@seven.uy', '" + Encriptador.Encrypt("123") + "', 'ES', 0, 1, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 0), " +
                     "(2, '$ACTU', 'Actualizador', 'Seven', 'actu@seven.uy', '" + Encriptador.Encrypt("x") + "', 'ES', 0, 1, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 0);");
            using (var vConexion = new System.Data.SQLite.SQLiteConnection(mConexionSur))
            {
                vConexion.Open();
                // The company schema comes from the embedded resource "PSIGDatos.PsigEmpresa.sql"
                // in the PsigEntities assembly, run as a single command on a newly opened
                // connection.
                using (var vComando = new System.Data.SQLite.SQLiteCommand(new StreamReader(typeof(PSIGDatos.PsigEntities).Assembly.GetManifestResourceStream("PSIGDatos.PsigEmpresa.sql")).ReadToEnd(), vConexion))
                    vComando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// El canal de correo "mailUsuarios" (el del parámetro CanalEnvioMail), creado con ComponenteCanal, que envía al
        /// servidor SMTP de prueba.
        /// </summary>
        private ServidorSmtp.Servidor Correo()
        {
            // Starts a local SMTP server and keeps it in mSmtp, so Recibido can read from it and
            // Dispose can stop it.
            mSmtp = new ServidorSmtp.Servidor();
            var vCanal = new Canal { Codigo = "mailUsuarios", Descripcion = "Correo", Implementacion = "SevenAuthComponente.Utiles.ManejadorCanalEmail, SevenAuthComponente" };
            // The fixed settings (host, the port of this server, sender, no SSL) each get one
            // stored value.
            foreach (var vFijo in new[] { Tuple.Create("Host", "127.0.0.1"), Tuple.Create("Port", mSmtp.Puerto.ToString()), Tuple.Create("From", "seven@seven.uy"), Tuple.Create("EnableSsl", "False") })
                vCanal.CanalMetadata.Add(new CanalMetadata { Codigo = vFijo.Item1, Texto = vFijo.Item1, Tipo = "string", MaxOccurs = 1, CanalMetadataValor = { new CanalMetadataValor { Ocurrencia = 1, Valor = vFijo.Item2 } } });
            // The per-message fields carry no stored values, and MaxOccurs 10 lets each of them
            // repeat.
            foreach (var vCampo in new[] { "To", "CC", "BCC", "Subject", "Body", "BodyAsHtml" })
                vCanal.CanalMetadata.Add(new CanalMetadata { Codigo = vCampo, Texto = vCampo, Tipo = "string", MaxOccurs = 10, MetadataType = 1 });
            // The channel is linked to company 1 and inserted through ComponenteCanal, so it is
            // stored the same way as in normal use.
            vCanal.CanalEmpresa.Add(new CanalEmpresa { IdEmpresa = 1 });
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = new Mensajeria.ComponenteCanal(ConnectionString) { Notificacion = Notificacion })
                vComponente.Insert(vCanal, vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            // CanalEnvioMail is stored with IdEmpresa 0 and points mail sending at this channel.
            Ejecutar("INSERT INTO ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, Valor) SELECT IdParametroGlobal, 0, 'mailUsuarios' FROM ParametroGlobal WHERE Nombre = 'CanalEnvioMail';");
            // Clears the channel insert's notifications, so later assertions see only those of the
            // code under test.
            Notificacion.Recibidas.Clear();
            return mSmtp;
        }

        /// <summary>Destinatario, asunto y cuerpo (decodificado) del único correo recibido.</summary>
        private string Recibido()
        {
            // Exactly one message must have arrived; Assert.Single fails otherwise.
            var vMensaje = Assert.Single(mSmtp.Mensajes);
            // Headers and body are split at the first blank line. The count 2 keeps any blank
            // lines inside the body.
            var vPartes = vMensaje.Datos.Split(new[] { "\r\n\r\n" }, 2, StringSplitOptions.None);
            // Substring(9) drops the "Subject: " prefix.
            string vAsunto = vPartes[0].Split(new[] { "\r\n" }, StringSplitOptions.None).Single(l => l.StartsWith("Subject: ")).Substring(9);
            if (vAsunto.StartsWith("=?utf-8?B?", StringComparison.OrdinalIgnoreCase))
                vAsunto = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(vAsunto.Substring(10, vAsunto.Length - 12)));
            string vCuerpo = vPartes[1].Trim();
            if (vPartes[0].Contains("Content-Transfer-Encoding: base64"))
                vCuerpo = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(vCuerpo.Replace("\r\n", "")));
            // Result shape: the recipients joined by commas, then the subject, then the body,
            // separated by '|'.
            return string.Join(",", vMensaje.Destinatarios) + "|" + vAsunto + "|" + vCuerpo;
        }

        /// <summary>
        /// Because the class lists IDisposable again, IDisposable.Dispose calls this new method
        /// rather than the base one. It stops the SMTP server if Correo ran, disposes the base,
        /// then deletes the company 3 file.
        /// </summary>
        public new void Dispose()
        {
            if (mSmtp != null)
                mSmtp.Dispose();
            base.Dispose();
            File.Delete(Path.Combine(Path.GetDirectoryName(Archivo), mArchivoSur));
        }

        private ComponenteUsuario Componente()
        {
            // The acting user (user 1) is loaded through a separate component that is disposed
            // right away. The returned component is the caller's to dispose.
            using (var vActuante = new ComponenteUsuario(ConnectionString))
                return new ComponenteUsuario(ConnectionString) { Notificacion = Notificacion, Usuario = vActuante.UsuarioGet(1) };
        }

        private static Usuario NuevoUsuario(string pUsuarioPsig, params long[] pEmpresas)
        {
            // UsuarioPsig and Email carry spaces and uppercase on purpose, because CrearUnUsuario
            // expects them stored trimmed and lowercase. The first company listed is the principal
            // one, and each company gets ComAutoExec "AUTO" plus its id.
            var vUsuario = new Usuario { UsuarioPsig = " " + pUsuarioPsig + " ", Nombre = "Ana", Apellido = "Pérez", Email = " " + pUsuarioPsig.ToUpper() + "@Correo.UY", Password = "Clave1", Cultura = "ES", FechaRegistro = DateTime.Now, FechaPassword = DateTime.Now };
            vUsuario.InstalacionUsuario.Add(new InstalacionUsuario { IdInstalacion = 1 });
            foreach (long vEmpresa in pEmpresas)
                vUsuario.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = vEmpresa, EmpresaPrincipal = vEmpresa == pEmpresas[0], ComAutoExec = "AUTO" + vEmpresa });
            return vUsuario;
        }

        /// <summary>Un usuario escrito en la base (estado 1: registrado), con sus empresas (la primera, principal) e instalación 1.</summary>
        private long Fila(string pUsuarioPsig, string pClave = "Clave1", short pEstado = 1, string pFechaPassword = "2020-01-01 00:00:00", params long[] pEmpresas)
        {
            // Writes the user directly with VersionFila 3, so a successful update is expected to
            // leave 4. Hash is "hash-" plus the name, and the password is the encrypted pClave.
            // The trailing last_insert_rowid returns the new id, which SQLite gives as a 64-bit
            // integer.
            long vId = (long)Escalar("INSERT INTO Usuario (UsuarioPsig, Nombre, Apellido, Email, Password, Cultura, Tema, Hash, Rol, EstadoRegistracion, FechaRegistro, FechaPassword, IntentosLoginRealizados, VersionFila) VALUES ('" +
                pUsuarioPsig + "', 'Nom" + pUsuarioPsig + "', 'Ape" + pUsuarioPsig + "', '" + pUsuarioPsig + "@correo.uy', '" + Encriptador.Encrypt(pClave) + "', 'ES', 'claro', 'hash-" + pUsuarioPsig + "', 0, " + pEstado + ", '" +
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "', '" + pFechaPassword + "', 0, 3); SELECT last_insert_rowid();");
            // Every user from Fila belongs to installation 1. Companies are linked in the order
            // given, with the first marked principal and ComAutoExec NULL. Since pEmpresas follows
            // optional parameters, callers pass it by name.
            Ejecutar("INSERT INTO InstalacionUsuario VALUES (1, " + vId + ");");
            foreach (long vEmpresa in pEmpresas)
                Ejecutar("INSERT INTO EmpresaUsuario (IdEmpresa, IdUsuario, EmpresaPrincipal, ComAutoExec) VALUES (" + vEmpresa + ", " + vId + ", " + (vEmpresa == pEmpresas[0] ? 1 : 0) + ", NULL);");
            return vId;
        }

        private long Contar(string pTabla, string pCondicion)
        {
            // Passing "1" as the condition counts every row of the table.
            return (long)Escalar("SELECT COUNT(*) FROM " + pTabla + " WHERE " + pCondicion);
        }

        /// <summary>La empresa Tala (4, trabaja en Seven), cuyos permisos explota $ACTU: su semáforo está tomado.</summary>
        private void TalaEnExplotacion()
        {
            // Company 4 has TrabajaEnSeven 1 and a Semaforo row 'Explotacion4' held by user 2.
            // Tests that call this expect the operation rejected and 'Explotacion4' left as the
            // only semaphore.
            Ejecutar("INSERT INTO Empresa (IdEmpresa, Descripcion, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion) VALUES (4, 'Tala', 0, 0, 0, 1, 1);" +
                     "INSERT INTO Semaforo (IdEmpresa, Codigo, IdUsuario, Fecha) VALUES (4, 'Explotacion4', 2, '2020-01-01 00:00:00');");
        }

        private long ContarSur(string pTabla, string pCondicion)
        {
            using (var vConexion = new System.Data.SQLite.SQLiteConnection(mConexionSur))
            {
                vConexion.Open();
                // Same count as Contar, but against the company 3 file, on its own connection.
                using (var vComando = new System.Data.SQLite.SQLiteCommand("SELECT COUNT(*) FROM " + pTabla + " WHERE " + pCondicion, vConexion))
                    return (long)vComando.ExecuteScalar();
            }
        }

        [Fact]
        public void CrearUnUsuario()
        {
            // Correo must run first, because the creation mail is sent through its channel.
            Correo();
            var vValidaciones = new List<Tuple<string, Exception>>();
            long vId;
            using (var vComponente = Componente())
            {
                // UrlDomain supplies the link in the welcome mail checked below.
                vComponente.UrlDomain = "https://seven.uy";
                vId = vComponente.Insert(NuevoUsuario("ana", 2, 3), vValidaciones, "Prueba").IdUsuario;
            }
            Assert.Empty(vValidaciones);
            // Stored trimmed and lowercase, with EstadoRegistracion 1.
            Assert.Equal("ana|ana@correo.uy|1", Escalar("SELECT UsuarioPsig || '|' || Email || '|' || EstadoRegistracion FROM Usuario WHERE IdUsuario = " + vId));
            Assert.Equal(Encriptador.Encrypt("Clave1"), Escalar("SELECT Password FROM Usuario WHERE IdUsuario = " + vId));
            Assert.Equal(1, Contar("InstalacionUsuario", "IdUsuario = " + vId));
            // One EmpresaUsuario row per company passed to NuevoUsuario (2 and 3).
            Assert.Equal(2, Contar("EmpresaUsuario", "IdUsuario = " + vId));
            // Norte (sin Seven): el peso de ausencia en la base del sistema, con el criterio de la empresa.
            Assert.Equal(1, Contar("PermisoAccionSistemaExplotado", "IdUsuario = " + vId + " AND IdEmpresa = 2 AND ControladorPsig = '$AUSENCIA' AND CriterioAuthAccionSistema = 1"));
            // Sur (trabaja en Seven): exportado a la base de la empresa, el registro de cambios vaciado y el semáforo liberado.
            Assert.Equal(1, ContarSur("permisoaccionsistemaexplotado", "idusuario = " + vId + " AND controladorpsig = '$AUSENCIA' AND criterioauthaccion = 0"));
            // The condition "1" counts every row, so the log and Semaforo must both be empty after
            // the insert.
            Assert.Equal(0, Contar("PermisoAccionSistemaLog", "1"));
            Assert.Equal(0, Contar("Semaforo", "1"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Usuario" && m.Metodo == "Insert");
            // The body addresses the user by Nombre and Apellido and ends with the UrlDomain link.
            Assert.Equal("ana@correo.uy|Novedades de su usuario|Hola Ana Pérez:<br/>Su usuario ana fue habilitado. Puede ingresar en <a href=\"https://seven.uy\">https://seven.uy</a>.", Recibido());
            // InsertActivacionSinLink: el alta deja al usuario registrado (estado 1), así que también envía la notificación.
            mSmtp.Mensajes.Clear();
            // This component has no UrlDomain, and the expected body ends without the link
            // sentence.
            using (var vComponente = Componente())
                vId = vComponente.InsertActivacionSinLink(NuevoUsuario("beto", 2), vValidaciones, "Prueba").IdUsuario;
            Assert.Empty(vValidaciones);
            Assert.Equal("1", Escalar("SELECT EstadoRegistracion FROM Usuario WHERE IdUsuario = " + vId).ToString());
            Assert.Equal("beto@correo.uy|Novedades de su usuario|Hola Ana Pérez:<br/>Su usuario beto fue habilitado.", Recibido());
        }

        [Fact]
        public void CrearRechazaCorreoInvalidoYUsuarioRepetido()
        {
            Fila("ana");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
            {
                // "ANA" padded with spaces matches the existing "ana" once trimmed and lowercased,
                // so one validation is expected.
                var vUsuario = NuevoUsuario("ANA", 2);
                vComponente.Insert(vUsuario, vValidaciones, "Prueba");
                Assert.Single(vValidaciones);
                vValidaciones.Clear();
                vUsuario = NuevoUsuario("beto", 2);
                // An email without '@' gives one validation too.
                vUsuario.Email = "beto-sin-arroba";
                vComponente.Insert(vUsuario, vValidaciones, "Prueba");
                Assert.Single(vValidaciones);
            }
            // Neither attempt wrote a row; only the seeded "ana" is counted.
            Assert.Equal(1, Contar("Usuario", "UsuarioPsig IN ('ana', 'beto')"));
            // The rejected inserts are expected to send no notifications.
            Assert.Empty(Notificacion.Recibidas);
            // Tala en explotación por otro: el alta se rechaza y el semáforo ya tomado de Sur se libera.
            TalaEnExplotacion();
            vValidaciones.Clear();
            using (var vComponente = Componente())
                vComponente.Insert(NuevoUsuario("carla", 3, 4), vValidaciones, "Prueba");
            Assert.Single(vValidaciones);
            Assert.Equal("Explotacion4", Escalar("SELECT group_concat(Codigo) FROM Semaforo"));
        }

        [Fact]
        public void ModificarUnUsuario()
        {
            long vId = Fila("ana", pEmpresas: 2);
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
            {
                // The update is expected to lowercase Email, store Rol 5 and raise VersionFila
                // from 3 to 4.
                var vUsuario = new Usuario(vId, "Ana.Nueva@Correo.uy", "Ana María", "Pérez", "EN", DateTime.Now, DateTime.Now, 1, 5, "ana", "hash-ana", 3);
                vComponente.Update(vUsuario, vValidaciones, "Entidad");
            }
            Assert.Empty(vValidaciones);
            Assert.Equal("ana.nueva@correo.uy|Ana María|EN|5|4", Escalar("SELECT Email || '|' || Nombre || '|' || Cultura || '|' || Rol || '|' || VersionFila FROM Usuario WHERE IdUsuario = " + vId));
            // The Usuario built here has no password, and the stored one must stay as it was.
            Assert.Equal(Encriptador.Encrypt("Clave1"), Escalar("SELECT Password FROM Usuario WHERE IdUsuario = " + vId));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Usuario" && m.Metodo == "Update");
            // versión de fila vencida: 9; el usuario SYSTEM no se modifica: 49.
            using (var vComponente = Componente())
                vComponente.Update(new Usuario(vId, "x@correo.uy", "X", "Y", "ES", DateTime.Now, DateTime.Now, 1, 0, "ana", null, 3), vValidaciones, "Entidad");
            Assert.Equal(SevenUtilidades.ConstantesUsuario.GetDescripcion(9), Assert.Single(vValidaciones).Item1);
            using (var vComponente = Componente())
                Assert.Equal(49, Assert.Throws<PsigException>(() => vComponente.Update(new Usuario(1, "s@correo.uy", "S", "S", "ES", DateTime.Now, DateTime.Now, 1, 0, "SYSTEM", null, 0), new List<Tuple<string, Exception>>(), "Entidad")).Codigo);
            // Neither rejected update reached the row: Nombre keeps the first update's value.
            Assert.Equal("Ana María", Escalar("SELECT Nombre FROM Usuario WHERE IdUsuario = " + vId));
        }

        [Fact]
        public void ModificarUnUsuarioDesdeElPsig()
        {
            long vId = Fila("ana", pEmpresas: 2);
            // UpdateUsuario takes the PSIGUsuario fields. Email is expected lowercased,
            // RolAdministracion stored as Rol, and VersionFila raised from 3 to 4.
            using (var vComponente = Componente())
                vComponente.UpdateUsuario(vId, new GenericClases.PSIGUsuario { Email = "ANA@psig.uy", Nombre = "Ana", Apellido = "Gómez", UsuarioPsig = "ana", Cultura = "PT", RolAdministracion = 20 });
            Assert.Equal("ana@psig.uy|Gómez|PT|20|4", Escalar("SELECT Email || '|' || Apellido || '|' || Cultura || '|' || Rol || '|' || VersionFila FROM Usuario WHERE IdUsuario = " + vId));
            // LeerUsuariosYSusEmpresas, where every seeded user has Rol 0, expects false from this
            // call; here it is expected true once Rol is 20.
            using (var vComponente = Componente())
                Assert.True(vComponente.ExisteUsuariosParaMantPA());
        }

        [Fact]
        public void CambiarTemaYCultura()
        {
            long vId = Fila("ana");
            var vValidaciones = new List<Tuple<string, Exception>>();
            // "TemaCultura" finds the user by UsuarioPsig and changes only what is given: Tema
            // becomes "oscuro" and Cultura stays "ES".
            using (var vComponente = Componente())
                vComponente.Update(new Usuario { UsuarioPsig = "ana", Tema = "oscuro" }, vValidaciones, "TemaCultura");
            Assert.Empty(vValidaciones);
            Assert.Equal("oscuro|ES|4", Escalar("SELECT Tema || '|' || Cultura || '|' || VersionFila FROM Usuario WHERE IdUsuario = " + vId));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Usuario" && m.Metodo == "Update");
        }

        [Fact]
        public void ActivarUnUsuario()
        {
            long vId = Fila("ana", pEstado: 0);
            var vValidaciones = new List<Tuple<string, Exception>>();
            // "ActivarUsuario" also needs only UsuarioPsig. It is expected to set
            // EstadoRegistracion to 1 and clear Hash.
            using (var vComponente = Componente())
                vComponente.Update(new Usuario { UsuarioPsig = "ana" }, vValidaciones, "ActivarUsuario");
            Assert.Empty(vValidaciones);
            Assert.Equal("1|", Escalar("SELECT EstadoRegistracion || '|' || IFNULL(Hash, '') FROM Usuario WHERE IdUsuario = " + vId));
            // ya activo: 10; no existe: la validación del manejador; plazo de activación vencido: 11.
            Ejecutar("INSERT INTO Usuario (UsuarioPsig, Email, Rol, EstadoRegistracion, FechaRegistro, FechaPassword, IntentosLoginRealizados) VALUES ('viejo', 'v@correo.uy', 0, 0, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 0);");
            // "ana" is already active after the update above, so the first case hits the
            // already-active rule.
            foreach (var vCaso in new[] { Tuple.Create("ana", SevenUtilidades.ConstantesUsuario.GetDescripcion(10)), Tuple.Create("nadie", UtilesGenerales.Constantes.GetDescripcion(122)), Tuple.Create("viejo", SevenUtilidades.ConstantesUsuario.GetDescripcion(11)) })
            {
                // A new list per case, so Assert.Single sees only that case's validation.
                vValidaciones = new List<Tuple<string, Exception>>();
                using (var vComponente = Componente())
                    vComponente.Update(new Usuario { UsuarioPsig = vCaso.Item1 }, vValidaciones, "ActivarUsuario");
                Assert.Equal(vCaso.Item2, Assert.Single(vValidaciones).Item1);
            }
            Assert.Equal(0L, Escalar("SELECT EstadoRegistracion FROM Usuario WHERE UsuarioPsig = 'viejo'"));
        }

        [Fact]
        public void AgregarEmpresasAUnUsuario()
        {
            long vId = Fila("ana");
            var vUsuario = new Usuario { IdUsuario = vId, UsuarioPsig = "ana" };
            // No EmpresaPrincipal is set, yet the first company added is expected back as
            // principal (2:1) and the second as not (3:0). Company 3's ComAutoExec is expected to
            // stay empty.
            vUsuario.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = 2, ComAutoExec = "AUTO2" });
            vUsuario.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = 3 });
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Update(vUsuario, vValidaciones, "AgregarEmpresa");
            Assert.Empty(vValidaciones);
            Assert.Equal("2:1:AUTO2,3:0:", Escalar("SELECT GROUP_CONCAT(IdEmpresa || ':' || EmpresaPrincipal || ':' || IFNULL(ComAutoExec, '')) FROM (SELECT * FROM EmpresaUsuario WHERE IdUsuario = " + vId + " ORDER BY IdEmpresa)"));
            // As in creation, the $AUSENCIA row lands in the system database for company 2 and in
            // the company 3 file for company 3.
            Assert.Equal(1, Contar("PermisoAccionSistemaExplotado", "IdUsuario = " + vId + " AND IdEmpresa = 2 AND ControladorPsig = '$AUSENCIA'"));
            Assert.Equal(1, ContarSur("permisoaccionsistemaexplotado", "idusuario = " + vId + " AND controladorpsig = '$AUSENCIA'"));
            Assert.Equal(0, Contar("Semaforo", "1"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "EmpresaUsuario" && m.Metodo == "Insert");
            // Tala en explotación por otro: se rechaza y el semáforo ya tomado de Sur se libera.
            TalaEnExplotacion();
            vUsuario = new Usuario { IdUsuario = vId, UsuarioPsig = "ana" };
            vUsuario.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = 3 });
            // Company 3 is already linked and company 4 is held. vValidaciones is reused here,
            // which works because it was just asserted empty.
            vUsuario.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = 4 });
            using (var vComponente = Componente())
                vComponente.Update(vUsuario, vValidaciones, "AgregarEmpresa");
            Assert.Single(vValidaciones);
            Assert.Equal("Explotacion4", Escalar("SELECT group_concat(Codigo) FROM Semaforo"));
        }

        [Fact]
        public void AgregarUnRolEmpresaAUnUsuario()
        {
            long vId = Fila("ana", pEmpresas: new long[] { 2, 3 });
            // Action 10 (Clientes/Ver) is granted with criterion 1 by role 7 of company 2 and by
            // role 8 of company 3.
            Ejecutar("INSERT INTO AccionSistema (IdAccionSistema, Concepto, ControladorPsig, AccionPsig, AccionGeneral, AccionLinea, AccionMarca, AccionToolBar, AccionMenu) VALUES (10, 'Clientes', 'Clientes', 'Ver', 0, 0, 0, 0, 0);" +
                     "INSERT INTO RolEmpresa (IdRolEmpresa, IdEmpresa, NombreRol) VALUES (7, 2, 'Vendedor'), (8, 3, 'Vendedor');" +
                     "INSERT INTO RolEmpresaAccionSistema (IdRolEmpresa, IdAccionSistema, CriterioAuthAccionSistema) VALUES (7, 10, 1), (8, 10, 1);");
            var vUsuario = new Usuario { IdUsuario = vId, UsuarioPsig = "ana" };
            // Role 7 is added as the base role. The expected explosion is one
            // PermisoAccionSistemaExplotado row for company 2 with criterion 1.
            vUsuario.RolEmpresaUsuario.Add(new RolEmpresaUsuario { IdUsuario = vId, IdRolEmpresa = 7, EsBase = true, MotivoCreate = "Alta" });
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Update(vUsuario, vValidaciones, "AgregarUsuarioRolEmpresa");
            Assert.Empty(vValidaciones);
            Assert.Equal(1, Contar("RolEmpresaUsuario", "IdUsuario = " + vId + " AND IdRolEmpresa = 7 AND EsBase = 1"));
            Assert.Equal(1, Contar("PermisoAccionSistemaExplotado", "IdUsuario = " + vId + " AND IdEmpresa = 2 AND ControladorPsig = 'Clientes' AND AccionPsig = 'Ver' AND CriterioAuthAccionSistema = 1"));
            // en Sur (trabaja en Seven) los permisos explotados se exportan a la base de la empresa.
            vUsuario = new Usuario { IdUsuario = vId, UsuarioPsig = "ana" };
            // Role 8 is added with EsBase false, so role 7 must stay the only base role, as
            // checked below.
            vUsuario.RolEmpresaUsuario.Add(new RolEmpresaUsuario { IdUsuario = vId, IdRolEmpresa = 8, EsBase = false });
            using (var vComponente = Componente())
                vComponente.Update(vUsuario, vValidaciones, "AgregarUsuarioRolEmpresa");
            Assert.Empty(vValidaciones);
            Assert.Equal(1, ContarSur("permisoaccionsistemaexplotado", "idusuario = " + vId + " AND controladorpsig = 'Clientes' AND accionpsig = 'Ver' AND criterioauthaccion = 1"));
            // The log and Semaforo must both be empty after the export.
            Assert.Equal(0, Contar("PermisoAccionSistemaLog", "1") + Contar("Semaforo", "1"));
            Assert.Equal(1, Contar("RolEmpresaUsuario", "IdUsuario = " + vId + " AND EsBase = 1"));
            using (var vComponente = Componente())
            {
                // Roles come back per company: 7 for company 2 and 8 for company 3.
                Assert.Equal(new long[] { 7 }, vComponente.UsuarioGetEmpresaRol(vId, 2).Select(r => r.IdRolEmpresa).ToArray());
                Assert.Equal(new long[] { 8 }, vComponente.UsuarioGetEmpresaRol(vId, 3).Select(r => r.IdRolEmpresa).ToArray());
                Assert.Equal(new[] { vId }, vComponente.GetUsuariosEmpresaRol(7, 2).ToArray());
                Assert.True(vComponente.UsuarioGetRolEmpresaUsuario(7, vId).EsBase);
                // User 1 has no row for role 7, so the result is null.
                Assert.Null(vComponente.UsuarioGetRolEmpresaUsuario(7, 1));
            }
        }

        [Fact]
        public void AgregarUnaInstalacionAUnUsuario()
        {
            long vId = Fila("ana");
            // Installation 2 shares the same generic company. The user ends with two
            // InstalacionUsuario rows: the one from Fila plus this one.
            Ejecutar("INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (2, 'Sucursal', 1);");
            var vUsuario = new Usuario { IdUsuario = vId, UsuarioPsig = "ana" };
            vUsuario.InstalacionUsuario.Add(new InstalacionUsuario { IdInstalacion = 2 });
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Update(vUsuario, vValidaciones, "AgregarInstalacion");
            Assert.Empty(vValidaciones);
            Assert.Equal(2, Contar("InstalacionUsuario", "IdUsuario = " + vId));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "InstalacionUsuario" && m.Metodo == "Insert");
        }

        [Fact]
        public void EliminarUnUsuario()
        {
            long vId = Fila("ana", pEmpresas: new long[] { 2, 3 });
            // Exploded rows in the system database for company 2, which the delete must remove.
            Ejecutar("INSERT INTO PermisoAccionSistemaExplotado (IdEmpresa, IdUsuario, IdAccionSistema, ControladorPsig, AccionPsig, CriterioAuthAccionSistema) VALUES (2, " + vId + ", 0, '$AUSENCIA', '$AUSENCIA', 1);" +
                     "INSERT INTO PermisoDatoExplotado (IdEmpresa, IdUsuario, EntidadCodigo, Accion, Valor, IndiceAccion, CriterioAuthPositivo) VALUES (2, " + vId + ", '$AUSENCIA', '$AUSENCIA', '$AUSENCIA', 0, 1);");
            // The company 3 file gets rows for this user and for vId + 1. Only the rows for vId +
            // 1 must survive, leaving one row as checked below.
            EjecutarSur("INSERT INTO permisoaccionsistemaexplotado (idusuario, idaccionsistema, controladorpsig, accionpsig, criterioauthaccion) VALUES (" + vId + ", 0, '$AUSENCIA', '$AUSENCIA', 0), (" + (vId + 1) + ", 0, '$AUSENCIA', '$AUSENCIA', 0);" +
                        "INSERT INTO permisodatoexplotado (idusuario, entidadcodigo, accion, indiceaccion, valor, criterioauthpositivo) VALUES (" + vId + ", '$AUSENCIA', '$AUSENCIA', 0, '$AUSENCIA', 0);");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Delete(vComponente.UsuarioGet(vId), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Equal(0, Contar("Usuario", "IdUsuario = " + vId));
            // The deleted user is copied to UsuariosEliminados with the password still encrypted.
            Assert.Equal("ana|" + Encriptador.Encrypt("Clave1"), Escalar("SELECT UsuarioPsig || '|' || Password FROM UsuariosEliminados WHERE IdUsuario = " + vId));
            Assert.Equal(0, Contar("EmpresaUsuario", "IdUsuario = " + vId) + Contar("InstalacionUsuario", "IdUsuario = " + vId));
            Assert.Equal(0, Contar("PermisoAccionSistemaExplotado", "IdUsuario = " + vId) + Contar("PermisoDatoExplotado", "IdUsuario = " + vId));
            Assert.Equal(0, ContarSur("permisoaccionsistemaexplotado", "idusuario = " + vId) + ContarSur("permisodatoexplotado", "idusuario = " + vId));
            Assert.Equal(1, ContarSur("permisoaccionsistemaexplotado", "1"));
            Assert.Equal(0, Contar("Semaforo", "1") + Contar("PermisoAccionSistemaLog", "1"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Usuario" && m.Metodo == "Delete");
            using (var vComponente = Componente())
            {
                // Once the row is gone, UsuarioObtenerId and UsuarioObtenerUsuarioPsig still
                // resolve "ana", and users 1 and 2 as well.
                Assert.Equal(vId, vComponente.UsuarioObtenerId("ana"));
                Assert.Equal("ana", vComponente.UsuarioObtenerUsuarioPsig(vId));
                Assert.Equal(1L, vComponente.UsuarioObtenerId("SYSTEM"));
                Assert.Equal("$ACTU", vComponente.UsuarioObtenerUsuarioPsig(2));
            }
            // SYSTEM no se elimina: 51, con el que se liberan los semáforos.
            using (var vComponente = Componente())
                Assert.Equal(51, Assert.Throws<PsigException>(() => vComponente.Delete(vComponente.UsuarioGet(1), new List<Tuple<string, Exception>>(), "Prueba")).Codigo);
            Assert.Equal(0, Contar("Semaforo", "1"));
            Assert.Equal(1, Contar("Usuario", "IdUsuario = 1"));
            // Tala en explotación por otro, o su semáforo en falla: se rechaza y el semáforo ya tomado de Sur se libera.
            TalaEnExplotacion();
            // This user is linked to companies 3 and 4, and company 4's semaphore is held by user
            // 2.
            long vBeto = Fila("beto", pEmpresas: new long[] { 3, 4 });
            using (var vComponente = Componente())
                vComponente.Delete(vComponente.UsuarioGet(vBeto), vValidaciones, "Prueba");
            // vValidaciones was empty after the first delete, so Single sees only this rejection.
            Assert.Single(vValidaciones);
            Assert.Equal("Explotacion4", Escalar("SELECT group_concat(Codigo) FROM Semaforo"));
            // The held semaphore is removed and a trigger makes any Semaforo insert for company 4
            // fail. The delete then reaches the semaphore step and is expected to throw code 57,
            // leaving Semaforo empty.
            Ejecutar("DELETE FROM Semaforo; CREATE TRIGGER SemaforoFueraDeServicio BEFORE INSERT ON Semaforo WHEN NEW.IdEmpresa = 4 BEGIN SELECT RAISE(ABORT, 'fuera de servicio'); END;");
            using (var vComponente = Componente())
                Assert.Equal(57, Assert.Throws<PsigException>(() => vComponente.Delete(vComponente.UsuarioGet(vBeto), new List<Tuple<string, Exception>>(), "Prueba")).Codigo);
            Assert.Equal(0, Contar("Semaforo", "1"));
        }

        [Fact]
        public void ElArchivoDeUsuariosEliminados()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = new ComponenteUsuariosEliminados(ConnectionString) { Notificacion = Notificacion })
            {
                // Ids are 100 plus the name length: "zoe" gets 103, "beto" 104 and "SYSTEM" 106.
                foreach (var vNombre in new[] { "zoe", "beto", "SYSTEM" })
                    vComponente.Insert(new UsuariosEliminados { IdUsuario = 100 + vNombre.Length, UsuarioPsig = vNombre, Nombre = "N" + vNombre, Apellido = "A", Email = vNombre + "@correo.uy", FechaRegistro = DateTime.Now, FechaPassword = DateTime.Now }, vValidaciones, "Prueba");
            }
            Assert.Empty(vValidaciones);
            using (var vComponente = new ComponenteUsuariosEliminados(ConnectionString) { Notificacion = Notificacion })
            {
                Assert.Equal("zoe", vComponente.UsuarioEliminadoGet(103).UsuarioPsig);
                Assert.Equal(104L, vComponente.UsuarioEliminadoGet("beto").IdUsuario);
                Assert.Null(vComponente.UsuarioEliminadoGet("nadie"));
                // GetAll is expected to leave out "SYSTEM" and return names in alphabetical order.
                Assert.Equal(new[] { "beto", "zoe" }, vComponente.UsuariosEliminadosGetAll().Select(u => u.UsuarioPsig).ToArray());
                // "ZO" matches "zoe", so the filter ignores case.
                Assert.Equal(new[] { "zoe" }, vComponente.UsuariosEliminadosGetAll("ZO").Select(u => u.UsuarioPsig).ToArray());
                vComponente.Delete(vComponente.UsuarioEliminadoGet(103), vValidaciones, "Prueba");
            }
            Assert.Empty(vValidaciones);
            Assert.Equal(0, Contar("UsuariosEliminados", "IdUsuario = 103"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "UsuariosEliminados" && m.Metodo == "Delete");
        }

        [Fact]
        public void LeerUsuariosYSusEmpresas()
        {
            // Companies 3 then 2, so 3 is the principal. The next line unmarks both, leaving
            // UsuarioGetEmpresaUsuarioPrincipal to pick one without a flag.
            long vAna = Fila("ana", pEmpresas: new long[] { 3, 2 });
            long vBeto = Fila("Beto");
            Ejecutar("UPDATE EmpresaUsuario SET EmpresaPrincipal = 0 WHERE IdUsuario = " + vAna + ";");
            using (var vComponente = Componente())
            {
                Assert.Equal("ana", vComponente.UsuarioGet(vAna).UsuarioPsig);
                // The lookup trims the name and ignores case.
                Assert.Equal(vAna, vComponente.UsuarioGet(" ANA ").IdUsuario);
                Assert.Null(vComponente.UsuarioGet("nadie"));
                // The stored hash is "hash-Beto", and "HASH-beto" still matches, so this lookup
                // also ignores case.
                Assert.Equal(vBeto, vComponente.UsuarioGetPorHash("HASH-beto").IdUsuario);
                Assert.True(vComponente.UsuarioExiste(" Beto ") && vComponente.UsuarioExiste(vBeto));
                Assert.False(vComponente.UsuarioExiste("nadie") || vComponente.UsuarioExiste(999));
                Assert.Equal(new[] { "ana", "Beto" }, vComponente.UsuarioGetAll().Select(u => u.UsuarioPsig).ToArray());
                // "apebe" matches the Apellido "ApeBeto" regardless of case.
                Assert.Equal(new[] { "Beto" }, vComponente.UsuarioGetAll("apebe").Select(u => u.UsuarioPsig).ToArray());
                var vPsig = vComponente.GetPSIGUsuario(vAna);
                Assert.Equal("ana@correo.uy|Nomana|Apeana|ES|claro", vPsig.Email + "|" + vPsig.Nombre + "|" + vPsig.Apellido + "|" + vPsig.Cultura + "|" + vPsig.Tema);
                Assert.True(vComponente.SoyUsuarioSystem(1) && ComponenteUsuario.SoyUsuarioActu(vComponente.UsuarioGet(2)));
                Assert.False(vComponente.SoyUsuarioSystem(vAna) || ComponenteUsuario.SoyUsuarioSystem(vComponente.UsuarioGet(2)));
                Assert.False(vComponente.ExisteUsuariosParaMantPA());
                // Only ana's address is expected; users 1 and 2 and "Beto" are not listed.
                Assert.Equal(new[] { "ana@correo.uy" }, vComponente.ListaMails().ToArray());

                Assert.Equal(new long[] { 2, 3 }, vComponente.UsuarioGetAllEmpresaUsuario(vAna).Select(e => e.IdEmpresa).OrderBy(e => e).ToArray());
                Assert.Equal(new[] { "Norte", "Sur" }, vComponente.UsuarioGetEmpresas(vAna).Select(e => e.Descripcion).ToArray());
                // User 1 has no EmpresaUsuario rows but still gets companies 2 and 3. The generic
                // company 1 is not in the list.
                Assert.Equal(new[] { "Norte", "Sur" }, vComponente.UsuarioGetEmpresas(1).Select(e => e.Descripcion).ToArray());
                Assert.Empty(vComponente.UsuarioGetEmpresas(vBeto));
                Assert.Equal(2, vComponente.UsuarioGetEmpresaUsuario(vAna).Count());
                Assert.Equal(2, vComponente.UsuarioGetEmpresaUsuario(1).Count());
                Assert.Equal(vAna, vComponente.UsuarioGetEmpresaUsuario(2, vAna).IdUsuario);
                Assert.Null(vComponente.UsuarioGetEmpresaUsuario(2, vBeto));
                // Each company carries NombreBiblioteca and IdInstalacion from its Empresa row.
                Assert.Equal(new[] { "Norte:NORLIB:1", "Sur:SURLIB:1" }, vComponente.UsuarioGetPSIGEmpresas(vAna).Select(e => e.Descripcion + ":" + e.NombreBiblioteca + ":" + e.IdInstalacion).ToArray());
                Assert.Equal(2, vComponente.UsuarioGetPSIGEmpresas(1).Count);
                // Available companies are the ones not yet linked: none for ana, and 2 and 3 for
                // "Beto".
                Assert.Empty(vComponente.UsuarioGetEmpresasDisponibles(vAna));
                Assert.Equal(new[] { "Norte", "Sur" }, vComponente.UsuarioGetEmpresasDisponibles(vBeto).Select(e => e.Descripcion).ToArray());
                // sin empresa principal marcada: la primera; SYSTEM: la primera por descripción.
                Assert.Equal(3L, vComponente.UsuarioGetEmpresaUsuarioPrincipal(vAna).IdEmpresa);
                Assert.Equal("Norte", vComponente.UsuarioGetEmpresaPrincipal(1).Descripcion);
                Assert.Null(vComponente.UsuarioGetEmpresaUsuarioPrincipal(vBeto));
                Assert.Equal(new[] { "Norte", "Sur" }, vComponente.EmpresasDelUsuario(vAna).Select(e => e.Item2).ToArray());
                Assert.Equal(new[] { "Norte", "Sur" }, vComponente.EmpresasDelUsuario(2).Select(e => e.Item2).ToArray());
                Assert.Empty(vComponente.EmpresasDelUsuario(vBeto));
            }
            // Marking company 2 as principal overrides the fallback to the first company.
            Ejecutar("UPDATE EmpresaUsuario SET EmpresaPrincipal = 1 WHERE IdUsuario = " + vAna + " AND IdEmpresa = 2;");
            using (var vComponente = Componente())
                Assert.Equal("Norte", vComponente.UsuarioGetEmpresaPrincipal(vAna).Descripcion);
        }

        [Fact]
        public void DatosDeConexionParaElPsig()
        {
            long vAna = Fila("ana", pEmpresas: 2);
            Ejecutar("UPDATE EmpresaUsuario SET ComAutoExec = 'INICIO' WHERE IdUsuario = " + vAna + ";");
            long vBeto = Fila("beto", pEmpresas: 2);
            using (var vComponente = Componente())
            {
                // Each name maps to stored data. Dir maps to DirectorioPsig and EsBD to TrabajaBD,
                // while NombreBiblioteca and UNCPsig map to their own columns. UsuarioBD and
                // ClaveBD come from the 'user id' and 'password' attributes, the latter decrypted,
                // and VERSION_PSIG comes from its attribute.
                Assert.Equal(new[] { "C:\\Norte", "1", "NORLIB", "\\\\srv\\norte", "norte", "secreta", "PSIG71" }, new[] { "Dir", "EsBD", "NombreBiblioteca", "UNCPsig", "UsuarioBD", "ClaveBD", "VERSION_PSIG" }.Select(a => vComponente.GetValorAtributo(2, a)).ToArray());
                // "Servidor" is not stored for company 2, which gives code 200.
                Assert.Equal(200, Assert.Throws<PsigException>(() => vComponente.GetValorAtributo(2, "Servidor")).Codigo);
                Assert.Equal((int)SevenUtilidades.ConstantesEmpresa.EEmpresa.Empresa_no_existe, Assert.Throws<PsigException>(() => vComponente.GetValorAtributo(99, "Dir")).Codigo);
                var vAtributos = vComponente.AtributosEmpresa(2);
                // The list holds the Empresa columns first, then the stored attributes as stored
                // (password still encrypted), then UsuarioBD and ClaveBD with the decrypted
                // password.
                Assert.Equal("Dir=C:\\Norte,EsBD=1,NombreBiblioteca=NORLIB,UNCPsig=\\\\srv\\norte,user id=norte,password=" + Encriptador.Encrypt("secreta") + ",VERSION_PSIG=PSIG71,UsuarioBD=norte,ClaveBD=secreta",
                    string.Join(",", vAtributos.Select(a => a.Item1 + "=" + a.Item2)));
                Assert.Equal("INICIO", vComponente.GetAutoexec(2, vAna));
                // "beto" has ComAutoExec NULL, so the default "AUTOEXEC" comes back, and user 1
                // gets the same for company 3. Ana is not linked to company 3, so that call
                // throws.
                Assert.Equal("AUTOEXEC", vComponente.GetAutoexec(2, vBeto));
                Assert.Equal("AUTOEXEC", vComponente.GetAutoexec(3, 1));
                Assert.Throws<PsigException>(() => vComponente.GetAutoexec(3, vAna));
                var vExcel = vComponente.GetEmpresasDeUsuarioExcel("ana");
                Assert.Equal(vAna, vExcel.IdUsuario);
                // Only company 2 is returned for ana, with its three attributes.
                Assert.Equal("Norte:3", string.Join(",", vExcel.ListaEmpresas.Select(e => e.Descripcion + ":" + e.AtributosConexion.Count)));
                // "system" in lowercase resolves user 1, who gets all three companies: company 1
                // with no attributes, company 2 with three and company 3 with one.
                Assert.Equal("Genérica:0,Norte:3,Sur:1", string.Join(",", vComponente.GetEmpresasDeUsuarioExcel("system").ListaEmpresas.Select(e => e.Descripcion + ":" + e.AtributosConexion.Count)));
                var vTodas = vComponente.GetEmpresasAtributosConexion();
                // The all-companies call is not tied to a user, so IdUsuario is 0.
                Assert.Equal(0L, vTodas.IdUsuario);
                Assert.Equal(mArchivoSur, vTodas.ListaEmpresas.Single(e => e.IdEmpresa == 3).AtributosConexion.Single().Item2);
            }
        }

        private void Politica(string pNumero, string pMayuscula, string pMinuscula, string pSimbolo, string pLargo)
        {
            // Every parameter row is cleared first, so each call sets the whole policy. A null
            // argument leaves that rule out, and the other rules are stored for company 1.
            Ejecutar("DELETE FROM ParametroGlobalEmpresaUsuario;");
            var vValores = new[] { Tuple.Create("numero", pNumero), Tuple.Create("mayuscula", pMayuscula), Tuple.Create("minuscula", pMinuscula), Tuple.Create("simbolo", pSimbolo), Tuple.Create("largo minimo", pLargo) };
            foreach (var vValor in vValores.Where(v => v.Item2 != null))
                Ejecutar("INSERT INTO ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, Valor) SELECT IdParametroGlobal, 1, '" + vValor.Item2 + "' FROM ParametroGlobal WHERE Nombre = '" + vValor.Item1 + "';");
        }

        /// <summary>
        /// Runs one password change with a fresh component and returns its validations, so each
        /// assertion sees only that call's messages.
        /// </summary>
        private List<Tuple<string, Exception>> CambiarClave(long pIdUsuario, string pNueva, string pVieja, bool pSinControl = false)
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.UsuarioChangePassword(pIdUsuario, pNueva, pVieja, vValidaciones, pSinControl);
            return vValidaciones;
        }

        [Fact]
        public void CambiarLaContraseña()
        {
            long vId = Fila("ana");
            Politica("true", "true", null, null, "8");
            // "Nueva2024" has a digit and an uppercase letter and is 9 characters long, which
            // meets the "largo minimo" of 8.
            Assert.Empty(CambiarClave(vId, "Nueva2024", "Clave1"));
            // Stored encrypted, with VersionFila raised from 3 to 4.
            Assert.Equal(Encriptador.Encrypt("Nueva2024") + "|4", Escalar("SELECT Password || '|' || VersionFila FROM Usuario WHERE IdUsuario = " + vId));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Usuario" && m.Metodo == "Update");
            var vValidaciones = new List<Tuple<string, Exception>>();
            // The overload by UsuarioPsig matches "ANA" regardless of case and returns true on
            // success.
            using (var vComponente = Componente())
                Assert.True(vComponente.UsuarioChangePassword("ANA", "Otra2025x", "Nueva2024", vValidaciones, false));
            Assert.Empty(vValidaciones);
            Assert.Equal(Encriptador.Encrypt("Otra2025x"), Escalar("SELECT Password FROM Usuario WHERE IdUsuario = " + vId));
        }

        [Fact]
        public void LaContraseñaNuevaSeControla()
        {
            long vId = Fila("ana");
            Politica("true", "true", null, null, "8");
            // The message lists every rule in force, not just the broken ones: "corta1" has a
            // digit, yet the digit rule is still named. The minimum of 8 shows as "mayor a 7".
            Assert.Equal("La contraseña debe tener al menos un número, al menos una mayúscula y un largo mayor a 7", Assert.Single(CambiarClave(vId, "corta1", "Clave1")).Item1);
            Politica("true", "true", null, null, null);
            // With the length rule removed, the message drops that clause and joins the other two
            // with "y".
            Assert.Equal("La contraseña debe tener al menos un número y al menos una mayúscula", Assert.Single(CambiarClave(vId, "sinnumero", "Clave1")).Item1);
            Politica("true", "true", null, "true", null);
            // Adding the symbol rule puts it last in the list.
            Assert.Equal("La contraseña debe tener al menos un número, al menos una mayúscula y al menos un símbolo", Assert.Single(CambiarClave(vId, "Sinsimbolo1", "Clave1")).Item1);
            Politica(null, null, "true", null, null);
            // With only the lowercase rule, "minuscula" passes and becomes the current password,
            // which is why the next calls give it as the old one.
            Assert.Empty(CambiarClave(vId, "minuscula", "Clave1"));
            Assert.Equal("La contraseña debe tener al menos una minúscula", Assert.Single(CambiarClave(vId, "MAYUS", "minuscula")).Item1);
            // la anterior no coincide: 17; la misma que la actual: 56; SYSTEM y $ACTU: 50; no existe: 3.
            Assert.Equal(SevenUtilidades.ConstantesUsuario.GetDescripcion(17), Assert.Single(CambiarClave(vId, "otra", "mala")).Item1);
            Assert.Equal(SevenUtilidades.ConstantesUsuario.GetDescripcion(56), Assert.Single(CambiarClave(vId, "minuscula", "minuscula")).Item1);
            Assert.Equal(SevenUtilidades.ConstantesUsuario.GetDescripcion(50), Assert.Single(CambiarClave(2, "otra", "x")).Item1);
            Assert.Equal(SevenUtilidades.ConstantesUsuario.GetDescripcion(3), Assert.Single(CambiarClave(99, "otra", "x")).Item1);
            // With pSinControl true, the wrong old password "mala" is accepted and the new
            // password is stored.
            Assert.Empty(CambiarClave(vId, "sincontrol", "mala", true));
            Assert.Equal(Encriptador.Encrypt("sincontrol"), Escalar("SELECT Password FROM Usuario WHERE IdUsuario = " + vId));
        }

        [Fact]
        public void RestablecerLaContraseña()
        {
            long vId = Fila("ana");
            Correo();
            var vValidaciones = new List<Tuple<string, Exception>>();
            // The name is passed padded with spaces, and the lookup trims it.
            using (var vComponente = Componente())
                vComponente.UsuarioGeneratePasswordReset(" ana ", "https://seven.uy", vValidaciones);
            Assert.Empty(vValidaciones);
            // The request replaces the stored "hash-ana" with a new hash, which the mailed link
            // carries after "/Usuarios/ResetPassword?hash=".
            string vHash = (string)Escalar("SELECT Hash FROM Usuario WHERE IdUsuario = " + vId);
            Assert.NotEqual("hash-ana", vHash);
            Assert.Equal("ana@correo.uy|Recuperación de contraseña|Hola Nomana Apeana:<br/>Para elegir una nueva contraseña ingrese a <a href=\"https://seven.uy/Usuarios/ResetPassword?hash=" + vHash + "\">https://seven.uy/Usuarios/ResetPassword?hash=" + vHash + "</a>.", Recibido());
            using (var vComponente = Componente())
                vComponente.ResetPassword(vHash, "Nueva1", vValidaciones);
            Assert.Empty(vValidaciones);
            // A successful reset stores the new password and empties Hash, which is why the same
            // link then fails.
            Assert.Equal(Encriptador.Encrypt("Nueva1") + "|", Escalar("SELECT Password || '|' || IFNULL(Hash, '') FROM Usuario WHERE IdUsuario = " + vId));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Usuario" && m.Metodo == "Update");
            // el enlace ya usado: vencido.
            using (var vComponente = Componente())
                vComponente.ResetPassword(vHash, "Otra1", vValidaciones);
            Assert.Equal("El enlace para cambiar la contraseña venció o ya fue usado.", Assert.Single(vValidaciones).Item1);
            // sin enlace: también vencido, aunque el Hash de ana quedó vacío.
            vValidaciones.Clear();
            using (var vComponente = Componente())
                vComponente.ResetPassword(null, "Otra1", vValidaciones);
            Assert.Equal("El enlace para cambiar la contraseña venció o ya fue usado.", Assert.Single(vValidaciones).Item1);
            Assert.Equal(Encriptador.Encrypt("Nueva1"), Escalar("SELECT Password FROM Usuario WHERE IdUsuario = " + vId));
        }

        [Fact]
        public void RestablecerLaContraseñaRechazos()
        {
            Fila("pendiente", pEstado: 0);
            // User 1 gets a hash so that a reset with it can be tried. The second user's
            // UsuarioPsig is itself an email address, and its hash is "h-mail".
            Ejecutar("UPDATE Usuario SET Hash = 'h-system' WHERE IdUsuario = 1; INSERT INTO Usuario (UsuarioPsig, Email, Password, Hash, VersionFila, Rol, EstadoRegistracion, FechaRegistro, FechaPassword, IntentosLoginRealizados) VALUES ('ana@correo.uy', 'ana@correo.uy', 'x', 'h-mail', 0, 0, 1, '2020-01-01', '2020-01-01', 0);");
            // "pendiente" is unconfirmed (state 0), "system" is user 1 in lowercase, and "nadie"
            // does not exist.
            var vCasos = new[] { Tuple.Create("pendiente", "El usuario no existe o no confirmó su registración."), Tuple.Create("system", SevenUtilidades.ConstantesUsuario.GetDescripcion(50)), Tuple.Create("nadie", UtilesGenerales.Constantes.GetDescripcion(122)) };
            foreach (var vCaso in vCasos)
            {
                var vValidaciones = new List<Tuple<string, Exception>>();
                using (var vComponente = Componente())
                    vComponente.UsuarioGeneratePasswordReset(vCaso.Item1, "https://seven.uy", vValidaciones);
                Assert.Equal(vCaso.Item2, Assert.Single(vValidaciones).Item1);
            }
            // The refused request did not replace user 1's hash.
            Assert.Equal("h-system", Escalar("SELECT Hash FROM Usuario WHERE IdUsuario = 1"));
            foreach (var vCaso in new[] { Tuple.Create("h-system", SevenUtilidades.ConstantesUsuario.GetDescripcion(50)), Tuple.Create("h-mail", SevenUtilidades.ConstantesUsuario.GetDescripcion(8)) })
            {
                var vValidaciones = new List<Tuple<string, Exception>>();
                using (var vComponente = Componente())
                    vComponente.ResetPassword(vCaso.Item1, "Nueva1", vValidaciones);
                Assert.Equal(vCaso.Item2, Assert.Single(vValidaciones).Item1);
            }
            // The refused reset left that user's password unchanged.
            Assert.Equal("x", Escalar("SELECT Password FROM Usuario WHERE Hash = 'h-mail'"));
        }

        [Fact]
        public void ReenviarElCorreoDeActivacion()
        {
            Fila("ana", pEstado: 0);
            // Below, Record.Exception captures whatever the call throws, and IsType demands
            // exactly PeltezoException, not a subclass.
            var vValidaciones = new List<Tuple<string, Exception>>();
            // sin canal de correo: 358, el error del envío.
            using (var vComponente = Componente())
                Assert.Equal(358, Assert.IsType<PeltezoException>(Record.Exception(() => vComponente.ReenviarMailActivacion("ana", "https://seven.uy", vValidaciones, false))).Codigo);
            Correo();
            using (var vComponente = Componente())
                vComponente.ReenviarMailActivacion("ana", "https://seven.uy", vValidaciones, false);
            // The activation link carries UsuarioPsig and the stored Hash unchanged.
            Assert.Equal("ana@correo.uy|Activación de su usuario|Hola Nomana Apeana:<br/>Se creó su usuario ana. Para activarlo ingrese a <a href=\"https://seven.uy/Usuarios/ActivarUsuario?usuarioPeltezo=ana&hash=hash-ana\">https://seven.uy/Usuarios/ActivarUsuario?usuarioPeltezo=ana&hash=hash-ana</a>.", Recibido());
            mSmtp.Mensajes.Clear();
            // With no URL and the last argument true, the body says an administrator will activate
            // the user instead of giving a link.
            using (var vComponente = Componente())
                vComponente.ReenviarMailActivacion("ana", null, vValidaciones, true);
            Assert.Equal("ana@correo.uy|Activación de su usuario|Hola Nomana Apeana:<br/>Se creó su usuario ana. Un administrador lo activará.", Recibido());
            // None of the three calls added a validation.
            Assert.Empty(vValidaciones);
        }

        [Fact]
        public void ContraseñaVencida()
        {
            // Passwords were changed 10 days ago. While no DuracionPassword is set, no change is
            // required.
            string vHace10Dias = DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss");
            long vAna = Fila("ana", pFechaPassword: vHace10Dias, pEmpresas: new long[] { 2, 3 });
            long vBeto = Fila("beto", pFechaPassword: vHace10Dias, pEmpresas: 2);
            long vCarla = Fila("carla", pFechaPassword: vHace10Dias);
            using (var vComponente = Componente())
                Assert.False(vComponente.CambioContraseña(vComponente.UsuarioGet(vAna)));
            // Trace: company 2 allows 30 days and company 3 allows 7. Ana is in both, and 10 > 7
            // in company 3, so true. Beto is only in company 2, and 10 < 30, so false. Carla has
            // no company, so false.
            Ejecutar("UPDATE Empresa SET DuracionPassword = 30 WHERE IdEmpresa = 2; UPDATE Empresa SET DuracionPassword = 7 WHERE IdEmpresa = 3;");
            using (var vComponente = Componente())
            {
                Assert.True(vComponente.CambioContraseña(vComponente.UsuarioGet(vAna)));
                Assert.False(vComponente.CambioContraseña(vComponente.UsuarioGet(vBeto)));
                Assert.False(vComponente.CambioContraseña(vComponente.UsuarioGet(vCarla)));
            }
        }

        private void EjecutarSur(string pSql)
        {
            using (var vConexion = new System.Data.SQLite.SQLiteConnection(mConexionSur))
            {
                vConexion.Open();
                using (var vComando = new System.Data.SQLite.SQLiteCommand(pSql, vConexion))
                    vComando.ExecuteNonQuery();
            }
        }

        /// <summary>Ana en Norte (permisos en la base del sistema) y en Sur (en la base de la empresa), con su sesión 50; Beto con otros pesos de ausencia.</summary>
        private Tuple<long, long> Permisos()
        {
            long vAna = Fila("ana", pEmpresas: new long[] { 2, 3 });
            long vBeto = Fila("beto", pEmpresas: 2);
            Ejecutar("INSERT INTO Sesion (IdSesion, IdUsuario, IdEmpresa, TipoAcceso, FechaLogueo, UltimaAccion) VALUES (50, " + vAna + ", 2, 'Psig', '2026-01-01 00:00:00', '" + DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss") + "');" +
                     "INSERT INTO PermisoAccionSistemaExplotado (IdEmpresa, IdUsuario, IdAccionSistema, ControladorPsig, AccionPsig, CriterioAuthAccionSistema) VALUES " +
                     "(2, " + vAna + ", 10, 'Clientes', 'Ver', 1), (2, " + vAna + ", 11, 'Clientes', 'Borrar', 0), (2, " + vAna + ", 0, '$AUSENCIA', '$AUSENCIA', 1), (2, " + vBeto + ", 0, '$AUSENCIA', '$AUSENCIA', 0);" +
                     "INSERT INTO PermisoDatoExplotado (IdEmpresa, IdUsuario, EntidadCodigo, Accion, Valor, IndiceAccion, CriterioAuthPositivo) VALUES " +
                     "(2, " + vAna + ", 'CLIENTE', 'Ver', 'C001', 1, 1), (2, " + vAna + ", 'CLIENTE', 'Ver', '$TODOS', 1, 0), (2, " + vAna + ", '$AUSENCIA', '$AUSENCIA', '$AUSENCIA', 0, 1), (2, " + vBeto + ", '$AUSENCIA', '$AUSENCIA', '$AUSENCIA', 0, 0);");
            EjecutarSur("INSERT INTO permisoaccionsistemaexplotado (idusuario, idaccionsistema, controladorpsig, accionpsig, criterioauthaccion) VALUES (" + vAna + ", 10, 'Clientes', 'Ver', 0), (" + vAna + ", 0, '$TODOS', '$TODOS', 1), (" + vBeto + ", 0, '$AUSENCIA', '$AUSENCIA', 1);" +
                        "INSERT INTO permisodatoexplotado (idusuario, entidadcodigo, accion, indiceaccion, valor, criterioauthpositivo) VALUES (" + vAna + ", 'CLIENTE', 'Ver', 1, 'C002', 1), (" + vAna + ", '$AUSENCIA', '$AUSENCIA', 0, '$AUSENCIA', 0), (" + vBeto + ", '$AUSENCIA', '$AUSENCIA', 0, '$AUSENCIA', 1);");
            return Tuple.Create(vAna, vBeto);
        }

        private static string Respuesta(RetornoValidarPermiso pRetorno)
        {
            return (pRetorno.EsValido ? "si" : "no") + (pRetorno.ValorDeterminado ? "" : "?");
        }

        [Fact]
        public void ValidarPermisoDeAccionDelSistema()
        {
            var vUsuarios = Permisos();
            long vAna = vUsuarios.Item1, vBeto = vUsuarios.Item2;
            using (var vComponente = Componente())
            {
                // Norte en la base del sistema; Sur en la base de la empresa; de vuelta a Norte; "?" cuando responde el $TODOS o el $AUSENCIA.
                var vRespuestas = new[] { Tuple.Create(2L, "Clientes", "Ver"), Tuple.Create(2L, "Clientes", "Borrar"), Tuple.Create(2L, "Facturas", "Ver"), Tuple.Create(3L, "Clientes", "Ver"), Tuple.Create(3L, "Facturas", "Ver"), Tuple.Create(2L, "Facturas", "Anular") }
                    .Select(c => vComponente.UsuarioValidarPermisoAccionSistema(vAna, c.Item1, c.Item2, c.Item3, 50)).ToList();
                Assert.Equal("si,no,si?,no,si?,si?", string.Join(",", vRespuestas.Select(Respuesta)));
                Assert.DoesNotContain(vRespuestas, r => r.ExpiroSesion);
                // otro usuario en la misma empresa: sus propios pesos, no los de Ana; sin sesión, la sesión expiró.
                var vBetoNorte = vComponente.UsuarioValidarPermisoAccionSistema(vBeto, 2, "Facturas", "Anular", 51);
                Assert.Equal("no?", Respuesta(vBetoNorte));
                Assert.True(vBetoNorte.ExpiroSesion);
                // User 1 gets a determined "si" even for the denied Borrar, and unknown user 99
                // gets "no?".
                Assert.Equal("si", Respuesta(vComponente.UsuarioValidarPermisoAccionSistema(1, 2, "Clientes", "Borrar", 0)));
                Assert.Equal("no?", Respuesta(vComponente.UsuarioValidarPermisoAccionSistema(99, 2, "Clientes", "Ver", 0)));
            }
            // Checking permissions with session 50 refreshed its UltimaAccion.
            Assert.True(DateTime.Parse((string)Escalar("SELECT UltimaAccion FROM Sesion WHERE IdSesion = 50")) > DateTime.Now.AddMinutes(-1));
            using (var vComponente = Componente())
            {
                var vLista = new List<AccionSistema> { new AccionSistema { ControladorPsig = "Clientes", AccionPsig = "Ver" }, new AccionSistema { ControladorPsig = "Clientes", AccionPsig = "Borrar" }, new AccionSistema { ControladorPsig = "Facturas", AccionPsig = "Ver" } };
                Assert.Equal(new[] { "Ver", "Ver" }, vComponente.UsuarioValidarPermisoAccionSistema(vAna, 2, vLista).Select(a => a.AccionPsig).ToArray());
                Assert.Equal(new[] { "Borrar", "Ver" }, vComponente.UsuarioValidarPermisoAccionSistema(vAna, 3, vLista).Select(a => a.AccionPsig).ToArray());
                // For beto, $AUSENCIA 0 in company 2 gives none and $AUSENCIA 1 in company 3 gives
                // all three; user 1 gets all three.
                Assert.Empty(vComponente.UsuarioValidarPermisoAccionSistema(vBeto, 2, vLista));
                Assert.Equal(3, vComponente.UsuarioValidarPermisoAccionSistema(vBeto, 3, vLista).Count);
                Assert.Equal(3, vComponente.UsuarioValidarPermisoAccionSistema(1, 2, vLista).Count);
            }
        }

        [Fact]
        public void ValidarPermisoSobreUnDato()
        {
            var vUsuarios = Permisos();
            long vAna = vUsuarios.Item1, vBeto = vUsuarios.Item2;
            using (var vComponente = Componente())
            {
                // por índice de la acción y por su nombre; "?" cuando responde el $TODOS o el $AUSENCIA.
                var vPorIndice = new[] { Tuple.Create(2L, "C001"), Tuple.Create(2L, "C002"), Tuple.Create(3L, "C002"), Tuple.Create(3L, "C001") }
                    .Select(c => Respuesta(vComponente.UsuarioValidarPermisoDato(vAna, c.Item1, "CLIENTE", 1, c.Item2)));
                Assert.Equal("si,no?,si,no?", string.Join(",", vPorIndice));
                var vPorAccion = new[] { Tuple.Create(2L, "Ver", "C001"), Tuple.Create(2L, "Ver", "C009"), Tuple.Create(2L, "Editar", "C001"), Tuple.Create(3L, "Ver", "C002"), Tuple.Create(3L, "Editar", "C002") }
                    .Select(c => Respuesta(vComponente.UsuarioValidarPermisoDato(vAna, c.Item1, "CLIENTE", c.Item2, c.Item3)));
                Assert.Equal("si,no?,si?,si,no?", string.Join(",", vPorAccion));
                // otro usuario en la misma empresa: sus propios pesos, no los de Ana.
                Assert.Equal("si?", Respuesta(vComponente.UsuarioValidarPermisoDato(vAna, 2, "CLIENTE", "Editar", "C001")));
                // Beto's $AUSENCIA 0 in company 2 gives no? where ana gets si?.
                Assert.Equal("no?", Respuesta(vComponente.UsuarioValidarPermisoDato(vBeto, 2, "CLIENTE", "Editar", "C001")));
                // Index 2 has no rows, so each user's $AUSENCIA in company 2 answers.
                Assert.Equal("si?", Respuesta(vComponente.UsuarioValidarPermisoDato(vAna, 2, "CLIENTE", 2, "C009")));
                Assert.Equal("no?", Respuesta(vComponente.UsuarioValidarPermisoDato(vBeto, 2, "CLIENTE", 2, "C009")));
                Assert.Equal("si", Respuesta(vComponente.UsuarioValidarPermisoDato(vAna, 3, "CLIENTE", 1, "C002")));
                // In company 3 the $AUSENCIA values are reversed: ana has 0 and beto has 1.
                Assert.Equal("no?", Respuesta(vComponente.UsuarioValidarPermisoDato(vAna, 3, "CLIENTE", 3, "C009")));
                Assert.Equal("si?", Respuesta(vComponente.UsuarioValidarPermisoDato(vBeto, 3, "CLIENTE", 3, "C009")));
                // User 1 gets a determined "si".
                Assert.Equal("si", Respuesta(vComponente.UsuarioValidarPermisoDato(1, 3, "CLIENTE", 1, "C009")));
            }
        }

        [Fact]
        public void CantidadDeLineasPorUsuario()
        {
            long vAna = Fila("ana");
            using (var vComponente = Componente())
            {
                // With no parameter and no user setting, the count is 10.
                Assert.Equal(10, vComponente.CantidadLineasUsuario(vAna, 1));
                // The parameter is written while the component is still open, and the next read
                // already returns 30.
                Ejecutar("INSERT INTO ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, Valor) SELECT IdParametroGlobal, 1, '30' FROM ParametroGlobal WHERE Nombre = 'CantidadLineasVisualizar';");
                Assert.Equal(30, vComponente.UsuarioConfiguracionCantidadLineasGet(vAna, 1));
            }
            // Each set uses a new component. The repeated "25" is expected to be stored once, so
            // two rows remain.
            foreach (var vValor in new[] { "25", "25", "40" })
                using (var vComponente = Componente())
                    vComponente.UsuarioConfiguracionCantidadLineasSet(new ConfiguracionUsuario { IdUsuario = vAna, Parametro = "CantidadLineas", ValorParametro = vValor, VigenciaDesde = DateTime.Now });
            Assert.Equal("25,40", Escalar("SELECT GROUP_CONCAT(ValorParametro) FROM (SELECT ValorParametro FROM ConfiguracionUsuario WHERE IdUsuario = " + vAna + " ORDER BY VigenciaDesde)"));
            using (var vComponente = Componente())
            {
                // The user's latest setting, 40, wins over the parameter value 30 in both readers.
                Assert.Equal(40, vComponente.CantidadLineasUsuario(vAna, 1));
                Assert.Equal(40, vComponente.UsuarioConfiguracionCantidadLineasGet(vAna, 1));
            }
        }

        [Fact]
        public void LecturaSecuencialDeUsuarios()
        {
            // Users are written out of order, and reading must follow UsuarioPsig while ignoring
            // case: ana, Beto, carla.
            Fila("carla", "Clave3");
            Fila("ana", "Clave1");
            Fila("Beto", "Clave2");
            var vLeidos = new List<string>();
            string vUltimo = "";
            using (var vComponente = Componente())
            {
                for (int i = 0; i < 3; i++)
                {
                    // Each call with false returns the single user after vUltimo, and "" starts at
                    // the first. Item2 is "UsuarioPsig;Nombre;Apellido;password", with the
                    // password decrypted.
                    var vFila = vComponente.LecturaSecuencialPnetUtil(vUltimo, false).Single();
                    vLeidos.Add(vFila.Item2);
                    // The key for the next read is the first field.
                    vUltimo = vFila.Item2.Split(';')[0];
                }
                // pasado el último: una lista vacía.
                Assert.Empty(vComponente.LecturaSecuencialPnetUtil(vUltimo, false));
                // With true, the lookup is exact on the name but ignores case, so "BETO" finds
                // "Beto".
                Assert.Equal("Beto;NomBeto;ApeBeto;Clave2", vComponente.LecturaSecuencialPnetUtil("BETO", true).Single().Item2);
                // An exact lookup of a missing name throws code 200.
                Assert.Equal(200, Assert.Throws<PsigException>(() => vComponente.LecturaSecuencialPnetUtil("nadie", true)).Codigo);
            }
            Assert.Equal(new[] { "ana;Nomana;Apeana;Clave1", "Beto;NomBeto;ApeBeto;Clave2", "carla;Nomcarla;Apecarla;Clave3" }, vLeidos.ToArray());
        }
    }
}
