/*
 * Tests the terminal component on top of the DatosInstalacion fixture: the full create, read,
 * update and delete cycle, the optimistic check on VersionFila, and the refusal to delete a
 * terminal that a parameter value still refers to. The helpers Insertar, Modificar and Eliminar
 * each open their own component, so every step is committed before the next one reads. They return
 * the new id or the validation list so each test can assert on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using Xunit;

namespace SevenAuthComponente.Tests
{
    public class TerminalTests : DatosInstalacion
    {
        private ComponenteTerminal Componente()
        {
            return new ComponenteTerminal(ConnectionString) { Notificacion = Notificacion };
        }

        /// <summary>
        /// Creates a terminal in company 1, fails the test on any validation and returns the new
        /// IdTerminal.
        /// </summary>
        private long Insertar(string pNombre, string pDescripcion)
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
            {
                long vId = vComponente.Insert(new Terminal { IdEmpresa = 1, Nombre = pNombre, Descripcion = pDescripcion }, vValidaciones, "Prueba").IdTerminal;
                Assert.Empty(vValidaciones);
                return vId;
            }
        }

        /// <summary>
        /// Reads the terminal in one component and updates it from another, so the update works on
        /// a detached object. pVersionFila replaces the version that was read, which lets a test
        /// send a stale one.
        /// </summary>
        private List<Tuple<string, Exception>> Modificar(long pIdTerminal, string pNombre, long pVersionFila)
        {
            Terminal vTerminal;
            using (var vComponente = Componente())
            {
                vTerminal = vComponente.TerminalGet(pIdTerminal);
                // The loaded terminal can be navigated to its company's installation.
                Assert.NotNull(vTerminal.Empresa.Instalacion);
            }
            vTerminal.Nombre = pNombre;
            vTerminal.VersionFila = pVersionFila;
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Update(vTerminal, vValidaciones, "Entidad");
            return vValidaciones;
        }

        /// <summary>
        /// Reads and deletes inside the same component, and returns whatever validations the delete
        /// produced.
        /// </summary>
        private List<Tuple<string, Exception>> Eliminar(long pIdTerminal)
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Delete(vComponente.TerminalGet(pIdTerminal), vValidaciones, "Prueba");
            return vValidaciones;
        }

        [Fact]
        public void AltaConsultaModificacionYBaja()
        {
            long vCaja = Insertar("Caja", "Caja central");
            Insertar("Admin", "Oficina");
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Terminal" && m.Metodo == "Insert");
            using (var vComponente = Componente())
            {
                Assert.Equal("Caja central", vComponente.TerminalGet(vCaja).Descripcion);
                // Id 0 resolves to a terminal named Generico.
                Assert.Equal("Generico", vComponente.TerminalGet(0).Nombre);
                // The listing is per company and sorted by name; company 2 has no terminals.
                Assert.Equal(new[] { "Admin", "Caja" }, vComponente.TerminalGetAll(1).Select(t => t.Nombre).ToArray());
                Assert.Empty(vComponente.TerminalGetAll(2));
                // The like search ignores case and also matches the description: "CENTRAL" finds
                // "Caja central".
                Assert.Equal(new[] { "Caja" }, vComponente.TerminalGetAllConLike(1, "CENTRAL").Select(t => t.Nombre).ToArray());
                // "gen" finds nothing, so the Generico terminal is not among company 1's rows.
                Assert.Empty(vComponente.TerminalGetAllConLike(1, "gen"));
            }

            // Version 0 matches the new row, and the update raises it to 1.
            Assert.Empty(Modificar(vCaja, "Caja 1", 0));
            Assert.Equal("Caja 1|1", Escalar("SELECT Nombre || '|' || VersionFila FROM Terminal WHERE IdTerminal = " + vCaja));
            // Each step emits its own notification: Insert above, Update here and Delete below.
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Terminal" && m.Metodo == "Update");

            Assert.Empty(Eliminar(vCaja));
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM Terminal WHERE IdTerminal = " + vCaja));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Terminal" && m.Metodo == "Delete");
        }

        [Fact]
        public void ModificarConVersionVencidaSeRechaza()
        {
            long vCaja = Insertar("Caja", "Caja central");
            Assert.Empty(Modificar(vCaja, "Caja 1", 0));
            // Sending version 0 again after it became 1 is rejected with one validation, and the
            // row keeps the first change.
            Assert.Single(Modificar(vCaja, "Caja 2", 0));
            Assert.Equal("Caja 1|1", Escalar("SELECT Nombre || '|' || VersionFila FROM Terminal WHERE IdTerminal = " + vCaja));
        }

        [Fact]
        public void EliminarSeRechazaMientrasUnValorNombreLaTerminal()
        {
            long vCaja = Insertar("Caja", "Caja central");
            // Valor stores a CulturaInstalacion parameter value tied to this terminal id.
            Valor("CulturaInstalacion", 2, 7, vCaja, "EN");
            // While that value exists, the delete returns one validation and the row stays.
            Assert.Single(Eliminar(vCaja));
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM Terminal WHERE IdTerminal = " + vCaja));

            // Removing all parameter values lifts the block, so the second delete succeeds.
            Ejecutar("DELETE FROM ParametroGlobalEmpresaUsuario;");
            Assert.Empty(Eliminar(vCaja));
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM Terminal WHERE IdTerminal = " + vCaja));
        }
    }
}
