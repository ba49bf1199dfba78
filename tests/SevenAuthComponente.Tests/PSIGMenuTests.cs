/*
 * Tests two components over the PSIGMenuUsuario rows that the constructor seeds.
 * ComponentePSIGMenu reads only company 2's items here, while ComponentePSIGMenuUsuario's full
 * listings also include company 3. Besides the write cycle with VersionFila checks, the tests pin
 * down how ComponentePSIGMenu picks an Orden for a new item. It goes halfway between a parent and
 * its first child, or after the last top-level item of its type, and children are scaled up when
 * no gap is left. Ids lets the tests compare sets of ids without depending on the order the
 * results come back in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using Xunit;

namespace SevenAuthComponente.Tests
{
    public class PSIGMenuTests : ActualizadoresMenusBase
    {
        /// <summary>
        /// Every test in this class starts from these five rows. Siblings are spaced 1000 apart in
        /// Orden, which leaves room for the ordering tests.
        /// </summary>
        public PSIGMenuTests()
        {
            // Norte (2): Ventas con dos hijos (Facturas abre la acción 5) y un favorito; Sur (3): Compras.
            Ejecutar(@"INSERT INTO PSIGMenuUsuario (IdMenu, TipoMenu, IdEmpresa, IdMenuPadre, Orden, Data, Descripcion, PalabrasClaves, IdAccionSistema) VALUES
 (1, 'Menu', 2, NULL, 10000, 'd1', 'Ventas', 'ventas', NULL), (2, 'Menu', 2, 1, 11000, 'd2', 'Facturas', 'facturas', 5),
 (3, 'Menu', 2, 1, 12000, 'd3', 'Remitos', 'remitos', NULL), (4, 'Menu', 3, NULL, 20000, 'd4', 'Compras', 'compras', NULL),
 (5, 'Favorito', 2, NULL, 10000, 'd5', 'Mis facturas', 'facturas', 5);");
        }

        private ComponentePSIGMenu Menus()
        {
            return new ComponentePSIGMenu(ConnectionString) { Notificacion = Notificacion };
        }

        private ComponentePSIGMenuUsuario MenusUsuario()
        {
            return new ComponentePSIGMenuUsuario(ConnectionString) { Notificacion = Notificacion };
        }

        /// <summary>
        /// Sorts the ids so that assertions compare sets regardless of the order the component
        /// returns them in.
        /// </summary>
        private static long[] Ids(IEnumerable<long> pIds)
        {
            return pIds.OrderBy(i => i).ToArray();
        }

        [Fact]
        public void ElMenuDelUsuarioPorElManejador()
        {
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(ConnectionString))
            {
                var vAmbiente = Ambiente(vContexto, 2);
                using (var vComponente = Menus())
                {
                    // Only company 2's Menu rows, 1 to 3, come back. Company 3's row 4 is left
                    // out, and so is Favorito row 5 because the type asked for is Menu.
                    Assert.Equal(new long[] { 1, 2, 3 }, Ids(vComponente.MenusGet(vAmbiente, 1, "Menu", 1).ListaPSIGMenuItem.Select(m => m.IdMenu)));
                    Assert.Equal(new long[] { 1, 2, 3 }, Ids(vComponente.MenusGetAll(vAmbiente, 1, "Menu").ListaPSIGMenuItem.Select(m => m.IdMenu)));
                    // MenusGetAllDB keeps item 2's action id 5 and its parent link to item 1.
                    var vDB = vComponente.MenusGetAllDB(vAmbiente, 1);
                    Assert.Equal(new long[] { 1, 2, 3 }, Ids(vDB.Select(m => m.IdMenu)));
                    Assert.Equal(5L, vDB.Single(m => m.IdMenu == 2).IdAccionSistema);
                    Assert.Equal(1L, vDB.Single(m => m.IdMenu == 2).IdMenuPadre);
                }
                // ComponentePSIGMenuUsuario pide los menús de todas las empresas.
                using (var vComponente = MenusUsuario())
                {
                    // This component's MenusGet still returns only rows 1 to 3, but its
                    // MenusGetAll and MenusGetAllDB add company 3's row 4.
                    Assert.Equal(new long[] { 1, 2, 3 }, Ids(vComponente.MenusGet(vAmbiente, 1, "Menu", 1).ListaPSIGMenuItem.Select(m => m.IdMenu)));
                    Assert.Equal(new long[] { 1, 2, 3, 4 }, Ids(vComponente.MenusGetAll(vAmbiente, 1, "Menu").ListaPSIGMenuItem.Select(m => m.IdMenu)));
                    Assert.Equal(new long[] { 1, 2, 3, 4 }, Ids(vComponente.MenusGetAllDB(vAmbiente, 1).Select(m => m.IdMenu)));
                }
            }
        }

        [Fact]
        public void InsertarModificarYEliminarUnMenu()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            long vId;
            // MenuUltimoId returns 5 after seeding, so the new item takes id 6, as the next
            // assertion confirms.
            using (var vComponente = Menus())
                vId = vComponente.Insert(new PSIGMenuUsuario { IdMenu = vComponente.MenuUltimoId() + 1, TipoMenu = "Menu", IdEmpresa = 2, IdMenuPadre = 1, Orden = 13000, Descripcion = "Pedidos" }, vValidaciones, "Prueba").IdMenu;
            Assert.Empty(vValidaciones);
            Assert.Equal(6L, vId);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "PSIGMenuUsuario" && m.Metodo == "Insert");

            using (var vComponente = Menus())
            {
                Assert.Equal("Pedidos", vComponente.MenuGet(vId, "Menu").Descripcion);
                // MenuGet matches on type as well as id: a Favorito lookup for this Menu item
                // gives null, and a null id also gives null.
                Assert.Null(vComponente.MenuGet(vId, "Favorito"));
                Assert.Null(vComponente.MenuGet(null, "Menu"));
                // The new item joins items 2 and 3 as a child of menu 1.
                Assert.Equal(new long[] { 2, 3, 6 }, Ids(vComponente.MenuGetListaHijos(1, "Menu").Select(m => m.IdMenu)));
                Assert.True(vComponente.ExistePSIGMenu(vId));
                Assert.False(vComponente.ExistePSIGMenu(99));
                // Order 13000 exists for type Menu under parent 1, but not among top-level items,
                // where the parent is null.
                Assert.True(vComponente.ExistePSIGMenuOrden(13000, "Menu", 1));
                Assert.False(vComponente.ExistePSIGMenuOrden(13000, "Menu", null));
            }

            // An update with VersionFila 0 succeeds and stores version 1.
            using (var vComponente = Menus())
                vComponente.Update(new PSIGMenuUsuario { IdMenu = vId, TipoMenu = "Menu", IdEmpresa = 2, IdMenuPadre = 1, Orden = 13000, Descripcion = "Pedidos de venta", VersionFila = 0 }, vValidaciones, "Entidad");
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "PSIGMenuUsuario" && m.Metodo == "Update");
            Assert.Equal("Pedidos de venta|1", Escalar("SELECT Descripcion || '|' || VersionFila FROM PSIGMenuUsuario WHERE IdMenu = 6"));
            // Repeating the update with the same version, which is now stale, is rejected with one
            // validation.
            using (var vComponente = Menus())
                vComponente.Update(new PSIGMenuUsuario { IdMenu = vId, TipoMenu = "Menu", IdEmpresa = 2, Orden = 13000, Descripcion = "Otro", VersionFila = 0 }, vValidaciones, "Entidad");
            Assert.Single(vValidaciones);

            vValidaciones.Clear();
            // The item is reloaded so the delete gets the stored row, including version 1.
            using (var vComponente = Menus())
                vComponente.Delete(vComponente.MenuGet(vId, "Menu"), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "PSIGMenuUsuario" && m.Metodo == "Delete");
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM PSIGMenuUsuario WHERE IdMenu = 6"));
        }

        [Fact]
        public void EliminarUnaListaBorraTodosSusMenus()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            // Deleting the two children of menu 1 raises one Delete notice per item and leaves
            // rows 1, 4 and 5, so the parent itself is not touched.
            using (var vComponente = Menus())
                vComponente.DeleteList(vComponente.MenuGetListaHijos(1, "Menu"), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Equal(2, Notificacion.Recibidas.Count(m => m.Entidad == "PSIGMenuUsuario" && m.Metodo == "Delete"));
            Assert.Equal("1,4,5", Escalar("SELECT group_concat(IdMenu) FROM (SELECT IdMenu FROM PSIGMenuUsuario ORDER BY 1)"));
        }

        [Fact]
        public void OrdenDeLosMenus()
        {
            // Adds two children under item 3 with orders 12001 and 12002. No whole number fits
            // between item 3's 12000 and its first child.
            Ejecutar("INSERT INTO PSIGMenuUsuario (IdMenu, TipoMenu, IdEmpresa, IdMenuPadre, Orden) VALUES (6, 'Menu', 2, 3, 12001), (7, 'Menu', 2, 3, 12002);");
            using (var vComponente = Menus())
            {
                Assert.Equal(7L, vComponente.MenuUltimoId());
                // OrdenPrimerHijo gives 0 for a null parent, 12000 for item 2, which has no
                // children, and something below 11000 for item 1.
                Assert.Equal(0L, vComponente.OrdenPrimerHijo(null, "Menu"));
                Assert.Equal(12000L, vComponente.OrdenPrimerHijo(2, "Menu"));
                Assert.True(vComponente.OrdenPrimerHijo(1, "Menu") < 11000);
                // OrdenItemSiguiente under parent 1 goes from 11000 to 12000. Past the last child,
                // 12000, it returns 13000.
                Assert.Equal(12000L, vComponente.OrdenItemSiguiente(1, "Menu", 11000));
                Assert.Equal(13000L, vComponente.OrdenItemSiguiente(1, "Menu", 12000));

                // With no parent, the new item goes 10000 past the highest top-level order of its
                // type. For Menu that is 20000, giving 30000; the only Favorito is at 10000,
                // giving 20000.
                Assert.Equal(30000L, vComponente.CalculoOrdenMenu(null, "Menu"));
                Assert.Equal(20000L, vComponente.CalculoOrdenMenu(null, "Favorito"));
                // Under parent 1 the order is the midpoint of the parent's 10000 and its first
                // child's 11000, which is 10500.
                Assert.Equal(10500L, vComponente.CalculoOrdenMenu(1, "Menu"));
                // Items 4 and 2 have no children, and for both the result is 30000, the same value
                // as a new top-level Menu.
                Assert.Equal(30000L, vComponente.CalculoOrdenMenu(4, "Menu"));
                Assert.Equal(30000L, vComponente.CalculoOrdenMenu(2, "Menu"));
            }
            // el mismo orden en un menú de otro tipo no lo ocupa.
            Ejecutar("INSERT INTO PSIGMenuUsuario (IdMenu, TipoMenu, IdEmpresa, Orden) VALUES (9, 'Favorito', 2, 10500);");
            // 10500 is still returned because the Favorito row at that order does not count
            // against Menu items.
            using (var vComponente = Menus())
                Assert.Equal(10500L, vComponente.CalculoOrdenMenu(1, "Menu"));
            // Sin lugar entre el menú y su primer hijo, los hijos se multiplican por 1000: se guardan con el alta que sigue.
            using (var vComponente = Menus())
            {
                // Item 3 is at 12000 and its first child at 12001, so the children are scaled to
                // 12001000 and 12002000. The new order is the midpoint, (12000 + 12001000) / 2 =
                // 6006500.
                long vOrden = vComponente.CalculoOrdenMenu(3, "Menu");
                Assert.Equal((12000L + 12001000L) / 2, vOrden);
                vComponente.Insert(new PSIGMenuUsuario { IdMenu = 8, TipoMenu = "Menu", IdEmpresa = 2, IdMenuPadre = 3, Orden = vOrden }, new List<Tuple<string, Exception>>(), "Prueba");
            }
            Assert.Equal("12001000,12002000", Escalar("SELECT group_concat(Orden) FROM (SELECT Orden FROM PSIGMenuUsuario WHERE IdMenu IN (6, 7) ORDER BY 1)"));
            // With the table emptied and SQLite's id counter for it reset, the first top-level
            // Menu starts at 10000.
            Ejecutar("DELETE FROM PSIGMenuUsuario; DELETE FROM sqlite_sequence WHERE name = 'PSIGMenuUsuario';");
            using (var vComponente = Menus())
                Assert.Equal(10000L, vComponente.CalculoOrdenMenu(null, "Menu"));
        }

        [Fact]
        public void MenuDeUsuarioInsertarModificarYEliminar()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            long vId;
            // No IdMenu is passed in; the id is read from the object that Insert returns.
            using (var vComponente = MenusUsuario())
                vId = vComponente.Insert(new PSIGMenuUsuario { TipoMenu = "Favorito", IdEmpresa = 3, Orden = 10000, Descripcion = "Mis compras" }, vValidaciones, "Prueba").IdMenu;
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "PSIGMenuUsuario" && m.Metodo == "Insert");
            Assert.Equal("Mis compras", Escalar("SELECT Descripcion FROM PSIGMenuUsuario WHERE IdMenu = " + vId));

            // This update also moves Orden to 20000 and stores version 1. The retry below leaves
            // Orden unset, keeps the stale version 0, and is rejected with one validation.
            using (var vComponente = MenusUsuario())
                vComponente.Update(new PSIGMenuUsuario { IdMenu = vId, TipoMenu = "Favorito", IdEmpresa = 3, Orden = 20000, Descripcion = "Compras", VersionFila = 0 }, vValidaciones, "Entidad");
            Assert.Empty(vValidaciones);
            Assert.Equal("Compras|20000|1", Escalar("SELECT Descripcion || '|' || Orden || '|' || VersionFila FROM PSIGMenuUsuario WHERE IdMenu = " + vId));
            using (var vComponente = MenusUsuario())
                vComponente.Update(new PSIGMenuUsuario { IdMenu = vId, TipoMenu = "Favorito", IdEmpresa = 3, Descripcion = "Otro", VersionFila = 0 }, vValidaciones, "Entidad");
            Assert.Single(vValidaciones);

            vValidaciones.Clear();
            using (var vComponente = MenusUsuario())
                vComponente.Delete(vComponente.MenuGet(vId), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "PSIGMenuUsuario" && m.Metodo == "Delete");
            // After the delete, MenuGet on the same id returns null.
            using (var vComponente = MenusUsuario())
                Assert.Null(vComponente.MenuGet(vId));
        }
    }
}
