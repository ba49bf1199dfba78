/*
 * Runs the insert, read, update and delete cycle for ComponenteMenu and ComponentePadnom, which
 * are checked the same way. Lookup by code ignores case but is limited to one company. A
 * successful update moves VersionFila to 1, while an update that carries a stale VersionFila is
 * reported in the validation list. Components that write attach the shared Notificacion recorder
 * so each notice can be asserted; the read-only ones are built without it.
 */
using System;
using System.Collections.Generic;
using SevenDatos;
using Xunit;

namespace SevenAuthComponente.Tests
{
    public class MenuPadnomTests : ActualizadoresMenusBase
    {
        [Fact]
        public void MenuInsertarModificarYEliminar()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            long vId;
            using (var vComponente = new ComponenteMenu(ConnectionString) { Notificacion = Notificacion })
                vId = vComponente.Insert(new Menu { Codigo = "VENTAS", IdEmpresa = 2 }, vValidaciones, "Prueba").IdMenu;
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Menu" && m.Metodo == "Insert");

            using (var vLectura = new ComponenteMenu(ConnectionString))
            {
                Assert.Equal("VENTAS", vLectura.MenuGet(vId).Codigo);
                // Lookup by code is scoped by company: the menu belongs to company 2, so asking
                // for company 3 returns null. Asking with a lowercase code in company 2 still
                // finds it.
                Assert.Null(vLectura.MenuGet("VENTAS", 3));
                var vMenu = vLectura.MenuGet("ventas", 2);
                vMenu.Codigo = "VENTAS2";
                using (var vComponente = new ComponenteMenu(ConnectionString) { Notificacion = Notificacion })
                    vComponente.Update(vMenu, vValidaciones, "Entidad");
                Assert.Empty(vValidaciones);
                Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Menu" && m.Metodo == "Update");
                // After a successful update the stored row reads "VENTAS2|1", meaning the new code
                // with VersionFila at 1.
                Assert.Equal("VENTAS2|1", Escalar("SELECT Codigo || '|' || VersionFila FROM Menu WHERE IdMenu = " + vId));

                // Setting the version back to 0, which no longer matches the stored 1, makes the
                // next update fail with one validation, and the code stays VENTAS2.
                vMenu.VersionFila = 0;
                vMenu.Codigo = "OTRO";
                using (var vComponente = new ComponenteMenu(ConnectionString) { Notificacion = Notificacion })
                    vComponente.Update(vMenu, vValidaciones, "Entidad");
                Assert.Single(vValidaciones);
                Assert.Equal("VENTAS2", Escalar("SELECT Codigo FROM Menu WHERE IdMenu = " + vId));
            }

            // The list is cleared so that only the delete's own validations are counted.
            vValidaciones.Clear();
            // The row is reloaded from the database for the delete, so it carries the stored
            // version.
            using (var vComponente = new ComponenteMenu(ConnectionString) { Notificacion = Notificacion })
                vComponente.Delete(vComponente.MenuGet(vId), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Menu" && m.Metodo == "Delete");
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM Menu"));
        }

        [Fact]
        public void PadnomInsertarModificarYEliminar()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            long vId;
            using (var vComponente = new ComponentePadnom(ConnectionString) { Notificacion = Notificacion })
                vId = vComponente.Insert(new Padnom { Codigo = "CLIENTES", IdEmpresa = 3 }, vValidaciones, "Prueba").IdPadnom;
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Padnom" && m.Metodo == "Insert");

            using (var vLectura = new ComponentePadnom(ConnectionString))
            {
                Assert.Equal("CLIENTES", vLectura.PadnomGet(vId).Codigo);
                // Padnom lookup follows the same company scoping and case rules as Menu: company 2
                // gives null, and a lowercase code in company 3 finds the row.
                Assert.Null(vLectura.PadnomGet("CLIENTES", 2));
                var vPadnom = vLectura.PadnomGet("clientes", 3);
                vPadnom.Codigo = "DEUDORES";
                using (var vComponente = new ComponentePadnom(ConnectionString) { Notificacion = Notificacion })
                    vComponente.Update(vPadnom, vValidaciones, "Entidad");
                Assert.Empty(vValidaciones);
                Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Padnom" && m.Metodo == "Update");
                // Padnom versioning matches Menu: the successful update stores DEUDORES with
                // VersionFila 1.
                Assert.Equal("DEUDORES|1", Escalar("SELECT Codigo || '|' || VersionFila FROM Padnom WHERE IdPadnom = " + vId));

                // Stale version again. Unlike the menu test, only the validation count is checked
                // here, not the stored code.
                vPadnom.VersionFila = 0;
                using (var vComponente = new ComponentePadnom(ConnectionString) { Notificacion = Notificacion })
                    vComponente.Update(vPadnom, vValidaciones, "Entidad");
                Assert.Single(vValidaciones);
            }

            vValidaciones.Clear();
            using (var vComponente = new ComponentePadnom(ConnectionString) { Notificacion = Notificacion })
                vComponente.Delete(vComponente.PadnomGet(vId), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Padnom" && m.Metodo == "Delete");
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM Padnom"));
        }
    }
}
