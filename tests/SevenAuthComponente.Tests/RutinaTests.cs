/*
 * Exercises code lookups by Rutina for companies reached directly through the system database or a
 * company SQLite file, through an ODBC source, and through connections that must fail. The
 * constructor builds a company file next to the system database supplied by BaseDeDatos and seeds
 * it with permission rows. It then registers four companies, their Database attribute, menus and
 * entity queries in the system database before opening the shared context. Each test loads entity
 * definitions through ComponenteEntidad, builds a Rutina for one company and compares results
 * flattened to "code=description" strings.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using PSIGDatos;
using SevenAuthComponente.Peltezo;
using SevenDatos;
using UtilesGenerales.Excepciones;
using UtilesPasaje6A7AltaEmpresa;
using Xunit;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Búsquedas de códigos (Rutina) sobre la base del sistema, sobre la base de la empresa (Entity SQL) y por ODBC.
    /// </summary>
    public class RutinaTests : BaseDeDatos, IDisposable
    {
        /// <summary>
        /// Only the bare file name is kept, because it is also stored as the Database connection
        /// attribute of companies 1 and 2.
        /// </summary>
        private readonly string mArchivoEmpresa;
        /// <summary>
        /// Opened only after all seeding in the constructor, and used by every Empresa lookup.
        /// </summary>
        private readonly SevenAuthEntities mContexto;

        public RutinaTests()
        {
            mArchivoEmpresa = Path.GetFileName(Archivo) + "-empresa.db";
            // The company file sits in the system database's directory, named after it; a system
            // file x.db gives x.db-empresa.db.
            using (var vContexto = new PsigEntities("Data Source=" + Path.Combine(Path.GetDirectoryName(Archivo), mArchivoEmpresa)))
            {
                new UtilesAltaEmpresaSQLite(vContexto).ModificacionesBDEmpresa();
                // Seeds four data permissions (C1, C2 and C3 for CLIENTE, A1 for ARTICULO, each
                // with its action) and two system actions; these rows back the VALOR and
                // RUBRO/CODIGO entities.
                vContexto.Database.ExecuteSqlCommand(
                    "INSERT INTO permisodatoexplotado (idusuario, entidadcodigo, accion, indiceaccion, valor, criterioauthpositivo) VALUES " +
                    "(1, 'CLIENTE', 'Ver', 1, 'C1', 1), (1, 'CLIENTE', 'Borrar', 2, 'C2', 1), (1, 'CLIENTE', 'Anular', 3, 'C3', 1), (1, 'ARTICULO', 'Ver', 1, 'A1', 1);" +
                    "INSERT INTO permisoaccionsistemaexplotado (idusuario, idaccionsistema, controladorpsig, accionpsig, criterioauthaccion) VALUES " +
                    "(1, 1, 'CLIENTE', 'Clientes', 1), (1, 2, 'ARTICULO', 'Articulos', 1);");
            }
            // Companies 1 and 3 use direct database access and 2 and 4 the ODBC source; the CASE
            // gives 1 and 2 the real company file and 3 and 4 a missing one. RUBRO/CODIGO holds
            // two level queries split by '/', the second filtered by the @tipo placeholder, and
            // the doubled quotes escape single quotes inside the SQL literal.
            Ejecutar("INSERT INTO Empresa (IdEmpresa, Descripcion, Proveedor, OrigenODBC, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion) VALUES " +
                     "(1, 'Base', 'System.Data.SQLite', NULL, 0, 0, 1, 1, 1), (2, 'Odbc', 'System.Data.SQLite', 'SQLite3', 0, 0, 0, 1, 1), (3, 'Sin base', 'System.Data.SQLite', NULL, 0, 0, 1, 1, 1), (4, 'Sin odbc', 'System.Data.SQLite', 'SQLite3', 0, 0, 0, 1, 1);" +
                     "INSERT INTO EmpresaAtributosConexion (IdEmpresa, IdAtributoConexion, Valor) SELECT e.IdEmpresa, a.IdAtributoConexion, CASE WHEN e.IdEmpresa < 3 THEN '" + mArchivoEmpresa + "' ELSE 'no-existe.db' END FROM Empresa e, AtributosConexion a WHERE a.Nombre = 'Database';" +
                     "INSERT INTO Menu (Codigo, IdEmpresa) VALUES ('VENTAS', 1), ('COMPRAS', 1), ('STOCK', 1), ('CAJA', 1), ('OTRO', 2);" +
                     "INSERT INTO Entidad (Codigo, Consulta, ConsultaRelativity) VALUES " +
                     "('MENU', 'SELECT m.Codigo AS codigo, m.IdEmpresa FROM SevenAuthEntities.Menu AS m', NULL), " +
                     "('VALOR', 'SELECT p.valor AS codigo, p.accion AS descripcion FROM PsigEntities.permisodatoexplotado AS p', 'SELECT valor codigo, accion descripcion FROM permisodatoexplotado'), " +
                     "('RUBRO/CODIGO', 'SELECT p.controladorpsig AS codigo, p.accionpsig AS descripcion FROM PsigEntities.permisoaccionsistemaexplotado AS p/SELECT p.valor AS codigo, p.accion AS descripcion FROM PsigEntities.permisodatoexplotado AS p WHERE p.entidadcodigo = ''@tipo''', " +
                     "'SELECT controladorpsig codigo, accionpsig descripcion FROM permisoaccionsistemaexplotado WHERE idusuario = 1/SELECT valor codigo, accion descripcion FROM permisodatoexplotado WHERE entidadcodigo = ''@tipo''');");
            mContexto = SevenAuthEntities.GetSevenAuthEntities(ConnectionString);
        }

        /// <summary>
        /// Hides the base Dispose; since the class lists IDisposable itself, the interface call
        /// xUnit makes after each test maps here. The context goes before base.Dispose, and the
        /// company file is deleted last.
        /// </summary>
        public new void Dispose()
        {
            mContexto.Dispose();
            base.Dispose();
            File.Delete(Path.Combine(Path.GetDirectoryName(Archivo), mArchivoEmpresa));
        }

        /// <summary>
        /// Single throws unless exactly one company has the id.
        /// </summary>
        private Empresa Empresa(long pIdEmpresa)
        {
            return mContexto.Empresa.Single(e => e.IdEmpresa == pIdEmpresa);
        }

        /// <summary>
        /// A fresh ComponenteEntidad per call, disposed right after the definition is read.
        /// </summary>
        private Entidad Entidad(string pCodigo)
        {
            using (var vComponente = new ComponenteEntidad(ConnectionString))
                return vComponente.EntidadGet(pCodigo);
        }

        /// <summary>
        /// A null Descripcion concatenates as empty, so a MENU row, which has no description
        /// column, yields "CAJA=".
        /// </summary>
        private static string[] Codigos(List<CodigoDescripcion> pLista)
        {
            return pLista.Select(c => c.Codigo + "=" + c.Descripcion).ToArray();
        }

        [Fact]
        public void RutinaSobreLaBaseDelSistema()
        {
            var vMenu = Entidad("MENU");
            var vRutina = new Rutina(Empresa(1), "MENU", ConnectionString);
            // Arguments read as page size, page number, order, excluded codes and filter text;
            // with size 2 the four company-1 menus sorted by code split into CAJA, COMPRAS and
            // STOCK, VENTAS.
            Assert.Equal(new[] { "CAJA=", "COMPRAS=" }, Codigos(vRutina.ObtenerRutina(vMenu, 2, 1, null, null, null, pIdEmpresa: 1)));
            Assert.Equal(new[] { "STOCK=", "VENTAS=" }, Codigos(vRutina.ObtenerRutina(vMenu, 2, 2, null, null, null, pIdEmpresa: 1)));
            // The filter "s" keeps every menu but CAJA, STOCK is excluded, and codigo DESC puts
            // VENTAS before COMPRAS.
            Assert.Equal(new[] { "VENTAS=", "COMPRAS=" }, Codigos(vRutina.ObtenerRutina(vMenu, 5, 1, "codigo DESC", new List<string> { "STOCK" }, "s", pIdEmpresa: 1)));
            // pIdEmpresa limits rows to that company's menus, here only OTRO.
            Assert.Equal(new[] { "OTRO=" }, Codigos(vRutina.ObtenerRutina(vMenu, 5, 1, null, null, null, pIdEmpresa: 2)));
            Assert.Equal("COMPRAS", vRutina.ObtenerRutinaUnDato(vMenu, "COMPRAS").Codigo);
            // An unknown code gives null rather than an exception.
            Assert.Null(vRutina.ObtenerRutinaUnDato(vMenu, "NADA"));
        }

        [Fact]
        public void RutinaSobreLaBaseDeLaEmpresa()
        {
            var vValor = Entidad("VALOR");
            var vRubro = Entidad("RUBRO/CODIGO");
            var vRutina = new Rutina(Empresa(1), "VALOR", ConnectionString);
            Assert.Equal(new[] { "A1=Ver", "C1=Ver" }, Codigos(vRutina.ObtenerRutina(vValor, 2, 1, null, null, null)));
            // Excluding A1 leaves C1 Ver, C2 Borrar and C3 Anular; ordered by descripcion they run
            // Anular, Borrar, Ver, so page 2 of size 2 is C1 alone.
            Assert.Equal(new[] { "C1=Ver" }, Codigos(vRutina.ObtenerRutina(vValor, 2, 2, "descripcion", new List<string> { "A1" }, null)));
            // Lower-case "c" still matches C1 and C3 once C2 is excluded; A1 drops out.
            Assert.Equal(new[] { "C1=Ver", "C3=Anular" }, Codigos(vRutina.ObtenerRutina(vValor, 5, 1, null, new List<string> { "C2" }, "c")));
            Assert.Equal("Borrar", vRutina.ObtenerRutinaUnDato(vValor, "C2").Descripcion);
            Assert.Null(vRutina.ObtenerRutinaUnDato(vValor, "X9"));

            // Level 0 runs the part before the '/' in the RUBRO/CODIGO query.
            Assert.Equal(new[] { "ARTICULO=Articulos", "CLIENTE=Clientes" }, Codigos(vRutina.ObtenerRutina(vRubro, 5, 1, null, null, null, 0)));
            // Level 1 runs the second part with @tipo set to CLIENTE, giving only that entity's
            // values.
            Assert.Equal(new[] { "C1=Ver", "C2=Borrar", "C3=Anular" }, Codigos(vRutina.ObtenerRutina(vRubro, 5, 1, null, null, null, 1, "CLIENTE")));
            // A two-level code joins the level codes with a comma and the level descriptions with
            // " / ".
            var vDato = vRutina.ObtenerRutinaUnDato(vRubro, "CLIENTE,C2");
            Assert.Equal("CLIENTE,C2=Clientes / Borrar", vDato.Codigo + "=" + vDato.Descripcion);
            // With an empty code, the third argument still finds ARTICULO at the first level.
            Assert.Equal("ARTICULO", vRutina.ObtenerRutinaUnDato(vRubro, "", "ARTICULO").Codigo);
        }

        [Fact]
        public void RutinaPorOdbc()
        {
            var vValor = Entidad("VALOR");
            var vRubro = Entidad("RUBRO/CODIGO");
            var vRutina = new Rutina(Empresa(2), "VALOR", ConnectionString);
            Assert.Equal(new[] { "A1=Ver", "C1=Ver" }, Codigos(vRutina.ObtenerRutina(vValor, 2, 1, null, null, null)));
            // Ordering by accion, the raw column named in the ConsultaRelativity text, gives the
            // same page as ordering by descripcion in the direct-access test.
            Assert.Equal(new[] { "C1=Ver" }, Codigos(vRutina.ObtenerRutina(vValor, 2, 2, "accion", new List<string> { "A1" }, null)));
            Assert.Equal(new[] { "C1=Ver", "C3=Anular" }, Codigos(vRutina.ObtenerRutina(vValor, 5, 1, null, new List<string> { "C2" }, "c")));
            Assert.Equal("Borrar", vRutina.ObtenerRutinaUnDato(vValor, "C2").Descripcion);
            Assert.Null(vRutina.ObtenerRutinaUnDato(vValor, "X9"));

            Assert.Equal(new[] { "ARTICULO=Articulos", "CLIENTE=Clientes" }, Codigos(vRutina.ObtenerRutina(vRubro, 5, 1, null, null, null, 0)));
            // Exclusion and filter also apply at level 1: C2 is dropped from CLIENTE's three
            // values.
            Assert.Equal(new[] { "C1=Ver", "C3=Anular" }, Codigos(vRutina.ObtenerRutina(vRubro, 5, 1, null, new List<string> { "C2" }, "c", 1, "CLIENTE")));
            var vDato = vRutina.ObtenerRutinaUnDato(vRubro, "CLIENTE,C2");
            Assert.Equal("CLIENTE,C2=Clientes / Borrar", vDato.Codigo + "=" + vDato.Descripcion);
            Assert.Equal("ARTICULO", vRutina.ObtenerRutinaUnDato(vRubro, "", "ARTICULO").Codigo);
            // No using block covers the Rutina, so the connection is closed explicitly after the
            // last lookup.
            vRutina.CloseConnection();
        }

        [Fact]
        public void CheckearConexionDeAmbasClasesDeEmpresa()
        {
            // The two-argument constructor leaves out the entity code; companies 1 and 2 point at
            // the real file and check as true.
            Assert.True(new Rutina(Empresa(1), ConnectionString)._CheckearConexion(Empresa(1)));
            Assert.True(new Rutina(Empresa(2), ConnectionString)._CheckearConexion(Empresa(2)));
            // Company 3 constructs, but checking its missing file fails with code 200.
            Assert.Equal(200, Assert.Throws<PsigException>(() => new Rutina(Empresa(3), ConnectionString)._CheckearConexion(Empresa(3))).Codigo);
            // Company 4, on ODBC with a missing file, fails already in the constructor, with code
            // 100.
            Assert.Equal(100, Assert.Throws<PsigException>(() => new Rutina(Empresa(4), ConnectionString)).Codigo);
        }
    }
}
