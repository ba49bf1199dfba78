/*
 * Checks ComponenteIconos against five seeded icon rows. It covers the full listing, whose order
 * goes by Funcionalidad and then Descripcion, and lookup by id. It also covers the lookup that
 * tries the first company, then the company passed last, then rows with IdEmpresa 0, and returns
 * null when none match.
 */
using System.Linq;
using Xunit;

namespace SevenAuthComponente.Tests
{
    public class IconosTests : BaseDeDatos
    {
        public IconosTests()
        {
            // Rows 1 and 2 belong to companies 5 and 2, rows 3 and 4 use IdEmpresa 0, and row 5
            // gives company 2 a Compras icon.
            Ejecutar("INSERT INTO Iconos (IdIcono, IdEmpresa, Funcionalidad, Descripcion) VALUES " +
                     "(1, 5, 'Ventas', 'propio'), (2, 2, 'Ventas', 'generico'), (3, 0, 'Ventas', 'global'), (4, 0, 'Compras', 'global'), (5, 2, 'Compras', 'agenerico');");
        }

        [Fact]
        public void IconoGetAllOrdenaPorFuncionalidadYDescripcion()
        {
            using (var vComponente = new ComponenteIconos(ConnectionString))
            {
                // Compras sorts first (agenerico 5, global 4), then Ventas (generico 2, global 3,
                // propio 1).
                Assert.Equal(new long[] { 5, 4, 2, 3, 1 }, vComponente.IconoGetAll().Select(i => i.IdIcono).ToArray());
                Assert.Equal("global", vComponente.IconoGet(4).Descripcion);
            }
        }

        [Fact]
        public void IconoGetBuscaEnLaEmpresaLuegoEnLaGenericaLuegoElGlobal()
        {
            using (var vComponente = new ComponenteIconos(ConnectionString))
            {
                Assert.Equal("propio", vComponente.IconoGet(5, "Ventas", ConnectionString, 2).Descripcion);
                Assert.Equal("generico", vComponente.IconoGet(9, "Ventas", ConnectionString, 2).Descripcion);
                // Company 2's Compras row is ignored because 8 is passed, so only the IdEmpresa 0
                // row matches.
                Assert.Equal("global", vComponente.IconoGet(9, "Compras", ConnectionString, 8).Descripcion);
                Assert.Null(vComponente.IconoGet(9, "Stock", ConnectionString, 2));
            }
        }
    }
}
