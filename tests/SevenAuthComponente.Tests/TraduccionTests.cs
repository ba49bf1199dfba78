/*
 * Tests the translation component: bulk loading, literal lookup, comparison and listing, update
 * and delete through the generic component methods, and a bulk cleanup that fails on the SQLite
 * test database. Cargar seeds three rows, two cultures for SALUDO and one for ADIOS, and the tests
 * that need data call it first. Each step runs in its own component with the shared notification
 * collector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using UtilesGenerales.Excepciones;
using Xunit;

namespace SevenAuthComponente.Tests
{
    public class TraduccionTests : BaseDeDatos
    {
        private ComponenteTraduccion Componente()
        {
            return new ComponenteTraduccion(ConnectionString) { Notificacion = Notificacion };
        }

        private void Cargar()
        {
            // CargarTraducciones takes the whole list in one call and returns true when it is
            // stored.
            using (var vComponente = Componente())
                Assert.True(vComponente.CargarTraducciones(new List<Traduccion> {
                    new Traduccion { Codigo = "SALUDO", Cultura = "ES", Descripcion = "Hola", TipoTraduccion = "L" },
                    new Traduccion { Codigo = "SALUDO", Cultura = "EN", Descripcion = "Hello", TipoTraduccion = "L" },
                    new Traduccion { Codigo = "ADIOS", Cultura = "ES", Descripcion = "Chau", TipoTraduccion = "L" } }));
        }

        [Fact]
        public void CargarYLeerTraducciones()
        {
            Cargar();
            using (var vComponente = Componente())
            {
                // GetLiteral translates only text that starts with "#": the code after the mark is
                // looked up in the given culture. With no row for the culture, as with PT, the
                // input comes back unchanged, and text without "#" is returned as is.
                Assert.Equal("Hello", vComponente.GetLiteral("#SALUDO", "EN"));
                Assert.Equal("#SALUDO", vComponente.GetLiteral("#SALUDO", "PT"));
                Assert.Equal("SALUDO", vComponente.GetLiteral("SALUDO", "ES"));
                Assert.Equal("Chau", vComponente.GetTraduccion("ES", "ADIOS").Descripcion);
                // Existence checks ignore the case of both code and culture.
                Assert.True(vComponente.ExisteTraduccion("adios", "es"));
                // EsIgual compares against the stored row with the same code and culture; a
                // different description makes it false.
                Assert.True(vComponente.EsIgual(new Traduccion { Codigo = "SALUDO", Cultura = "ES", Descripcion = "Hola", TipoTraduccion = "L" }));
                Assert.False(vComponente.EsIgual(new Traduccion { Codigo = "SALUDO", Cultura = "ES", Descripcion = "Buenas", TipoTraduccion = "L" }));
                // All rows are sorted by code.
                Assert.Equal(new[] { "ADIOS", "SALUDO", "SALUDO" }, vComponente.TraduccionesGetAll().Select(t => t.Codigo).ToArray());
                // The filter matches part of the code regardless of case, so "salu" finds both
                // SALUDO rows.
                Assert.Equal(2, vComponente.TraduccionesGetAll("salu").Count());
                Assert.Equal(2, vComponente.GetTraduccionesPorCodigo("SALUDO").Count());
            }
        }

        [Fact]
        public void ModificarYEliminarPorElComponenteBase()
        {
            Cargar();
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
            {
                // The id is read from the database because the update finds the row by it.
                var vCambio = new Traduccion { IdTraduccion = (long)Escalar("SELECT IdTraduccion FROM Traduccion WHERE Codigo = 'ADIOS'"), Codigo = "ADIOS", Cultura = "ES", Descripcion = "Adiós", TipoTraduccion = "L" };
                vComponente.Update(vCambio, vValidaciones, "Entidad");
            }
            Assert.Empty(vValidaciones);
            Assert.Equal("Adiós", Escalar("SELECT Descripcion FROM Traduccion WHERE Codigo = 'ADIOS'"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Traduccion" && m.Metodo == "Update");

            using (var vComponente = Componente())
            {
                vComponente.Delete(vComponente.GetTraduccion("ES", "ADIOS"), vValidaciones, "Prueba");
                // DeleteList removes both cultures of SALUDO in one call, which leaves the table
                // empty.
                vComponente.DeleteList(vComponente.GetTraduccionesPorCodigo("SALUDO").ToList(), vValidaciones, "Prueba");
            }
            Assert.Empty(vValidaciones);
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM Traduccion"));
        }

        [Fact]
        public void ModificarUnaTraduccionInexistenteQuedaEnLasValidaciones()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            // A translation id with no row ends up as one validation entry, not an exception.
            using (var vComponente = Componente())
                vComponente.Update(new Traduccion { IdTraduccion = 99, Codigo = "X", Cultura = "ES" }, vValidaciones, "Entidad");
            Assert.Single(vValidaciones);
        }

        [Fact]
        public void CleanTraduccionesUsaTruncateQueSQLiteNoTiene()
        {
            Cargar();
            // The cleanup uses TRUNCATE, which SQLite does not have, so it fails with
            // PsigException code 200.
            using (var vComponente = Componente())
                Assert.Equal(200, Assert.Throws<PsigException>(() => vComponente.CleanTraducciones()).Codigo);
        }
    }
}
