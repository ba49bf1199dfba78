/*
 * Tests for the component that maintains the catalog of global parameters itself. They cover
 * insertion, lookup by id and by name, listing and partial-name search, updates under row
 * versioning, and deletion, which depends on whether company values still refer to the parameter.
 * Insertar goes through the component and returns the new id. Ejecutar and Escalar set up or
 * inspect rows directly in SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using UtilesGenerales.Excepciones;
using Xunit;

namespace SevenAuthComponente.Tests
{
    public class ParametroGlobalTests : BaseDeDatos
    {
        private ComponenteParametroGlobal Componente()
        {
            return new ComponenteParametroGlobal(ConnectionString) { Notificacion = Notificacion };
        }

        /// <summary>
        /// Inserts through a short-lived component and asserts that no validation was reported, so
        /// the caller either gets a usable id or the test fails at once.
        /// </summary>
        private long Insertar(string pNombre, string pClasificacion)
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
            {
                var vParametro = vComponente.Insert(new ParametroGlobal { Nombre = pNombre, Descripcion = "Desc " + pNombre, Clasificacion = pClasificacion }, vValidaciones, "Prueba");
                Assert.Empty(vValidaciones);
                return vParametro.IdParametroGlobal;
            }
        }

        [Fact]
        public void InsertarYLeerElCatalogo()
        {
            long vId = Insertar("LineasPorPagina", "B");
            Insertar("Cultura", "B");
            Insertar("Canal", "A");
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "ParametroGlobal" && m.Metodo == "Insert");
            using (var vComponente = Componente())
            {
                Assert.Equal("LineasPorPagina", vComponente.ParametroGlobalGet(vId).Nombre);
                // The padded, lower-case name still finds the row. The leading 0 sits where the
                // other component takes a company id.
                Assert.Equal(vId, vComponente.ParametroGetPorNombre(0, " lineasporpagina ").IdParametroGlobal);
                Assert.Null(vComponente.ParametroGetPorNombre(0, "NoExiste"));
                // The catalog already holds seeded parameters, so the list is cut to ids at or
                // above the first one inserted here. The names come out in alphabetical order
                // although Canal was inserted last.
                Assert.Equal(new[] { "Canal", "Cultura", "LineasPorPagina" }, vComponente.ParametroGlobalGetAll().Where(p => p.IdParametroGlobal >= vId).Select(p => p.Nombre).ToArray());
                // Upper-case PAGINA matches LineasPorPagina, so the partial-name search ignores
                // case.
                Assert.Equal(new[] { "LineasPorPagina" }, vComponente.ParametroGlobalGetAllConLike("PAGINA").Select(p => p.Nombre).ToArray());
            }
        }

        [Fact]
        public void InsertarUnNombreRepetidoSeRechaza()
        {
            Insertar("Cultura", "B");
            // CULTURA collides with the existing Cultura, so the uniqueness check ignores case,
            // and the repeat surfaces as PsigException code 312.
            using (var vComponente = Componente())
                Assert.Equal(312, Assert.Throws<PsigException>(() => vComponente.Insert(new ParametroGlobal { Nombre = "CULTURA" }, new List<Tuple<string, Exception>>(), "Prueba")).Codigo);
        }

        [Fact]
        public void ModificarExigeLaVersionDeFilaVigente()
        {
            long vId = Insertar("Cultura", "B");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Update(new ParametroGlobal { IdParametroGlobal = vId, Nombre = "Cultura", Descripcion = "Idioma", Clasificacion = "B", VersionFila = 0 }, vValidaciones, "Entidad");
            Assert.Empty(vValidaciones);
            Assert.Equal(1L, Escalar("SELECT VersionFila FROM ParametroGlobal WHERE IdParametroGlobal = " + vId));

            // The first update moved the row to version 1, so reusing VersionFila 0 is refused
            // with one validation entry, and the description keeps the first update's Idioma.
            using (var vComponente = Componente())
                vComponente.Update(new ParametroGlobal { IdParametroGlobal = vId, Nombre = "Cultura", Descripcion = "Otra", Clasificacion = "B", VersionFila = 0 }, vValidaciones, "Entidad");
            Assert.Single(vValidaciones);
            Assert.Equal("Idioma", Escalar("SELECT Descripcion FROM ParametroGlobal WHERE IdParametroGlobal = " + vId));
        }

        [Fact]
        public void EliminarSeRechazaMientrasTengaValores()
        {
            long vId = Insertar("Cultura", "B");
            // One value row that refers to the parameter makes Delete report a validation and keep
            // the parameter. Once that row is removed, the same delete succeeds.
            Ejecutar("INSERT INTO ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, Valor) VALUES (" + vId + ", 1, 'ES');");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Delete(vComponente.ParametroGlobalGet(vId), vValidaciones, "Prueba");
            Assert.Single(vValidaciones);

            Ejecutar("DELETE FROM ParametroGlobalEmpresaUsuario;");
            vValidaciones.Clear();
            using (var vComponente = Componente())
                vComponente.Delete(vComponente.ParametroGlobalGet(vId), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM ParametroGlobal WHERE IdParametroGlobal = " + vId));
        }
    }
}
