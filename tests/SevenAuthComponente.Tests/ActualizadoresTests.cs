/*
 * Runs the updater components against a SQLite test database. ComponenteActualizador handles the
 * updater catalog and its per-company and per-server queries; ComponenteEmpresaActualizador
 * handles company-updater assignments and the asynchronous process queue. Most tests load a fixed
 * set of rows with CargarActualizadores and create a short-lived component for each call. They
 * then check the validation list that Insert, Update or Delete fills, read the stored rows back
 * with raw SQL, and look for the matching entry among the recorded notifications. Concurrency
 * checks rely on VersionFila: a first update from version 0 leaves the row at 1, and a later write
 * that still claims 0 is rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using UtilesGenerales.Excepciones;
using Xunit;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Members used here without a definition in this class are inherited from
    /// ActualizadoresMenusBase: ConnectionString, Notificacion, Ejecutar, Escalar,
    /// EjecutarEnEmpresa, Ambiente and LockMotorBD. xUnit builds a new instance of the class for
    /// every test.
    /// </summary>
    public class ActualizadoresTests : ActualizadoresMenusBase
    {
        /// <summary>
        /// Each call returns a new component on the test connection string, wired to the recording
        /// notifier, so the notifications it raises land in Notificacion.Recibidas for the
        /// assertions that follow.
        /// </summary>
        private ComponenteActualizador Actualizadores()
        {
            return new ComponenteActualizador(ConnectionString) { Notificacion = Notificacion };
        }

        /// <summary>
        /// Same pattern for the assignment component; its notifications are recorded under entity
        /// EmpresaActualizador.
        /// </summary>
        private ComponenteEmpresaActualizador EmpresaActualizadores()
        {
            return new ComponenteEmpresaActualizador(ConnectionString) { Notificacion = Notificacion };
        }

        /// <summary>
        /// Actualizadores 1 Ventas, 2 ContAuto (del pasaje), 3 Stock (concurrente); servidores 1 (10.0.0.1) y 2 (10.0.0.2);
        /// Norte (2) tiene los tres, Ventas activo en el servidor 1 con un cambio de estado pendiente y Stock detenido;
        /// Sur (3) tiene Ventas sin servidor.
        /// </summary>
        private void CargarActualizadores()
        {
            // Server 2 gets no assignment row, and updater 2 is linked to company 2 without any
            // assignment; several availability expectations below depend on both facts.
            // VersionFila is left to its column default, which the update tests expect to be 0.
            Ejecutar(@"INSERT INTO Actualizador (IdActualizador, NombreClase, Concurrencia) VALUES (1, 'Actu.Ventas, Actu', 0), (2, 'ActuGeneral.ContAuto, ActuGeneral', 0), (3, 'Actu.Stock, Actu', 1);
INSERT INTO ServidoresActualizadores (IdServidoresActualizadores, IP) VALUES (1, '10.0.0.1'), (2, '10.0.0.2');
INSERT INTO ActualizadorXEmpresa (IdEmpresa, IdActualizador) VALUES (2, 1), (2, 2), (2, 3), (3, 1);
INSERT INTO EmpresaActualizador (IdEmpresaActualizador, IdEmpresa, IdActualizador, IdServidoresActualizadores, EstadoLogico, NotificacionCambioEstado, Mensaje) VALUES
 (1, 2, 1, 1, 1, 1, 'Corriendo'), (2, 2, 3, 1, 0, 0, 'Detenido');");
        }

        [Fact]
        public void InsertarYConsultarElCatalogo()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            long vId;
            // Insert returns the stored entity, and its generated IdActualizador is kept for the
            // lookups below.
            using (var vComponente = Actualizadores())
                vId = vComponente.Insert(new Actualizador { NombreClase = "Actu.Ventas, Actu" }, vValidaciones, "Prueba").IdActualizador;
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Actualizador" && m.Metodo == "Insert");

            // The same class name padded with spaces gets one validation and the table still has a
            // single row, so the uniqueness check compares trimmed names.
            using (var vComponente = Actualizadores())
                vComponente.Insert(new Actualizador { NombreClase = " Actu.Ventas, Actu " }, vValidaciones, "Prueba");
            Assert.Single(vValidaciones);
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM Actualizador"));

            // Added with raw SQL so that the catalog holds a second class, from another assembly,
            // for the ActualizadorEstandar check.
            Ejecutar("INSERT INTO Actualizador (NombreClase, Concurrencia) VALUES ('ActuGeneral.ContAuto, ActuGeneral', 0);");
            using (var vComponente = Actualizadores())
            {
                Assert.Equal("Actu.Ventas, Actu", vComponente.ActualizadorGet(vId).NombreClase);
                // This is the string overload of ActualizadorGet; an unknown name gives null
                // rather than an exception.
                Assert.Equal(vId, vComponente.ActualizadorGet("Actu.Ventas, Actu").IdActualizador);
                Assert.Null(vComponente.ActualizadorGet("Actu.Otro, Actu"));
                Assert.True(vComponente.ActualizadorExiste("Actu.Ventas, Actu"));
                Assert.False(vComponente.ActualizadorExiste("Actu.Otro, Actu"));
                // Ordered by id, the first-inserted class yields true and the ContAuto row false.
                // ToList materializes the rows so that the per-row component call runs in memory
                // rather than inside a query.
                Assert.Equal(new[] { true, false }, vComponente.ActualizadorGetAll().OrderBy(a => a.IdActualizador).ToList().Select(a => vComponente.ActualizadorEstandar(a)).ToArray());
            }
        }

        [Fact]
        public void ModificarExigeLaVersionDeFilaVigente()
        {
            CargarActualizadores();
            var vValidaciones = new List<Tuple<string, Exception>>();
            // VersionFila 0 matches the loaded row, so the update succeeds. The row then reads the
            // new name, Concurrencia 1 and VersionFila 1, the version raised by one.
            using (var vComponente = Actualizadores())
                vComponente.Update(new Actualizador { IdActualizador = 1, NombreClase = "Actu.Ventas2, Actu", Concurrencia = true, VersionFila = 0 }, vValidaciones, "ModificarActualizador");
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Actualizador" && m.Metodo == "Update");
            Assert.Equal("Actu.Ventas2, Actu|1|1", Escalar("SELECT NombreClase || '|' || Concurrencia || '|' || VersionFila FROM Actualizador WHERE IdActualizador = 1"));

            // This write still claims version 0 while the row is at 1, so it is rejected with one
            // validation and the name from the first update stays.
            using (var vComponente = Actualizadores())
                vComponente.Update(new Actualizador { IdActualizador = 1, NombreClase = "Actu.Ventas3, Actu", VersionFila = 0 }, vValidaciones, "ModificarActualizador");
            Assert.Single(vValidaciones);
            Assert.Equal("Actu.Ventas2, Actu", Escalar("SELECT NombreClase FROM Actualizador WHERE IdActualizador = 1"));
        }

        [Fact]
        public void EliminarSeRechazaMientrasUnaEmpresaLoCorre()
        {
            CargarActualizadores();
            var vValidaciones = new List<Tuple<string, Exception>>();
            // Updater 1 has an assignment with EstadoLogico 1 in company 2, so its delete is
            // refused with one validation. The entity is read through the same component that
            // deletes it.
            using (var vComponente = Actualizadores())
                vComponente.Delete(vComponente.ActualizadorGet(1), vValidaciones, "Prueba");
            Assert.Single(vValidaciones);

            // Updater 4 has no links or assignments, so its delete passes and raises a Delete
            // notification.
            Ejecutar("INSERT INTO Actualizador (IdActualizador, NombreClase, Concurrencia) VALUES (4, 'Actu.Caja, Actu', 0);");
            vValidaciones.Clear();
            using (var vComponente = Actualizadores())
                vComponente.Delete(vComponente.ActualizadorGet(4), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Actualizador" && m.Metodo == "Delete");

            // Stock sólo está detenido en Norte: se va con su asignación y su vínculo
            using (var vComponente = Actualizadores())
                vComponente.Delete(vComponente.ActualizadorGet(3), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            // Ordering inside the subquery fixes the group_concat order, so the two remaining ids
            // read as the text 1,2.
            Assert.Equal("1,2", Escalar("SELECT group_concat(IdActualizador) FROM (SELECT IdActualizador FROM Actualizador ORDER BY 1)"));
            Assert.Equal("1", Escalar("SELECT group_concat(IdEmpresaActualizador) FROM EmpresaActualizador"));
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM ActualizadorXEmpresa WHERE IdActualizador = 3"));
        }

        [Fact]
        public void DisponiblesYAsignacionesPorEmpresaYServidor()
        {
            CargarActualizadores();
            using (var vComponente = Actualizadores())
            {
                Func<IEnumerable<Actualizador>, long[]> vIds = l => l.Select(a => a.IdActualizador).OrderBy(i => i).ToArray();
                Func<IEnumerable<Empresa>, long[]> vEmpresas = l => l.Select(e => e.IdEmpresa).OrderBy(i => i).ToArray();
                // With true, company 2 expects 2 and 3: updater 1, assigned with EstadoLogico 1,
                // drops out, while stopped 3 and unassigned 2 stay. Company 3 keeps its only
                // linked updater. With false, company 3 gets all three, including updaters it has
                // no link to.
                Assert.Equal(new long[] { 2, 3 }, vIds(vComponente.ActualizadoresDisponibles(2, true)));
                Assert.Equal(new long[] { 1 }, vIds(vComponente.ActualizadoresDisponibles(3, true)));
                Assert.Equal(new long[] { 1, 2, 3 }, vIds(vComponente.ActualizadoresDisponibles(3, false)));
                // Looking up by the first server's IP yields every updater, including 2, which has
                // no assignment on that server.
                Assert.Equal(new long[] { 1, 2, 3 }, vIds(vComponente.ActualizadoresDisponibles("10.0.0.1")));

                // Company 2 already has updater 1 assigned, so only company 3 is expected with
                // either flag. Updater 2 has no assignments, so false yields both companies.
                Assert.Equal(new long[] { 3 }, vEmpresas(vComponente.EmpresasDisponibles(1, true)));
                Assert.Equal(new long[] { 3 }, vEmpresas(vComponente.EmpresasDisponibles(1, false)));
                Assert.Equal(new long[] { 2, 3 }, vEmpresas(vComponente.EmpresasDisponibles(2, false)));
                // By server IP, true yields the companies that have an assignment on that server
                // and false the others. The first server holds only company 2 rows and the second
                // holds none, so false on the second gives 2 and 3.
                Assert.Equal(new long[] { 2 }, vEmpresas(vComponente.EmpresasDisponibles("10.0.0.1", true)));
                Assert.Equal(new long[] { 3 }, vEmpresas(vComponente.EmpresasDisponibles("10.0.0.1", false)));
                Assert.Equal(new long[] { 2, 3 }, vEmpresas(vComponente.EmpresasDisponibles("10.0.0.2", false)));
                // An IP with no server row throws PsigException with Codigo 200 instead of
                // returning an empty list.
                Assert.Equal(200, Assert.Throws<PsigException>(() => vComponente.EmpresasDisponibles("10.9.9.9", true)).Codigo);

                // True only for updater 1, whose assignment has NotificacionCambioEstado 1.
                // Updater 2 has no assignment and id 99 does not exist; both give false without
                // throwing.
                Assert.True(vComponente.ActualizadorGetBajar(1));
                Assert.False(vComponente.ActualizadorGetBajar(2));
                Assert.False(vComponente.ActualizadorGetBajar(99));
                // Arguments are company, then updater: company 2 runs updater 1 and has updater 3
                // stopped.
                Assert.True(vComponente.GetEstadoLogico(2, 1));
                Assert.False(vComponente.GetEstadoLogico(2, 3));

                // Arguments are updater, then company. The (1, 3) link exists; updater 2 is not
                // linked to company 3, so that lookup gives null.
                Assert.Equal(3L, vComponente.ActualizadorGetEmpresa(1, 3).IdEmpresa);
                Assert.Null(vComponente.ActualizadorGetEmpresa(2, 3));
                Assert.Equal(new long[] { 2, 3 }, vComponente.ActualizadorGetEmpresas(1).Select(x => x.IdEmpresa).OrderBy(i => i).ToArray());
                // By IP the results are assignment rows, here the two on the first server, for
                // updaters 1 and 3.
                Assert.Equal(new long[] { 1, 3 }, vComponente.ActualizadorGetEmpresas("10.0.0.1").Select(x => x.IdActualizador).OrderBy(i => i).ToArray());
                Assert.Equal(new long[] { 1, 2, 3 }, vComponente.ActualizadorGetEmpresasIdEmpresa(2).Select(x => x.IdActualizador).OrderBy(i => i).ToArray());
                // ToList runs the query before SelectMany walks each returned item's
                // EmpresaActualizador collection, which gathers the two assignment rows of company
                // 2.
                var vNorte = vComponente.ActualizadorGetEmpresasIdEmpresa(2).ToList().SelectMany(x => x.EmpresaActualizador).ToList();
                // Both gathered rows sit on the first server, so filtering by the second server's
                // IP leaves nothing.
                Assert.Equal(2, vComponente.ActualizadorGetEmpresas(vNorte, "10.0.0.1").Count());
                Assert.Empty(vComponente.ActualizadorGetEmpresas(vNorte, "10.0.0.2"));
            }
        }

        [Fact]
        public void EmpresaActualizadorInsertarModificarYConsultar()
        {
            CargarActualizadores();
            var vValidaciones = new List<Tuple<string, Exception>>();
            long vId;
            using (var vComponente = EmpresaActualizadores())
                vId = vComponente.Insert(new EmpresaActualizador { IdEmpresa = 3, IdActualizador = 1, IdServidoresActualizadores = 2, Mensaje = "Nuevo" }, vValidaciones, "Prueba").IdEmpresaActualizador;
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "EmpresaActualizador" && m.Metodo == "Insert");

            using (var vLectura = EmpresaActualizadores())
            {
                // The same row is found by server IP and by server id; the long literal 2L selects
                // the numeric overload. The first server's IP finds nothing because the row sits
                // on server 2.
                Assert.Equal(vId, vLectura.EmpresaActualizadorGet(3, 1, "10.0.0.2").IdEmpresaActualizador);
                Assert.Equal(vId, vLectura.EmpresaActualizadorGet(3, 1, 2L).IdEmpresaActualizador);
                Assert.Null(vLectura.EmpresaActualizadorGet(3, 1, "10.0.0.1"));
                // Two loaded assignments plus the new one.
                Assert.Equal(3, vLectura.EmpresaActualizadorGetAll().Count());

                // El servicio pide arrancarlo: queda pedido (NotificacionCambioEstado), el estado y el mensaje siguen los guardados.
                var vPedido = vLectura.EmpresaActualizadorGet(vId);
                vPedido.EstadoLogico = true;
                vPedido.Mensaje = "Otro";
                // The entity read through vLectura is handed to a separate component, which
                // performs the update.
                using (var vComponente = EmpresaActualizadores())
                    vComponente.Update(vPedido, vValidaciones, "Entidad");
                Assert.Empty(vValidaciones);
                Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "EmpresaActualizador" && m.Metodo == "Update");
                Assert.Equal("0|1|Nuevo|1", Escalar("SELECT EstadoLogico || '|' || NotificacionCambioEstado || '|' || Mensaje || '|' || VersionFila FROM EmpresaActualizador WHERE IdEmpresaActualizador = " + vId));

                // The stored row is now at version 1, so forcing the object back to 0 makes the
                // same update stale and yields one validation.
                vPedido.VersionFila = 0;
                using (var vComponente = EmpresaActualizadores())
                    vComponente.Update(vPedido, vValidaciones, "Entidad");
                Assert.Single(vValidaciones);
            }
        }

        [Fact]
        public void EmpresaActualizadorEliminarSeRechazaMientrasEsteActivo()
        {
            CargarActualizadores();
            var vValidaciones = new List<Tuple<string, Exception>>();
            // Assignment 1 is active and its delete is refused.
            using (var vComponente = EmpresaActualizadores())
                vComponente.Delete(vComponente.EmpresaActualizadorGet(1), vValidaciones, "Prueba");
            Assert.Single(vValidaciones);

            vValidaciones.Clear();
            // Assignment 2 is stopped and is removed, leaving one row.
            using (var vComponente = EmpresaActualizadores())
                vComponente.Delete(vComponente.EmpresaActualizadorGet(2), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "EmpresaActualizador" && m.Metodo == "Delete");
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM EmpresaActualizador"));
        }

        [Fact]
        public void EmpresaActualizadorEliminarDentroDeLaTransaccionDelLlamador()
        {
            CargarActualizadores();
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(ConnectionString))
            {
                // Como la baja de una empresa: borra sus actualizadores en su transacción y la deshace ante un rechazo.
                vContexto.Database.Connection.Open();
                var vTransaccion = vContexto.Database.Connection.BeginTransaction();
                vContexto.Database.UseTransaction(vTransaccion);
                // This overload receives the caller's context together with the connection string
                // and LockMotorBD.
                var vComponente = new ComponenteEmpresaActualizador(vContexto, ConnectionString, LockMotorBD) { Notificacion = Notificacion };
                vComponente.Delete(vContexto.EmpresaActualizador.Find(2L), vValidaciones, "Prueba");
                Assert.Empty(vValidaciones);
                // The count runs on the same context and transaction, so it already sees the
                // uncommitted delete.
                Assert.Equal(0L, Convert.ToInt64(vContexto.Database.SqlQuery<long>("SELECT COUNT(*) FROM EmpresaActualizador WHERE IdEmpresaActualizador = 2").Single()));
                // The active assignment is refused even inside the transaction, with one
                // validation.
                vComponente.Delete(vContexto.EmpresaActualizador.Find(1L), vValidaciones, "Prueba");
                Assert.Single(vValidaciones);
                vTransaccion.Rollback();
            }
            // After the rollback both rows are back, which shows that the component left
            // committing to the caller.
            Assert.Equal(2L, Escalar("SELECT COUNT(*) FROM EmpresaActualizador"));
        }

        [Fact]
        public void ColaDeProcesosAsincronicosPorElManejador()
        {
            // Two queued processes, rows 7 and 9, go into the company-side queue table named
            // below.
            EjecutarEnEmpresa("INSERT INTO colaprocesoasincronico (fila, proceso) VALUES (7, 'Facturar'), (9, 'Cerrar caja');");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(ConnectionString))
            using (var vComponente = EmpresaActualizadores())
            {
                var vAmbiente = Ambiente(vContexto, 2);
                // The boolean selects which updater's queue is described: true reports Estandar
                // with both rows in row order, false reports ContAuto.
                var vCola = vComponente.GetProcesoAsincronicoGetCola(vAmbiente, true, "colaprocesoasincronico");
                Assert.Equal("Estandar", vCola.Actualizador);
                Assert.Equal(new[] { "7 Facturar", "9 Cerrar caja" }, vCola.ListaCola.Select(c => c.Fila + " " + c.Proceso).ToArray());
                Assert.Equal("ContAuto", vComponente.GetProcesoAsincronicoGetCola(vAmbiente, false, "colaprocesoasincronico").Actualizador);

                // Cancelling row 7 under the ContAuto class name succeeds and leaves only row 9.
                vComponente.CancelarProcesoAsincronico(vAmbiente, "ActuGeneral.ContAuto, ActuGeneral", "colaprocesoasincronico", 7, vValidaciones);
                Assert.Empty(vValidaciones);
                Assert.Equal(new[] { 9 }, vComponente.GetProcesoAsincronicoGetCola(vAmbiente, true, "colaprocesoasincronico").ListaCola.Select(c => c.Fila).ToArray());

                // Repeating the cancel for row 7, now absent, under the other class name yields
                // one validation instead of an exception.
                vComponente.CancelarProcesoAsincronico(vAmbiente, "Actu.Ventas, Actu", "colaprocesoasincronico", 7, vValidaciones);
                Assert.Single(vValidaciones);
                // A queue table that does not exist surfaces as PsigException with the SQL_ERROR
                // code.
                Assert.Equal((int)PsigInterfaces.CodigosError.SQL_ERROR, Assert.Throws<PsigException>(() => vComponente.GetProcesoAsincronicoGetCola(vAmbiente, true, "otracola")).Codigo);
            }
        }
    }
}
