/*
 * Exercises ComponenteParametroGlobalSesionEmpresa on the database prepared by DatosInstalacion.
 * Sembrar stores values of the 'LogicaPsig' parameters at several user, company and terminal
 * levels. InsertarVariablesAlIniciarSesion resolves one value per parameter into rows for the
 * session, and the tests then read, update and delete those rows. Every phase opens and disposes
 * its own component, so the only state carried between phases is the database and the Notificacion
 * recorder attached by Componente.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using Xunit;

namespace SevenAuthComponente.Tests
{
    public class ParametroGlobalSesionEmpresaTests : DatosInstalacion
    {
        /// <summary>
        /// Each call yields a new component on the shared connection string with the recorder
        /// attached, so its Insert and Update notifications can be counted; the caller disposes it.
        /// </summary>
        private ComponenteParametroGlobalSesionEmpresa Componente()
        {
            return new ComponenteParametroGlobalSesionEmpresa(ConnectionString) { Notificacion = Notificacion };
        }

        /// <summary>
        /// Usuario 7 de Acme (2) en la terminal "Caja" (1); la 1 es la empresa genérica. Cada parámetro "LogicaPsig" Pn tiene
        /// el valor que debe ganar ("Pn") y otro ("x") en un nivel de menos precedencia.
        /// </summary>
        private void Sembrar()
        {
            // Session 1 is the one every test resolves. Moving CulturaInstalacion to another
            // classification lets the first test show that a non-'LogicaPsig' value is not copied,
            // even though its row matches user 7, company 2 and terminal 1 exactly.
            Ejecutar("INSERT INTO Terminal (IdTerminal, IdEmpresa, Nombre) VALUES (1, 1, 'Caja');" +
                "INSERT INTO Sesion (IdSesion, IdUsuario, IdEmpresa, FechaLogueo, UltimaAccion) VALUES (1, 7, 2, '2026-01-01', '2026-01-01');" +
                "INSERT INTO ParametroGlobal (Nombre, Clasificacion) VALUES ('P1', 'LogicaPsig'), ('P2', 'LogicaPsig'), ('P3', 'LogicaPsig'), ('P4', 'LogicaPsig'), ('P5', 'LogicaPsig'), ('P6', 'LogicaPsig'), ('P7', 'LogicaPsig'), ('P8', 'LogicaPsig'), ('P9', 'LogicaPsig');" +
                "UPDATE ParametroGlobal SET Clasificacion = 'Otra' WHERE Nombre = 'CulturaInstalacion';");
            // Each string is "name user company terminal value", with 0 meaning no specific level.
            // Read with the expected results, the pairs rank terminal 1 over terminal 0 (P3), user
            // 7 over user 0 (P6), and company 2 over company 1 (P5, P7). P8 exists only for user
            // 8, so it never reaches user 7.
            foreach (string vFila in new[] { "P1 7 2 1 P1", "P1 0 2 1 x", "P1 7 2 0 x", "P2 7 1 1 P2", "P2 0 2 1 x", "P3 0 2 1 P3", "P3 7 2 0 x", "P4 0 1 1 P4", "P4 7 2 0 x",
                "P5 7 2 0 P5", "P5 7 1 0 x", "P6 7 1 0 P6", "P6 0 2 0 x", "P7 0 2 0 P7", "P7 0 1 0 x", "P8 8 2 1 x", "CulturaInstalacion 7 2 1 x" })
            {
                string[] v = vFila.Split(' ');
                // The fields reach Valor as name, company, user, terminal, value, so "P2 7 1 1 P2"
                // becomes Valor("P2", 1, 7, 1, "P2").
                Valor(v[0], long.Parse(v[2]), long.Parse(v[1]), long.Parse(v[3]), v[4]);
            }
        }

        [Fact]
        public void CopiaLosParametrosDelUsuarioALaSesion()
        {
            Sembrar();
            // P9 is stored only at company 1 with user and terminal 0, the lowest level, and it is
            // still expected in the result.
            Valor("P9", 1, 0, 0, "P9");
            using (var vComponente = Componente())
                vComponente.InsertarVariablesAlIniciarSesion("Prueba", 1, 7, 2, "Caja");
            // Eight inserts: P1 to P7 plus P9. P8 and CulturaInstalacion give none.
            Assert.Equal(8, Notificacion.Recibidas.Count(m => m.Entidad == "ParametroGlobalSesionEmpresa" && m.Metodo == "Insert"));
            using (var vComponente = Componente())
            {
                Assert.Equal(new[] { "P1=P1", "P2=P2", "P3=P3", "P4=P4", "P5=P5", "P6=P6", "P7=P7", "P9=P9" },
                    vComponente.GetParametrosGlobalesDelUsuario(1, 2).Select(t => t.Item1 + "=" + t.Item2).OrderBy(s => s).ToArray());
                // Session 1 only got rows for company 2, so asking with company 1 yields nothing.
                Assert.Empty(vComponente.GetParametrosGlobalesDeSesion(1, 1));
                var vP1 = vComponente.GetParametrosGlobalesDeSesion(1, 2).ToList().First(p => p.Valor == "P1");
                // The row is changed after Detach and then handed to Update. The query below
                // expects its VersionFila raised to 1 while every other row stays at 0.
                vComponente.Detach(vP1);
                vP1.Valor = "nuevo";
                var vValidaciones = new List<Tuple<string, Exception>>();
                vComponente.Update(vP1, vValidaciones, "Entidad");
                Assert.Empty(vValidaciones);
            }
            Assert.Equal("nuevo|1", Escalar("SELECT Valor || '|' || VersionFila FROM ParametroGlobalSesionEmpresa WHERE VersionFila > 0"));

            using (var vComponente = Componente())
                vComponente.EliminarVariablesGlobalesDeSesionEmpresa("Prueba", 1, 2);
            // All eight rows belong to session 1 and company 2, so none remain.
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM ParametroGlobalSesionEmpresa"));
        }

        [Fact]
        public void SinTerminalConocidaUsaLosValoresDeTodasLasTerminales()
        {
            Sembrar();
            Valor("P9", 1, 0, 0, "P9");
            using (var vComponente = Componente())
            {
                // "OtraTerminal" is not in Terminal, so only terminal-0 rows count. P1, P3 and P4
                // fall back to their x values, and P2 disappears because both of its rows are for
                // terminal 1.
                vComponente.InsertarVariablesAlIniciarSesion("Prueba", 1, 7, 2, "OtraTerminal");
                Assert.Equal(new[] { "P1=x", "P3=x", "P4=x", "P5=P5", "P6=P6", "P7=P7", "P9=P9" },
                    vComponente.GetParametrosGlobalesDelUsuario(1, 2).Select(t => t.Item1 + "=" + t.Item2).OrderBy(s => s).ToArray());
            }
        }

        [Fact]
        public void EliminaSoloLosParametrosDeSesionesQueYaNoExisten()
        {
            // Only session 1 exists in Sesion, so the rows of sessions 5 and 6 are the ones
            // EliminarVariablesGlobalesObsoletas is expected to remove.
            Ejecutar("INSERT INTO Sesion (IdSesion, IdUsuario, IdEmpresa, FechaLogueo, UltimaAccion) VALUES (1, 7, 2, '2026-01-01', '2026-01-01');" +
                "INSERT INTO ParametroGlobalSesionEmpresa (IdSesion, IdEmpresa, IdParametroGlobal, Valor) VALUES (1, 2, 1, 'vigente'), (5, 2, 1, 'vieja'), (6, 1, 2, 'vieja');");
            using (var vComponente = Componente())
                vComponente.EliminarVariablesGlobalesObsoletas("Prueba");
            Assert.Equal("vigente", Escalar("SELECT group_concat(Valor) FROM ParametroGlobalSesionEmpresa"));

            var vValidaciones = new List<Tuple<string, Exception>>();
            // VersionFila 4 does not match the stored row, so Update is expected to add one
            // validation and leave Valor as it was.
            using (var vComponente = Componente())
                vComponente.Update(new ParametroGlobalSesionEmpresa { IdSesion = 1, IdEmpresa = 2, IdParametroGlobal = 1, Valor = "otro", VersionFila = 4 }, vValidaciones, "Entidad");
            Assert.Single(vValidaciones);
            Assert.Equal("vigente", Escalar("SELECT Valor FROM ParametroGlobalSesionEmpresa"));
        }
    }
}
