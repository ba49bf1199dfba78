/*
 * Exercises ComponenteSesion, the session checks of the component returned by Usuarios(), and
 * Componenteaccioneslog over the database prepared by DatosSesion. There, NuevaSesion writes
 * sessions with a given user, access type, terminal and last-action time. The tests cover reading
 * and counting active sessions, expiry driven by MinutosExpiracionSesion, logging out into
 * SesionHistorica, updating a session, the updater's session, and reading action logs. Each phase
 * uses a new component and checks its effects through Escalar or the Notificacion recorder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using SevenUtilidades;
using Xunit;

namespace SevenAuthComponente.Tests
{
    public class SesionTests : DatosSesion
    {
        /// <summary>
        /// A new component per phase, tied to the shared recorder so its Update and Delete
        /// notifications can be counted.
        /// </summary>
        private ComponenteSesion Sesiones()
        {
            return new ComponenteSesion(ConnectionString, 1, false) { Notificacion = Notificacion };
        }

        /// <summary>
        /// UltimaAccion is read back as text and parsed. Tests compare it with DateTime.Now to tell
        /// whether a call refreshed the session.
        /// </summary>
        private DateTime UltimaAccion(long pIdSesion)
        {
            return DateTime.Parse((string)Escalar("SELECT UltimaAccion FROM Sesion WHERE IdSesion = " + pIdSesion));
        }

        /// <summary>
        /// Writes an AccionesLog row and its AccionesLogUsuario partner in one SaveChanges, both
        /// with the same IdProceso and Fecha. Subproceso and MensajeIdiomaUsuario are "Programa "
        /// and "Mensaje " plus the action, which is the text the visor test filters and compares
        /// on.
        /// </summary>
        private void Log(string pIdProceso, long pIdSesion, long pIdEmpresa, DateTime pFecha, string pAccion, string pTipoMensaje, string pStringPK = null)
        {
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(ConnectionString))
            {
                vContexto.AccionesLog.Add(new AccionesLog { IdProceso = pIdProceso, Fecha = pFecha, StringPK = pStringPK, TipoMensaje = pTipoMensaje, Subproceso = "Programa " + pAccion, MensajeIdiomaUsuario = "Mensaje " + pAccion });
                vContexto.AccionesLogUsuario.Add(new AccionesLogUsuario { IdProceso = pIdProceso, IdSesion = pIdSesion, IdEmpresa = pIdEmpresa, Fecha = pFecha, ControladorAccion = "Controlador", Accion = pAccion, UsuarioPsig7 = 3 });
                vContexto.SaveChanges();
            }
        }

        [Fact]
        public void LeerYContarLasSesiones()
        {
            // vAntes gives the first session a login time that no other session shares, so lookups
            // by user and time return only that session.
            DateTime vAntes = DateTime.Now.AddMinutes(-5);
            long vBrowser = NuevaSesion(3, "Browser", "PC1", vAntes);
            NuevaSesion(3, "Psig", "PC1", DateTime.Now);
            NuevaSesion(3, "Psig", "PC1", DateTime.Now);
            NuevaSesion(3, "Psig", "PC2", DateTime.Now);
            NuevaSesion(1, "Browser", "PC3", DateTime.Now);
            NuevaSesion(2, "Psig", "PC3", DateTime.Now);
            NuevaSesion(3, "Browser", "PC1", DateTime.Now, 2);
            using (var vSesiones = Sesiones())
            {
                Assert.Equal("Browser", vSesiones.SesionGet(vBrowser).TipoAcceso);
                Assert.Equal(vBrowser, vSesiones.SesionGet(3, vAntes).IdSesion);
                Assert.Equal(vBrowser, vSesiones.SesionGet(3, "PC1", vAntes).IdSesion);
                // User 3's PC2 session was opened at a different time, so the lookup by user,
                // terminal and time finds nothing.
                Assert.Null(vSesiones.SesionGet(3, "PC2", vAntes));

                // Un puesto por sesión Browser y por terminal y usuario Psig, sin SYSTEM ni $ACTU ni otras instalaciones;
                // quien ya tiene sesión en su terminal no ocupa uno más
                Assert.Equal(3, vSesiones.SesionGetCantActive(3, "PC9"));
                // Worked count for "PC9": the Browser session of user 3, plus user 3's Psig
                // terminals PC1 and PC2, make 3. The two PC1 Psig sessions count once, and users 1
                // and 2 and the session made with the extra argument are left out. Asked from
                // "PC1", user 3 already holds that terminal, so the count is 2.
                Assert.Equal(2, vSesiones.SesionGetCantActive(3, "PC1"));
            }
        }

        [Fact]
        public void UnaSesionSeMantieneVivaHastaLosMinutosDeExpiracion()
        {
            // A 10-minute-old session and a 40-minute-old session fall on either side of both the
            // default expiry (30, checked next) and the 20 set below.
            long vViva = NuevaSesion(3, "Browser", "PC1", DateTime.Now.AddMinutes(-10));
            long vVieja = NuevaSesion(3, "Psig", "PC1", DateTime.Now.AddMinutes(-40));
            using (var vSesiones = Sesiones())
                Assert.Equal(30, vSesiones.TiempoLogueado());
            // With 20 minutes, only the 40-minute session appears in GetListSesionExpire.
            Parametro("MinutosExpiracionSesion", "20");
            using (var vSesiones = Sesiones())
            {
                Assert.Equal(20, vSesiones.TiempoLogueado());
                Assert.Equal(new[] { vVieja }, vSesiones.GetListSesionExpire().Select(s => s.IdSesion));
            }
            // An empty string means the session is active. The call also moves UltimaAccion to
            // now, as the next line checks.
            using (var vSesiones = Sesiones())
                Assert.Equal("", vSesiones.VerificarSesionActiva(vViva));
            Assert.True(UltimaAccion(vViva) > DateTime.Now.AddMinutes(-1));
            using (var vUsuarios = Usuarios())
            {
                // UsuarioRealizaAccion is expected to return false for the live session and true
                // for the 40-minute one.
                Assert.False(vUsuarios.UsuarioRealizaAccion(3, vViva));
                Assert.True(vUsuarios.UsuarioRealizaAccion(3, vVieja));
                // un usuario sin empresa ($ACTU): la sesión se lleva desde la genérica de la instalación
                long vSinEmpresa = NuevaSesion(2, "Psig", "PC2", DateTime.Now.AddMinutes(-10));
                Assert.False(vUsuarios.UsuarioRealizaAccion(2, vSinEmpresa));
                Assert.True(UltimaAccion(vSinEmpresa) > DateTime.Now.AddMinutes(-1));
            }
            string vExpirada = ConstantesUsuario.GetDescripcion((int)SevenResources.MensajesSistemaXML.MENSAJES_USUARIOS.Sesion_Expirada);
            using (var vSesiones = Sesiones())
            {
                Assert.Equal(vExpirada, vSesiones.VerificarSesionActiva(vVieja));
                // An unknown session id gets the same expiry message as an expired one.
                Assert.Equal(vExpirada, vSesiones.VerificarSesionActiva(999));
            }
            // The expired session is not refreshed: its UltimaAccion stays about 40 minutes old.
            Assert.True(UltimaAccion(vVieja) < DateTime.Now.AddMinutes(-39));

            // Cero minutos: no vence nunca
            Ejecutar("UPDATE ParametroGlobalEmpresaUsuario SET Valor = '0'");
            // With zero minutes, TiempoLogueado reports int.MaxValue and even the 40-minute
            // session counts as active.
            using (var vSesiones = Sesiones())
            {
                Assert.Equal(int.MaxValue, vSesiones.TiempoLogueado());
                Assert.Empty(vSesiones.GetListSesionExpire());
                Assert.Equal("", vSesiones.VerificarSesionActiva(vVieja));
            }
        }

        [Fact]
        public void DesloguearPasaLaSesionYLasVencidasAlHistorico()
        {
            long vMia = NuevaSesion(3, "Browser", "PC1", DateTime.Now);
            // The hour-old session of user 1 is past the default expiry. Logging out user 3's
            // Browser session is expected to move both sessions to SesionHistorica, while user 3's
            // current Psig session stays.
            long vVencida = NuevaSesion(1, "Psig", "PC2", DateTime.Now.AddHours(-1));
            long vOtra = NuevaSesion(3, "Psig", "PC1", DateTime.Now);
            using (var vUsuarios = Usuarios())
                Assert.True(vUsuarios.Desloguear(3, vMia, "Cerrar sesión"));
            Assert.Equal(vOtra.ToString(), Escalar("SELECT group_concat(IdSesion) FROM Sesion"));
            Assert.Equal(vMia + ",3,Browser,PC1|" + vVencida + ",1,Psig,PC2", Escalar("SELECT group_concat(IdSesion || ',' || IdUsuario || ',' || TipoAcceso || ',' || TerminalPsig, '|') FROM (SELECT * FROM SesionHistorica ORDER BY IdSesion)"));
            // One Delete notification per session removed.
            Assert.Equal(2, Notificacion.Recibidas.Count(m => m.Entidad == "Sesion" && m.Metodo == "Delete"));
        }

        [Fact]
        public void CambiarElEmailYLaTerminalDeUnaSesion()
        {
            long vIdSesion = NuevaSesion(3, "Browser", "PC1", DateTime.Now);
            Sesion vSesion;
            using (var vSesiones = Sesiones())
            {
                // Empresa.Instalacion is read while the component is still open. vSesion is then
                // changed and handed to new components.
                vSesion = vSesiones.SesionGet(vIdSesion);
                Assert.Equal(1, vSesion.Empresa.Instalacion.IdEmpresaGenerica);
            }
            vSesion.Email = "ana@nuevo.uy";
            vSesion.TerminalPsig = "PC7";
            var vValidaciones = new List<Tuple<string, Exception>>();
            // Each Update mode writes one part: "ActualizarEmail" writes Email and
            // "ActualizarTerminal" writes TerminalPsig, and InformacionTipoAcceso is expected to
            // follow the terminal.
            using (var vSesiones = Sesiones())
                vSesiones.Update(vSesion, vValidaciones, "ActualizarEmail");
            using (var vSesiones = Sesiones())
                vSesiones.Update(vSesion, vValidaciones, "ActualizarTerminal");
            Assert.Empty(vValidaciones);
            Assert.Equal("ana@nuevo.uy PC7 PC7", Escalar("SELECT Email || ' ' || TerminalPsig || ' ' || InformacionTipoAcceso FROM Sesion"));
            Assert.Equal(2, Notificacion.Recibidas.Count(m => m.Entidad == "Sesion" && m.Metodo == "Update"));

            // With the row gone, the same update is expected to yield one validation instead of
            // throwing.
            Ejecutar("DELETE FROM Sesion");
            using (var vSesiones = Sesiones())
                vSesiones.Update(vSesion, vValidaciones, "ActualizarEmail");
            Assert.Single(vValidaciones);
        }

        [Fact]
        public void ElActualizadorAbreSuSesion()
        {
            // Uses the constructor that also takes a driver name. GetIdSesionParaActualizador is
            // expected to open a Psig session for user 2 that carries the given IP.
            using (var vSesiones = new ComponenteSesion(ConnectionString, "ManejadorMotor.SQLite, ManejadorSQLite", 1, false) { Notificacion = Notificacion })
            {
                long vIdSesion = vSesiones.GetIdSesionParaActualizador("10.0.0.9");
                Assert.Equal("2 10.0.0.9 Psig", Escalar("SELECT IdUsuario || ' ' || IpPublica || ' ' || TipoAcceso FROM Sesion WHERE IdSesion = " + vIdSesion));
            }
            // Without user 2 the call throws, and its message must be the LaApp_UsuarioActu
            // description.
            Ejecutar("DELETE FROM Usuario WHERE IdUsuario = 2");
            using (var vSesiones = new ComponenteSesion(ConnectionString, "ManejadorMotor.SQLite, ManejadorSQLite", 1, false) { Notificacion = Notificacion })
                Assert.Equal(ConstantesUsuario.GetDescripcion(MENSAJES_USUARIO.LaApp_UsuarioActu), Assert.ThrowsAny<Exception>(() => vSesiones.GetIdSesionParaActualizador("10.0.0.9")).Message);
        }

        [Fact]
        public void LasAccionesDeCadaSesionConSusMensajesPsig()
        {
            // With CantidadAccionesPorSesion 2, only the two newest entries of each session are
            // kept.
            Parametro("CantidadAccionesPorSesion", "2");
            DateTime vAhora = DateTime.Now;
            long vSesion = NuevaSesion(3, "Browser", "PC1", vAhora);
            // User 2's session has an action too, but it is expected to be absent from the result.
            long vActu = NuevaSesion(2, "Psig", "PC2", vAhora);
            // The two-hour-old session is expected to be moved to SesionHistorica by
            // AccionesPorSesionGetAll rather than listed.
            long vVencida = NuevaSesion(3, "Browser", "PC1", vAhora.AddHours(-2));
            // Trace: the session has three controller actions and one MensajeGeneradoPsig. The two
            // newest are the message (30 s ago) and "Consulta" (1 min ago), listed newest first.
            // Its entries carry companies 2 and 1, and both are expected in Empresas.
            Log("P1", vSesion, 2, vAhora.AddMinutes(-3), "Alta", "Comienzo Acción en Controlador");
            Log("P2", vSesion, 2, vAhora.AddMinutes(-2), "Baja", "Comienzo Acción en Controlador");
            Log("P3", vSesion, 1, vAhora.AddMinutes(-1), "Consulta", "Comienzo Acción en Controlador");
            Log("P4", vActu, 2, vAhora.AddMinutes(-1), "Actualizar", "Comienzo Acción en Controlador");
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(ConnectionString))
            {
                vContexto.MensajeGeneradoPsig.Add(new MensajeGeneradoPsig { IdProceso = "M1", IdEmpresa = 2, IdSesion = vSesion, IdUsuario = 3, Origen = "Psig", TextoMensaje = "Factura emitida", FechaHora = vAhora.AddSeconds(-30) });
                vContexto.SaveChanges();
            }
            List<AccionesPorSesion> vAcciones;
            using (var vSesiones = Sesiones())
                vAcciones = vSesiones.AccionesPorSesionGetAll("Monitor de sesiones");
            var vUna = Assert.Single(vAcciones);
            Assert.Equal(vSesion, vUna.Sesion.IdSesion);
            Assert.Equal(new[] { "Psig Factura emitida", "Controlador Consulta" }, vUna.Acciones.Select(a => a.ControladorAccion + " " + a.Accion));
            Assert.Equal(new[] { "Genérica", "Norte" }, vUna.Empresas.Values.Select(e => e.Descripcion).OrderBy(d => d));
            Assert.Equal(vVencida, Escalar("SELECT IdSesion FROM SesionHistorica"));
        }

        [Fact]
        public void ElVisorDelLogDeAcciones()
        {
            DateTime vAhora = DateTime.Now;
            // StringPK holds the key of the row acted on. Users 3 and 33 let
            // GetaccioneslogSobreUnUsuario show that only the entry for user 3 is returned.
            Log("P1", 10, 2, vAhora.AddMinutes(-3), "Alta", "Comienzo Acción en Controlador", "[{\"Nombre\":\"IdUsuario\",\"Valor\":\"3\"}]");
            Log("P2", 11, 2, vAhora.AddMinutes(-2), "Baja", "Fin Acción en Controlador", "[{\"Nombre\":\"IdUsuario\",\"Valor\":\"33\"}]");
            Log("P2", 11, 2, vAhora.AddMinutes(-1), "Error", "Error");
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(ConnectionString))
            using (var vLog = new Componenteaccioneslog(vContexto) { Notificacion = Notificacion })
            {
                Assert.Equal(3, vLog.GetAccionesLog().Count());
                // Entries of one process come newest first.
                Assert.Equal(new[] { "Mensaje Error", "Mensaje Baja" }, vLog.GetAccionesLog("P2").Select(a => a.MensajeIdiomaUsuario));
                Assert.Equal(new[] { "Mensaje Alta" }, vLog.GetaccioneslogSobreUnUsuario(3, 2).Select(a => a.MensajeIdiomaUsuario));
                // Only the "Comienzo" entry concerns user 3; the "Fin" entry is for user 33.
                Assert.Equal(new[] { "Mensaje Alta" }, vLog.GetaccioneslogComienzoAccionFinAccion(3, 2).Select(a => a.MensajeIdiomaUsuario));
                Assert.Equal(new[] { "Mensaje Error", "Mensaje Baja", "Mensaje Alta" }, vLog.Getaccioneslog(vContexto.AccionesLogUsuario.Where(a => a.IdSesion == 11), 3, 2).Select(a => a.MensajeIdiomaUsuario));
                // Empty lists filter nothing. The second list matches TipoMensaje and the third
                // matches Subproceso, and giving both requires an entry to match both, which none
                // does.
                Assert.Equal(new[] { "Mensaje Error", "Mensaje Baja" }, vLog.GetaccioneslogCondicion("P2", new List<string>(), new List<string>()).Select(a => a.MensajeIdiomaUsuario));
                Assert.Equal(new[] { "Mensaje Error" }, vLog.GetaccioneslogCondicion("P2", new List<string> { "Error" }, new List<string>()).Select(a => a.MensajeIdiomaUsuario));
                Assert.Equal(new[] { "Mensaje Baja" }, vLog.GetaccioneslogCondicion("P2", new List<string>(), new List<string> { "Programa Baja" }).Select(a => a.MensajeIdiomaUsuario));
                Assert.Empty(vLog.GetaccioneslogCondicion("P2", new List<string> { "Error" }, new List<string> { "Programa Baja" }));
                // ExisteLog needs both the process and the message to match.
                Assert.True(vLog.ExisteLog("P1", "Mensaje Alta"));
                Assert.False(vLog.ExisteLog("P2", "Mensaje Alta"));
            }
        }
    }
}
