/*
 * Exercises the login, session and company-switch paths of ComponenteUsuario against a seeded
 * database. DatosSesion's constructor inserts one installation, two companies and three users, so
 * each test starts from the same rows. Its helpers set global parameters and insert session rows
 * directly, because no login opens a session without a licence. LoginTests authenticates either
 * through the engine-aware component or the plain one, then reads the Usuario and Sesion tables to
 * check counters, timestamps and row counts. The SYSTEM tests rebuild the challenge matrix from
 * the same GeneradorPassword seeds the component uses and derive the answer from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenAuthComponente.TipoRetornoNegocio;
using SevenDatos;
using UtilesGenerales;
using UtilesGenerales.Encriptar;
using UtilesGenerales.Excepciones;
using Xunit;
using Codigo = SevenAuthComponente.TipoRetornoNegocio.RetornoAutenticacion.CodigoMesaje;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Login y sesiones: la instalación 1 con su empresa genérica (1) y la empresa Norte (2, claves de 30 días); los
    /// usuarios SYSTEM (1), $ACTU (2) y ana (3, clave "Clave1", de Norte). Sin licencia (PM): ninguna sesión se abre por
    /// un login; las que hacen falta son filas que inserta la prueba.
    /// </summary>
    public abstract class DatosSesion : BaseDeDatos
    {
        /// <summary>
        /// Shared encryptor that stores the seeded passwords in the encrypted form the component
        /// compares against, and lets tests check that a Password column is left unchanged.
        /// </summary>
        protected static readonly CEncriptador Encriptador = new CEncriptador();

        /// <summary>
        /// xUnit builds a new instance per test, so these rows are inserted afresh each time. Only
        /// ana is linked to a company and an installation. Her FechaPassword is the current time,
        /// so Norte's 30-day expiry does not apply until a test backdates it.
        /// </summary>
        protected DatosSesion()
        {
            Ejecutar("INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (1, 'Central', 1);" +
                     "INSERT INTO Empresa (IdEmpresa, Descripcion, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion, DuracionPassword) VALUES (1, 'Genérica', 0, 0, 0, 0, 1, NULL), (2, 'Norte', 0, 0, 0, 0, 1, 30);" +
                     "INSERT INTO Usuario (IdUsuario, UsuarioPsig, Nombre, Apellido, Email, Password, Cultura, Rol, EstadoRegistracion, FechaRegistro, FechaPassword, IntentosLoginRealizados) VALUES " +
                     "(1, 'SYSTEM', 'Sistema', 'Seven', 'system@seven.uy', '" + Encriptador.Encrypt("20200101") + "', 'ES', 0, 1, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 0), " +
                     "(2, '$ACTU', 'Actualizador', 'Seven', 'actu@seven.uy', '" + Encriptador.Encrypt("x") + "', 'ES', 0, 1, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 0), " +
                     "(3, 'ana', 'Ana', 'Pérez', 'ana@correo.uy', '" + Encriptador.Encrypt("Clave1") + "', 'ES', 0, 1, '2020-01-01 00:00:00', '" + Fecha(DateTime.Now) + "', 0);" +
                     "INSERT INTO EmpresaUsuario (IdEmpresa, IdUsuario, EmpresaPrincipal) VALUES (2, 3, 1);" +
                     "INSERT INTO InstalacionUsuario (IdInstalacion, IdUsuario) VALUES (1, 3);");
        }

        /// <summary>
        /// Produces the text form the tests write into date columns and later read back as strings
        /// and pass to DateTime.Parse.
        /// </summary>
        protected static string Fecha(DateTime pFecha)
        {
            return pFecha.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Stores the value for company 1 by looking up the parameter's id by name. If no
        /// ParametroGlobal row has that name, the INSERT ... SELECT inserts nothing and raises no
        /// error.
        /// </summary>
        protected void Parametro(string pNombre, string pValor)
        {
            Ejecutar("INSERT INTO ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, Valor) SELECT IdParametroGlobal, 1, '" + pValor + "' FROM ParametroGlobal WHERE Nombre = '" + pNombre + "';");
        }

        /// <summary>
        /// Inserts the session through the entity context because a login never creates one here.
        /// FechaLogueo and UltimaAccion both take pUltimaAccion, so a test can make a session idle
        /// for 3 minutes or 2 hours. The returned IdSesion is the key assigned by SaveChanges.
        /// </summary>
        protected long NuevaSesion(long pIdUsuario, string pTipoAcceso, string pTerminal, DateTime pUltimaAccion, long pIdEmpresa = 1)
        {
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(ConnectionString))
            {
                var vSesion = new Sesion { IdUsuario = pIdUsuario, IdEmpresa = pIdEmpresa, TipoAcceso = pTipoAcceso, TerminalPsig = pTerminal, Email = "sesion@correo.uy", FechaLogueo = pUltimaAccion, UltimaAccion = pUltimaAccion };
                vContexto.Sesion.Add(vSesion);
                vContexto.SaveChanges();
                return vSesion.IdSesion;
            }
        }

        /// <summary>
        /// Plain component built from the connection string only. It shares Notificacion so tests
        /// can assert emitted notifications, and the caller disposes it.
        /// </summary>
        protected ComponenteUsuario Usuarios()
        {
            return new ComponenteUsuario(ConnectionString) { Notificacion = Notificacion };
        }
    }

    public class LoginTests : DatosSesion
    {
        /// <summary>
        /// El login del PSIG 6, con el componente que construye su servicio (con el manejador del motor).
        /// </summary>
        private RetornoAutenticacion Autenticar(string pUsuario, string pPassword, long? pIdSesion = null)
        {
            // Uses the SQLite engine handler with the flag set, terminal "PC1" and "Linux". When a
            // session id is given, it also passes the non-null "P1" so the call is a re-entry into
            // that session. A fresh component is created and disposed for each call.
            using (var vUsuarios = new ComponenteUsuario(ConnectionString, "ManejadorMotor.SQLite, ManejadorSQLite", true) { Notificacion = Notificacion })
                return vUsuarios.Autenticar(pUsuario, pPassword, "PC1", "Linux", pIdSesion == null ? null : "P1", "LogIn Usuario", pIdSesion, "P2");
        }

        /// <summary>
        /// Returns the thrown PsigException so callers can check Codigo or its full text. xUnit
        /// fails the test if nothing or another exception type is thrown.
        /// </summary>
        private PsigException Rechazo(Func<object> pLogin)
        {
            return Assert.Throws<PsigException>(pLogin);
        }

        /// <summary>
        /// The column name is concatenated into the query. Values come back as SQLite stores them:
        /// long for integers, string for dates, DBNull for null.
        /// </summary>
        private object Dato(string pColumna, long pIdUsuario = 3)
        {
            return Escalar("SELECT " + pColumna + " FROM Usuario WHERE IdUsuario = " + pIdUsuario);
        }

        /// <summary>
        /// Reads the first five diagonal cells as decimal digits. For example, a diagonal of
        /// 3,0,7,1,4 gives 30714. The matrix must be at least 5x5.
        /// </summary>
        private static int Respuesta(int[,] pMatriz)
        {
            int vRespuesta = 0;
            for (int i = 0; i < 5; i++)
                vRespuesta = vRespuesta * 10 + pMatriz[i, i];
            return vRespuesta;
        }

        [Fact]
        public void LaClaveCorrectaLlegaALaLicenciaYSeRechaza()
        {
            // Starting the counter at 2 shows that a correct password resets
            // IntentosLoginRealizados to 0 and emits a Usuario Update, even though the licence
            // check then throws.
            Ejecutar("UPDATE Usuario SET IntentosLoginRealizados = 2 WHERE IdUsuario = 3");
            Assert.Equal(701, Rechazo(() => Autenticar("ana", "Clave1")).Codigo);
            // Through UsuarioAutenticar, the padded upper-case " ANA " still matches ana and
            // reaches the same 701 rejection.
            using (var vUsuarios = Usuarios())
                Assert.Equal(701, Rechazo(() => vUsuarios.UsuarioAutenticar(" ANA ", "Clave1", 1, "LogIn Usuario", new Sesion { TipoAcceso = "Browser" })).Codigo);
            // Neither rejected login leaves a session row.
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM Sesion"));
            Assert.Equal(0L, Dato("IntentosLoginRealizados"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Usuario" && m.Metodo == "Update");
        }

        [Fact]
        public void UsuarioDesconocidoYClaveIncorrectaNoEntranYLosErroresSeCuentan()
        {
            // An unknown user is reported through the return value, not an exception.
            var vRetorno = Autenticar("nadie", "x");
            Assert.Equal(Codigo.NOEXISTE, vRetorno.Codigo);
            Assert.False(vRetorno.SeLogueo);
            // The service user $ACTU is refused with NOEXISTE even with its stored password "x",
            // looked up here in lower case.
            Assert.Equal(Codigo.NOEXISTE, Autenticar("$actu", "x").Codigo);

            // La clave incorrecta da el mismo código y el mismo texto que el usuario desconocido, y se cuenta
            Assert.Equal(Codigo.NOEXISTE, Autenticar("ana", "mala").Codigo);
            // The trailing space and capital letter still identify ana, so both wrong-password
            // calls count toward the total of 2.
            Assert.Equal(vRetorno.Mensaje, Autenticar("Ana ", "mala").Mensaje);
            Assert.Equal(2L, Dato("IntentosLoginRealizados"));
            Assert.NotEqual(DBNull.Value, Dato("FechaUltimoIntento"));
            // Failed attempts leave the stored password untouched.
            Assert.Equal(Encriptador.Encrypt("Clave1"), Dato("Password"));

            using (var vUsuarios = Usuarios())
            {
                // Validation trims and ignores case. $ACTU is refused even with its correct
                // password.
                Assert.True(vUsuarios.UsuarioEsValido(" ANA", "Clave1"));
                Assert.False(vUsuarios.UsuarioEsValido("ana", "mala"));
                Assert.False(vUsuarios.UsuarioEsValido("nadie", "Clave1"));
                Assert.False(vUsuarios.UsuarioEsValido("$ACTU", "x"));
            }
        }

        [Fact]
        public void ElUsuarioSeBloqueaTrasLosIntentosPosiblesPorLosMinutosDeBloqueo()
        {
            // With a limit of 2 failures and a 10-minute lock, two wrong passwords lock ana, so
            // the correct one returns BLOQUEADO instead of reaching the licence.
            Parametro("IntentosLoginPosibles", "2");
            Parametro("MinutosBlockeoLoginError", "10");
            Autenticar("ana", "mala");
            Autenticar("ana", "mala");
            Assert.Equal(Codigo.BLOQUEADO, Autenticar("ana", "Clave1").Codigo);

            // Otro error durante el bloqueo lo vuelve a empezar
            Ejecutar("UPDATE Usuario SET FechaUltimoIntento = '" + Fecha(DateTime.Now.AddMinutes(-9)) + "' WHERE IdUsuario = 3");
            // A last attempt 9 minutes ago is still inside the window. The new failure moves
            // FechaUltimoIntento to now, checked against one minute ago, while the counter stays
            // at 2.
            Assert.Equal(Codigo.BLOQUEADO, Autenticar("ana", "mala").Codigo);
            Assert.True(DateTime.Parse((string)Dato("FechaUltimoIntento")) > DateTime.Now.AddMinutes(-1));
            Assert.Equal(2L, Dato("IntentosLoginRealizados"));

            // Pasados los minutos, un error cuenta desde uno y la clave correcta llega a la licencia
            Ejecutar("UPDATE Usuario SET FechaUltimoIntento = '" + Fecha(DateTime.Now.AddMinutes(-11)) + "' WHERE IdUsuario = 3");
            // At 11 minutes the lock has lapsed, so this failure restarts the count at 1.
            Assert.Equal(Codigo.NOEXISTE, Autenticar("ana", "mala").Codigo);
            Assert.Equal(1L, Dato("IntentosLoginRealizados"));
            // A counter at the limit with a stale last attempt does not block, so the correct
            // password reaches the licence.
            Ejecutar("UPDATE Usuario SET IntentosLoginRealizados = 2, FechaUltimoIntento = '" + Fecha(DateTime.Now.AddMinutes(-11)) + "' WHERE IdUsuario = 3");
            Assert.Equal(701, Rechazo(() => Autenticar("ana", "Clave1")).Codigo);
        }

        [Fact]
        public void UnUsuarioPendienteDeActivacionNoEntra()
        {
            // Only the correct password reveals INACTIVO. A wrong one still gets the generic
            // NOEXISTE.
            Ejecutar("UPDATE Usuario SET EstadoRegistracion = 0 WHERE IdUsuario = 3");
            var vRetorno = Autenticar("ana", "Clave1");
            Assert.Equal(Codigo.INACTIVO, vRetorno.Codigo);
            Assert.False(vRetorno.SeLogueo);
            Assert.Equal(Codigo.NOEXISTE, Autenticar("ana", "mala").Codigo);
        }

        [Fact]
        public void LosIngresosQueNoAbrenSesionNoPasanPorLaLicencia()
        {
            // Reingreso en una sesión Psig abierta: la renueva y devuelve las empresas del usuario
            long vIdSesion = NuevaSesion(3, "Psig", "PC1", DateTime.Now.AddMinutes(-3));
            // Re-entry keeps the same session and row count, refreshes UltimaAccion to within the
            // last minute, and lists only Norte, ana's one EmpresaUsuario row.
            var vRetorno = Autenticar("ana", "Clave1", vIdSesion);
            Assert.Equal(Codigo.LOGUDEADO, vRetorno.Codigo);
            Assert.True(vRetorno.SeLogueo);
            Assert.Equal(vIdSesion, vRetorno.IdSesion);
            Assert.Equal(new[] { "Norte" }, vRetorno.ListaEmpresas.Select(e => e.Item2));
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM Sesion"));
            Assert.True(DateTime.Parse((string)Escalar("SELECT UltimaAccion FROM Sesion")) > DateTime.Now.AddMinutes(-1));

            // La clave vence a los días de DuracionPassword de sus empresas
            Ejecutar("UPDATE Usuario SET FechaPassword = '" + Fecha(DateTime.Now.AddDays(-31)) + "' WHERE IdUsuario = 3");
            // 31 days exceeds Norte's DuracionPassword of 30, so the result asks for a password
            // change and lists no companies. Clearing DuracionPassword on every company lifts the
            // expiry.
            vRetorno = Autenticar("ana", "Clave1", vIdSesion);
            Assert.Equal(Codigo.MODIFICARCONTRASEÑA, vRetorno.Codigo);
            Assert.Empty(vRetorno.ListaEmpresas);
            Ejecutar("UPDATE Empresa SET DuracionPassword = NULL");
            Assert.Equal(Codigo.LOGUDEADO, Autenticar("ana", "Clave1", vIdSesion).Codigo);

            // Un usuario sin empresas entra sin sesión
            Ejecutar("INSERT INTO Usuario (IdUsuario, UsuarioPsig, Email, Password, Rol, EstadoRegistracion, FechaRegistro, FechaPassword, IntentosLoginRealizados) VALUES (4, 'luis', 'luis@correo.uy', '" + Encriptador.Encrypt("Clave4") + "', 0, 1, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 0);");
            // luis has no EmpresaUsuario row, so he is logged in without a licence check and
            // without a session, and the single earlier row remains.
            vRetorno = Autenticar("luis", "Clave4");
            Assert.Equal(Codigo.LOGUDEADO, vRetorno.Codigo);
            Assert.Null(vRetorno.Sesion);
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM Sesion"));
        }

        [Fact]
        public void SystemRespondeElDesafioYLlegaALaLicencia()
        {
            // Asking for the matrix also stores the encrypted date seed as SYSTEM's password (user
            // 1). The test regenerates the same matrix to build an answer that UsuarioEsValido
            // accepts for lower-case "system".
            var vGenerador = new GeneradorPassword();
            int[,] vMatriz;
            using (var vUsuarios = Usuarios())
                vMatriz = vUsuarios.DameMatrizSystem("Mostrar Matriz System");
            Assert.Equal(vGenerador.DameMatriz(vGenerador.GetSemillaFecha()), vMatriz);
            Assert.Equal(Encriptador.Encrypt(vGenerador.GetSemillaFecha().ToString()), Dato("Password", 1));
            using (var vUsuarios = Usuarios())
                Assert.True(vUsuarios.UsuarioEsValido("system", Respuesta(vMatriz).ToString()));
            Assert.Equal(701, Rechazo(() => Autenticar("SYSTEM", Respuesta(vMatriz).ToString())).Codigo);
        }

        [Fact]
        public void ElDesafioDeSystemPasaALaSemillaDeLaHoraTrasTresErrores()
        {
            // The first two wrong answers return the date-seed matrix, and the third switches it
            // to the hour seed. After that the date answer fails, raising the counter to 4. The
            // hour answer reaches the licence and resets the counter to 0.
            var vGenerador = new GeneradorPassword();
            int[,] vFecha = vGenerador.DameMatriz(vGenerador.GetSemillaFecha());
            int[,] vHora = vGenerador.DameMatriz(vGenerador.GetSemillaHora());
            for (int i = 1; i <= 3; i++)
            {
                var vRetorno = Autenticar("SYSTEM", "1");
                Assert.Equal(Codigo.NOEXISTE, vRetorno.Codigo);
                Assert.Equal(i < 3 ? vFecha : vHora, vRetorno.Matriz);
            }
            Assert.Equal(vHora, Autenticar("SYSTEM", Respuesta(vFecha).ToString()).Matriz);
            Assert.Equal(4L, Dato("IntentosLoginRealizados", 1));
            Assert.Equal(701, Rechazo(() => Autenticar("SYSTEM", Respuesta(vHora).ToString())).Codigo);
            Assert.Equal(0L, Dato("IntentosLoginRealizados", 1));
        }

        [Fact]
        public void ElCambioDeEmpresaLlegaALaLicencia()
        {
            // A company switch also goes through the licence check and leaves no session row.
            using (var vUsuarios = Usuarios())
                Assert.Equal(701, Rechazo(() => vUsuarios.InsertarSesionPorCambioDeEmpresaAngular("ana", 1, "Cambio de empresa", new Sesion { TipoAcceso = "Browser", TerminalPsig = "PC1" })).Codigo);
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM Sesion"));
        }

        [Fact]
        public void ElCambioDeEmpresaRespetaElBloqueoYLaActivacion()
        {
            // ana sits at the failure limit with a current attempt, so the switch is blocked. An
            // unknown user gets NOEXISTE as a return value, not an exception.
            Parametro("IntentosLoginPosibles", "2");
            Parametro("MinutosBlockeoLoginError", "10");
            Ejecutar("UPDATE Usuario SET IntentosLoginRealizados = 2, FechaUltimoIntento = '" + Fecha(DateTime.Now) + "' WHERE IdUsuario = 3");
            using (var vUsuarios = Usuarios())
            {
                Assert.Equal(Codigo.NOEXISTE, vUsuarios.InsertarSesionPorCambioDeEmpresaAngular("nadie", 1, "Cambio de empresa", new Sesion { TipoAcceso = "Browser" }).Codigo);
                Assert.Equal(Codigo.BLOQUEADO, vUsuarios.InsertarSesionPorCambioDeEmpresaAngular("ana", 1, "Cambio de empresa", new Sesion { TipoAcceso = "Browser" }).Codigo);
            }
            // Moving the last attempt 11 minutes back lifts the lock, which exposes the inactive
            // state instead.
            Ejecutar("UPDATE Usuario SET EstadoRegistracion = 0, FechaUltimoIntento = '" + Fecha(DateTime.Now.AddMinutes(-11)) + "' WHERE IdUsuario = 3");
            using (var vUsuarios = Usuarios())
                Assert.Equal(Codigo.INACTIVO, vUsuarios.InsertarSesionPorCambioDeEmpresaAngular("ana", 1, "Cambio de empresa", new Sesion { TipoAcceso = "Browser" }).Codigo);
        }

        [Fact]
        public void ConElSemaforoDeSesionesEnFallaNadieEntraYElErrorSeVe()
        {
            // Session idle for 2 hours. The trigger makes every insert into Semaforo fail, so the
            // login throws.
            long vVencida = NuevaSesion(3, "Browser", "PC1", DateTime.Now.AddHours(-2));

            // El semáforo no se puede tomar al purgar las sesiones vencidas: el login no pasa sin abrir la suya
            Ejecutar("CREATE TRIGGER SemaforoFueraDeServicio BEFORE INSERT ON Semaforo BEGIN SELECT RAISE(ABORT, 'fuera de servicio'); END;");
            using (var vUsuarios = Usuarios())
                Rechazo(() => vUsuarios.UsuarioAutenticar("ana", "Clave1", 1, "LogIn Usuario", new Sesion { TipoAcceso = "Browser" }));

            // Un fallo del semáforo antes de su transacción llega tal cual, al entrar y al salir
            Ejecutar("DROP TRIGGER SemaforoFueraDeServicio; DROP TABLE Semaforo;");
            // With Semaforo dropped, the SQLite "no such table" message must reach the caller's
            // exception text rather than a NullReferenceException.
            using (var vUsuarios = Usuarios())
            {
                string vError = Rechazo(() => vUsuarios.UsuarioAutenticar("ana", "Clave1", 1, "LogIn Usuario", new Sesion { TipoAcceso = "Browser" })).ToString();
                Assert.Contains("no such table: Semaforo", vError);
                Assert.DoesNotContain("NullReferenceException", vError);
            }
            // Logging out of the old session hits the same error.
            using (var vUsuarios = Usuarios())
            {
                string vError = Rechazo(() => vUsuarios.Desloguear(3, vVencida, "Cerrar sesión")).ToString();
                Assert.Contains("no such table: Semaforo", vError);
                Assert.DoesNotContain("NullReferenceException", vError);
            }
            // The idle session row survives both failed calls.
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM Sesion"));
        }
    }
}
