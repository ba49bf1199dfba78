/*
 * Checks the components that keep the catalogues of entities, entity actions, PSIG entities,
 * system actions and screen commands (Defscom) against the database at ConnectionString. Each test
 * writes rows through a component, usually created for a single call and disposed at once, or
 * writes them straight with Ejecutar. It then reads them back through the component's queries or
 * with Escalar, which gives the first column as stored: long for integers, string for text.
 * Rejected writes arrive as messages in mValidaciones, and Notificacion.Recibidas gathers the
 * notices (Entidad, Metodo) that writes raise. Updates are checked against VersionFila and
 * deletions against the rows that still use the record; the exact lists asserted presume the
 * tables start without rows of other tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using SevenUtilidades;
using Xunit;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Catálogos de entidades, acciones de entidad, acciones del sistema y comandos de pantalla (Defscom).
    /// </summary>
    public class AccionesTests : BaseDeDatos
    {
        /// <summary>
        /// Messages the components add when they reject a write; Item1 is the text compared with
        /// the catalogue descriptions. xUnit builds a new instance of the class for each test, so
        /// the list starts empty in each one, and tests that make several rejected calls clear it
        /// between them.
        /// </summary>
        private readonly List<Tuple<string, Exception>> mValidaciones = new List<Tuple<string, Exception>>();

        /// <summary>
        /// Returns the IdEntidad the database assigned. Consulta is derived from the code, "c
        /// CLIENTE" for CLIENTE. A duplicate code makes Insert throw PsigException instead of
        /// adding to mValidaciones, as EntidadInsertarYLeer shows.
        /// </summary>
        private long InsertarEntidad(string pCodigo)
        {
            using (var vComponente = new ComponenteEntidad(ConnectionString) { Notificacion = Notificacion })
                return vComponente.Insert(new Entidad { Codigo = pCodigo, Consulta = "c " + pCodigo }, mValidaciones, "Prueba").IdEntidad;
        }

        /// <summary>
        /// Adds the action pAccion with index pIndice to entity pIdEntidad and returns the new
        /// IdAccionEntidad.
        /// </summary>
        private long InsertarAccionEntidad(long pIdEntidad, string pAccion, int pIndice)
        {
            using (var vComponente = new ComponenteAccionEntidad(ConnectionString) { Notificacion = Notificacion })
                return vComponente.Insert(new AccionEntidad { IdEntidad = pIdEntidad, Accion = pAccion, IndiceAccion = pIndice }, mValidaciones, "Prueba").IdAccionEntidad;
        }

        [Fact]
        public void EntidadInsertarYLeer()
        {
            long vCliente = InsertarEntidad("CLIENTE");
            InsertarEntidad("ARTICULO");
            Assert.Empty(mValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Entidad" && m.Metodo == "Insert");
            // Codes clash without regard to case: "cliente" repeats "CLIENTE". Insert reports the
            // clash by throwing, while Update reports the same clash as a message in
            // mValidaciones.
            Assert.Equal(ConstantesEntidad.GetDescripcion(ConstantesEntidad.CodigoEntidadExistente), Assert.Throws<UtilesGenerales.Excepciones.PsigException>(() => InsertarEntidad("cliente")).Message);
            using (var vComponente = new ComponenteEntidad(ConnectionString))
            {
                Assert.Equal("CLIENTE", vComponente.EntidadGet(vCliente).Codigo);
                // Lookup by code ignores case too, and an unknown code gives null rather than an
                // exception.
                Assert.Equal(vCliente, vComponente.EntidadGet("cliente").IdEntidad);
                Assert.Null(vComponente.EntidadGet("PROVEEDOR"));
                // ARTICULO, inserted second, comes first, so EntidadGetAll sorts by code, not by
                // id.
                Assert.Equal(new[] { "ARTICULO", "CLIENTE" }, vComponente.EntidadGetAll().Select(e => e.Codigo).ToArray());
                Assert.True(vComponente.EntidadExiste(vCliente) && vComponente.EntidadExiste("Cliente"));
                // 99 is an id no row has in this test.
                Assert.False(vComponente.EntidadExiste(99) || vComponente.EntidadExiste("PROVEEDOR"));
            }
        }

        [Fact]
        public void EntidadModificarConservaSuCodigoYRechazaElDeOtra()
        {
            long vCliente = InsertarEntidad("CLIENTE");
            InsertarEntidad("ARTICULO");
            using (var vComponente = new ComponenteEntidad(ConnectionString) { Notificacion = Notificacion })
                vComponente.Update(new Entidad { IdEntidad = vCliente, Codigo = "CLIENTE", Consulta = "nueva" }, mValidaciones, ConstantesComponenteEntidad.Entidad);
            Assert.Empty(mValidaciones);
            Assert.Equal("nueva", Escalar("SELECT Consulta FROM Entidad WHERE IdEntidad = " + vCliente));
            Assert.Equal(1L, Escalar("SELECT VersionFila FROM Entidad WHERE IdEntidad = " + vCliente));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Entidad" && m.Metodo == "Update");

            // Taking ARTICULO's code, in other case, is refused. This call also sends no
            // VersionFila, stale now that the row is at 1, yet the single message is the duplicate
            // code, and the row keeps CLIENTE.
            using (var vComponente = new ComponenteEntidad(ConnectionString) { Notificacion = Notificacion })
                vComponente.Update(new Entidad { IdEntidad = vCliente, Codigo = "articulo", Consulta = "otra" }, mValidaciones, ConstantesComponenteEntidad.Entidad);
            Assert.Equal(ConstantesEntidad.GetDescripcion(ConstantesEntidad.CodigoEntidadExistente), Assert.Single(mValidaciones).Item1);
            Assert.Equal("CLIENTE", Escalar("SELECT Codigo FROM Entidad WHERE IdEntidad = " + vCliente));

            mValidaciones.Clear();
            // With the current VersionFila 1 and a code no other entity has, the change is stored.
            using (var vComponente = new ComponenteEntidad(ConnectionString) { Notificacion = Notificacion })
                vComponente.Update(new Entidad { IdEntidad = vCliente, Codigo = "DEUDOR", Consulta = "otra", VersionFila = 1 }, mValidaciones, ConstantesComponenteEntidad.Entidad);
            Assert.Empty(mValidaciones);
            Assert.Equal("DEUDOR", Escalar("SELECT Codigo FROM Entidad WHERE IdEntidad = " + vCliente));
        }

        [Fact]
        public void EntidadAgregarAccionLaOtorgaALosRolesQueYaTienenLaEntidad()
        {
            long vCliente = InsertarEntidad("CLIENTE");
            long vOtra = InsertarEntidad("ARTICULO");
            long vVer = InsertarAccionEntidad(vCliente, "Ver", 1);
            long vOtraAccion = InsertarAccionEntidad(vOtra, "Ver", 1);
            // Role 7 holds Ver of CLIENTE and role 8 holds Ver of ARTICULO, both written straight
            // to the table.
            Ejecutar("INSERT INTO AccionEntidadRolEmpresa (IdRolEmpresa, IdAccionEntidad, CriterioAuthPositivo) VALUES (7, " + vVer + ", 1), (8, " + vOtraAccion + ", 1);");

            // Only IdEntidad and the new action are given; the AgregarAccionEntidad mode adds that
            // action to the entity.
            var vEntidad = new Entidad { IdEntidad = vCliente };
            vEntidad.AccionEntidad.Add(new AccionEntidad { Accion = "Borrar", IndiceAccion = 2 });
            using (var vComponente = new ComponenteEntidad(ConnectionString) { Notificacion = Notificacion })
                vComponente.Update(vEntidad, mValidaciones, ConstantesComponenteEntidad.AgregarAccionEntidad);
            Assert.Empty(mValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "AccionEntidad" && m.Metodo == "Insert");
            var vBorrar = Escalar("SELECT IdAccionEntidad FROM AccionEntidad WHERE IdEntidad = " + vCliente + " AND Accion = 'Borrar'");
            // "7|" is role 7 with an empty CriterioAuthPositivo (ifnull turns null into ''):
            // Borrar goes only to the role that already has an action of CLIENTE, not to role 8,
            // and the grant carries no criterion, not the 1 of the Ver grant.
            Assert.Equal("7|", Escalar("SELECT group_concat(IdRolEmpresa || '|' || ifnull(CriterioAuthPositivo, '')) FROM AccionEntidadRolEmpresa WHERE IdAccionEntidad = " + vBorrar));
        }

        [Fact]
        public void EntidadEliminarSeRechazaMientrasTengaAcciones()
        {
            long vCliente = InsertarEntidad("CLIENTE");
            long vVer = InsertarAccionEntidad(vCliente, "Ver", 1);
            using (var vComponente = new ComponenteEntidad(ConnectionString) { Notificacion = Notificacion })
                vComponente.Delete(new Entidad { IdEntidad = vCliente }, mValidaciones, "Prueba");
            Assert.Equal(ConstantesEntidad.GetDescripcion(ConstantesEntidad.EntidadTieneRelacion), Assert.Single(mValidaciones).Item1);

            mValidaciones.Clear();
            // Removing the actions straight from the table frees the entity, and the next delete
            // succeeds.
            Ejecutar("DELETE FROM AccionEntidad;");
            using (var vComponente = new ComponenteEntidad(ConnectionString) { Notificacion = Notificacion })
                vComponente.Delete(new Entidad { IdEntidad = vCliente }, mValidaciones, "Prueba");
            Assert.Empty(mValidaciones);
            Assert.Equal(0L, Escalar("SELECT count(*) FROM Entidad"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Entidad" && m.Metodo == "Delete");
        }

        [Fact]
        public void AccionEntidadInsertarYLeer()
        {
            long vCliente = InsertarEntidad("CLIENTE");
            long vArticulo = InsertarEntidad("ARTICULO");
            long vVer = InsertarAccionEntidad(vCliente, "Ver", 1);
            InsertarAccionEntidad(vCliente, "Borrar", 2);
            InsertarAccionEntidad(vArticulo, "Ver", 1);
            Assert.Empty(mValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "AccionEntidad" && m.Metodo == "Insert");
            using (var vComponente = new ComponenteAccionEntidad(ConnectionString))
            {
                Assert.Equal("Ver", vComponente.AccionEntidadGet(vVer).Accion);
                // Action names match without regard to case, within the entity given.
                Assert.Equal(vVer, vComponente.AccionEntidadGet("VER", vCliente).IdAccionEntidad);
                // This overload looks up by IndiceAccion within the entity; ARTICULO has no index
                // 2, so the next call gives null.
                Assert.Equal("Borrar", vComponente.AccionEntidadGet(2, vCliente).Accion);
                Assert.Null(vComponente.AccionEntidadGet(2, vArticulo));
                // Borrar comes before Ver, and CLIENTE's Ver before ARTICULO's, so the list is
                // sorted by Accion first; each item is printed as action followed by its
                // IdEntidad.
                Assert.Equal(new[] { "Borrar" + vCliente, "Ver" + vCliente, "Ver" + vArticulo }, vComponente.AccionEntidadGetAll().ToList().Select(a => a.Accion + a.IdEntidad).ToArray());
                Assert.True(vComponente.AccionEntidadExiste(vVer) && vComponente.AccionEntidadExiste("borrar", vCliente));
                // Existence by name is per entity: Borrar exists for CLIENTE only.
                Assert.False(vComponente.AccionEntidadExiste(99) || vComponente.AccionEntidadExiste("Borrar", vArticulo));
            }
        }

        [Fact]
        public void AccionEntidadModificarExigeLaVersionDeFilaVigente()
        {
            long vCliente = InsertarEntidad("CLIENTE");
            long vVer = InsertarAccionEntidad(vCliente, "Ver", 1);
            // No VersionFila is sent on a row never updated; "Consultar|3|1" below shows Accion
            // and IndiceAccion stored and VersionFila raised to 1.
            using (var vComponente = new ComponenteAccionEntidad(ConnectionString) { Notificacion = Notificacion })
                vComponente.Update(new AccionEntidad { IdAccionEntidad = vVer, IdEntidad = vCliente, Accion = "Consultar", IndiceAccion = 3 }, mValidaciones, ConstantesComponenteAccionEntidad.Entidad);
            Assert.Empty(mValidaciones);
            Assert.Equal("Consultar|3|1", Escalar("SELECT Accion || '|' || IndiceAccion || '|' || VersionFila FROM AccionEntidad"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "AccionEntidad" && m.Metodo == "Update");

            // The same call without VersionFila is now stale and gets one message, and Accion
            // stays Consultar.
            using (var vComponente = new ComponenteAccionEntidad(ConnectionString) { Notificacion = Notificacion })
                vComponente.Update(new AccionEntidad { IdAccionEntidad = vVer, IdEntidad = vCliente, Accion = "Otra", IndiceAccion = 3 }, mValidaciones, ConstantesComponenteAccionEntidad.Entidad);
            Assert.Single(mValidaciones);
            Assert.Equal("Consultar", Escalar("SELECT Accion FROM AccionEntidad"));
        }

        [Fact]
        public void AccionEntidadEliminarSeRechazaMientrasLaUseUnRol()
        {
            long vCliente = InsertarEntidad("CLIENTE");
            long vVer = InsertarAccionEntidad(vCliente, "Ver", 1);
            // Role 7 now uses Ver, which blocks its deletion until the grant is removed below.
            Ejecutar("INSERT INTO AccionEntidadRolEmpresa (IdRolEmpresa, IdAccionEntidad, CriterioAuthPositivo) VALUES (7, " + vVer + ", 1);");
            using (var vComponente = new ComponenteAccionEntidad(ConnectionString) { Notificacion = Notificacion })
                vComponente.Delete(new AccionEntidad { IdAccionEntidad = vVer }, mValidaciones, "Prueba");
            Assert.Equal(ConstantesAccionEntidad.GetDescripcion(7), Assert.Single(mValidaciones).Item1);

            mValidaciones.Clear();
            Ejecutar("DELETE FROM AccionEntidadRolEmpresa;");
            using (var vComponente = new ComponenteAccionEntidad(ConnectionString) { Notificacion = Notificacion })
                vComponente.Delete(new AccionEntidad { IdAccionEntidad = vVer }, mValidaciones, "Prueba");
            Assert.Empty(mValidaciones);
            Assert.Equal(0L, Escalar("SELECT count(*) FROM AccionEntidad"));
        }

        [Fact]
        public void EntidadPsigGetAllOrdenaPorEntidad()
        {
            // Inserted out of order and in mixed case. The expected "articulo", "Cliente",
            // "Pedido" is a sort that ignores case; an ordinal sort would put "articulo" last,
            // since lowercase letters follow uppercase ones.
            Ejecutar("INSERT INTO EntidadPsig (Entidad) VALUES ('Pedido'), ('articulo'), ('Cliente');");
            using (var vComponente = new ComponenteEntidadPSIG(ConnectionString))
                Assert.Equal(new[] { "articulo", "Cliente", "Pedido" }, vComponente.EntidadPsigGetAll().Select(e => e.Entidad).ToArray());
        }

        /// <summary>
        /// Descripcion is AccionPsig plus controller, "Alta Cliente" for Alta on Cliente, and the
        /// Defscom tests read it back as NombreAccionSistema. The flags mark the kinds of action
        /// (general, line, mark, toolbar, menu) and default to false.
        /// </summary>
        private long InsertarAccionSistema(string pConcepto, string pControlador, string pAccion, string pEntidadBase, bool pGeneral = false, bool pLinea = false, bool pMarca = false, bool pToolBar = false, bool pMenu = false)
        {
            using (var vComponente = new ComponenteAccionSistema(ConnectionString) { Notificacion = Notificacion })
                return vComponente.Insert(new AccionSistema
                {
                    Concepto = pConcepto, ControladorPsig = pControlador, AccionPsig = pAccion, Descripcion = pAccion + " " + pControlador, EntidadBase = pEntidadBase,
                    AccionGeneral = pGeneral, AccionLinea = pLinea, AccionMarca = pMarca, AccionToolBar = pToolBar, AccionMenu = pMenu
                }, mValidaciones, "Prueba").IdAccionSistema;
        }

        /// <summary>
        /// Every row gets EntidadBase CLIENTE; the integer Accion* arguments are stored as given
        /// and default to 0.
        /// </summary>
        private long InsertarDefscom(string pCodigo, long pIdAccionSistema, int pGeneral = 0, int pLinea = 0, int pMarca = 0, int pToolBar = 0)
        {
            using (var vComponente = new ComponenteDefsCom(ConnectionString) { Notificacion = Notificacion })
                return vComponente.Insert(new Defscom
                {
                    Codigo = pCodigo, EntidadBase = "CLIENTE", IdAccionSistema = pIdAccionSistema,
                    AccionGeneral = pGeneral, AccionLinea = pLinea, AccionMarca = pMarca, AccionToolBar = pToolBar
                }, mValidaciones, "Prueba").IdDefscom;
        }

        private static long[] Ids(IEnumerable<AccionSistema> pAcciones)
        {
            return pAcciones.Select(a => a.IdAccionSistema).ToArray();
        }

        [Fact]
        public void AccionSistemaInsertarYLeer()
        {
            long vAlta = InsertarAccionSistema("Clientes", "Cliente", "Alta", "CLIENTE", pGeneral: true, pToolBar: true);
            long vImprimir = InsertarAccionSistema("Clientes", "Cliente", "Imprimir", "CLIENTE", pLinea: true, pMarca: true);
            long vAltaArt = InsertarAccionSistema("Articulos", "articulo", "Alta", "ARTICULO", pGeneral: true);
            long vAbrir = InsertarAccionSistema("Menu", "Inicio", "Abrir", null, pMenu: true);
            Assert.Empty(mValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "AccionSistema" && m.Metodo == "Insert");
            using (var vComponente = new ComponenteAccionSistema(ConnectionString))
            {
                Assert.Equal("Imprimir", vComponente.AccionSistemaGet(vImprimir).AccionPsig);
                Assert.Equal(vAlta, vComponente.AccionSistemaGet("Clientes", "Alta").IdAccionSistema);
                Assert.Equal(vImprimir, vComponente.AccionSistemaGetControladorAccionPsig("Cliente", "Imprimir").IdAccionSistema);
                // Both Alta rows, of two controllers, come back; the test sorts them by id since
                // it asserts no order here.
                Assert.Equal(new[] { vAlta, vAltaArt }, Ids(vComponente.AccionSistemaGetAccionPsig("Alta").OrderBy(a => a.IdAccionSistema)));
                // The ARTICULO action comes before the earlier-inserted Alta of Cliente, so these
                // lists follow a text column rather than the id; Imprimir and Abrir are left out
                // because they are not general.
                Assert.Equal(new[] { vAltaArt, vAlta }, Ids(vComponente.AccionSistemaGetAccionGral()));
                Assert.Equal(new[] { vAltaArt, vAlta, vImprimir, vAbrir }, Ids(vComponente.AccionSistemaGetAll()));
                // "ALTA" matches both Alta rows, so this filter ignores case.
                Assert.Equal(new[] { vAltaArt, vAlta }, Ids(vComponente.AccionSistemaGetAll("ALTA")));
                // The type is chosen by its label: "Acción línea" gives the rows with AccionLinea,
                // "Acción toolbar" those with AccionToolBar, and a label that names no type gives
                // null, not an empty list.
                Assert.Equal(new[] { vImprimir }, Ids(vComponente.AccionSistemaGetPorTipoAccion("Acción línea")));
                Assert.Equal(new[] { vAlta }, Ids(vComponente.AccionSistemaGetPorTipoAccion("Acción toolbar")));
                Assert.Null(vComponente.AccionSistemaGetPorTipoAccion("Otra"));
                Assert.Equal(new[] { vAlta }, Ids(vComponente.AccionSistemaGetPorTipoAccionEntidadBase("Acción general", "CLIENTE")));
                // A null type keeps every action of the entity base: Alta and Imprimir of CLIENTE.
                Assert.Equal(new[] { vAlta, vImprimir }, Ids(vComponente.AccionSistemaGetPorTipoAccionEntidadBase(null, "CLIENTE")));
                // The menu type returns Abrir, whose EntidadBase is null, even when CLIENTE is
                // asked for, so the entity base does not restrict menu actions.
                Assert.Equal(new[] { vAbrir }, Ids(vComponente.AccionSistemaGetPorTipoAccionEntidadBase("Acción menú", "CLIENTE")));
                Assert.Equal(new[] { vAbrir }, Ids(vComponente.GetListaAccionSistemaParaMenu()));
                Assert.True(vComponente.AccionSistemaExiste(vAbrir) && vComponente.AccionSistemaExiste("Cliente", "Alta"));
                // Abrir belongs to controller Inicio, so ("Cliente", "Abrir") does not exist.
                Assert.False(vComponente.AccionSistemaExiste(99) || vComponente.AccionSistemaExiste("Cliente", "Abrir"));
            }
        }

        [Fact]
        public void AccionSistemaModificarExigeLaVersionDeFilaVigente()
        {
            long vAlta = InsertarAccionSistema("Clientes", "Cliente", "Alta", "CLIENTE");
            using (var vComponente = new ComponenteAccionSistema(ConnectionString) { Notificacion = Notificacion })
                vComponente.Update(new AccionSistema { IdAccionSistema = vAlta, Concepto = "Clientes", ControladorPsig = "Cliente", AccionPsig = "Nuevo", EntidadBase = "CLIENTE" }, mValidaciones, "Entidad");
            Assert.Empty(mValidaciones);
            Assert.Equal("Nuevo|1", Escalar("SELECT AccionPsig || '|' || VersionFila FROM AccionSistema"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "AccionSistema" && m.Metodo == "Update");

            // Sent without VersionFila, which is now stale, so it gets one message,
            // EntidadActualizada, and AccionPsig stays Nuevo.
            using (var vComponente = new ComponenteAccionSistema(ConnectionString) { Notificacion = Notificacion })
                vComponente.Update(new AccionSistema { IdAccionSistema = vAlta, Concepto = "Clientes", ControladorPsig = "Cliente", AccionPsig = "Otra" }, mValidaciones, "Entidad");
            Assert.Equal(ConstantesAccionSistema.GetDescripcion(ConstantesAccionSistema.ParametrosExceptions.EntidadActualizada), Assert.Single(mValidaciones).Item1);
            Assert.Equal("Nuevo", Escalar("SELECT AccionPsig FROM AccionSistema"));
        }

        [Fact]
        public void AccionSistemaEliminarSeRechazaMientrasSeUse()
        {
            long vAlta = InsertarAccionSistema("Clientes", "Cliente", "Alta", "CLIENTE");
            long vAbrir = InsertarAccionSistema("Menu", "Inicio", "Abrir", null, pMenu: true);
            // Each pair is an insert that makes vAlta used, with {0} standing for its id, and the
            // reason the delete must give; both permission tables lead to the same
            // AccionSistemaPermisos.
            var vUsos = new[]
            {
                Tuple.Create("INSERT INTO RolEmpresaAccionSistema (IdRolEmpresa, IdAccionSistema, CriterioAuthAccionSistema) VALUES (7, {0}, 1)", ConstantesAccionSistema.ParametrosExceptions.AccionSistemaUsadaRolEmpresa),
                Tuple.Create("INSERT INTO Defscom (Codigo, IdAccionSistema, AccionGeneral, AccionLinea, AccionMarca, AccionToolBar, AccionPorDefecto, IconoEnLinea) VALUES ('PANT', {0}, 1, 0, 0, 0, 0, 0)", ConstantesAccionSistema.ParametrosExceptions.AccionSistemaUsadaDefscom),
                Tuple.Create("INSERT INTO PSIGMenuUsuario (TipoMenu, IdEmpresa, Orden, IdAccionSistema) VALUES ('M', 1, 1, {0})", ConstantesAccionSistema.ParametrosExceptions.AccionSistemaUsadaMenu),
                Tuple.Create("INSERT INTO PermisoAccionSistemaExplotado (IdEmpresa, IdUsuario, IdAccionSistema, CriterioAuthAccionSistema) VALUES (1, 1, {0}, 1)", ConstantesAccionSistema.ParametrosExceptions.AccionSistemaPermisos),
                Tuple.Create("INSERT INTO PermisoAccionSistemaLog (IdEmpresa, IdUsuario, IdAccionSistema, CriterioAuthAccionSistema, AccionLog) VALUES (1, 1, {0}, 1, 1)", ConstantesAccionSistema.ParametrosExceptions.AccionSistemaPermisos),
            };
            // One use at a time: add it, try the delete, expect exactly its reason, then empty all
            // five usage tables so the next pass sees only its own use.
            foreach (var vUso in vUsos)
            {
                Ejecutar(string.Format(vUso.Item1, vAlta));
                // Cleared before the call so that Assert.Single counts only this attempt's
                // message.
                mValidaciones.Clear();
                using (var vComponente = new ComponenteAccionSistema(ConnectionString) { Notificacion = Notificacion })
                    vComponente.Delete(new AccionSistema { IdAccionSistema = vAlta }, mValidaciones, "Prueba");
                Assert.Equal(ConstantesAccionSistema.GetDescripcion(vUso.Item2), Assert.Single(mValidaciones).Item1);
                Ejecutar("DELETE FROM RolEmpresaAccionSistema; DELETE FROM Defscom; DELETE FROM PSIGMenuUsuario; DELETE FROM PermisoAccionSistemaExplotado; DELETE FROM PermisoAccionSistemaLog;");
            }

            mValidaciones.Clear();
            using (var vComponente = new ComponenteAccionSistema(ConnectionString) { Notificacion = Notificacion })
                vComponente.Delete(new AccionSistema { IdAccionSistema = vAbrir }, mValidaciones, "Prueba");
            // Abrir is refused with AccionSistemaUsadaMenu although none of the five usage tables
            // holds a row, so the refusal rests on Abrir being a menu action.
            Assert.Equal(ConstantesAccionSistema.GetDescripcion(ConstantesAccionSistema.ParametrosExceptions.AccionSistemaUsadaMenu), Assert.Single(mValidaciones).Item1);

            mValidaciones.Clear();
            using (var vComponente = new ComponenteAccionSistema(ConnectionString) { Notificacion = Notificacion })
                vComponente.Delete(new AccionSistema { IdAccionSistema = vAlta }, mValidaciones, "Prueba");
            Assert.Empty(mValidaciones);
            // Alta is deleted and only Abrir is left.
            Assert.Equal(vAbrir.ToString(), Escalar("SELECT group_concat(IdAccionSistema) FROM AccionSistema"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "AccionSistema" && m.Metodo == "Delete");
        }

        [Fact]
        public void ListasDeComandosEmparejanCadaDefscomConSuAccion()
        {
            long vAlta = InsertarAccionSistema("Clientes", "Cliente", "Alta", "CLIENTE", pGeneral: true, pToolBar: true);
            long vImprimir = InsertarAccionSistema("Clientes", "Cliente", "Imprimir", "CLIENTE", pGeneral: true, pLinea: true, pMarca: true, pToolBar: true);
            long vBorrar = InsertarAccionSistema("Clientes", "Cliente", "Borrar", "CLIENTE", pGeneral: true, pLinea: true, pMarca: true, pToolBar: true);
            // Filas que empatan en la columna de orden, dadas de alta en orden inverso al de sus acciones.
            long vDBorrar = InsertarDefscom("PANT", vBorrar, 1, 1, 1, 1);
            // vDBorrar and vDImprimir tie with 1 in all four columns; vDAlta has AccionGeneral 2
            // and no line or mark value; the OTRA row must stay out of every PANT list.
            long vDImprimir = InsertarDefscom("PANT", vImprimir, 1, 1, 1, 1);
            long vDAlta = InsertarDefscom("PANT", vAlta, 2, 0, 0, 1);
            InsertarDefscom("OTRA", vAlta, 1, 0, 0, 1);
            Assert.Empty(mValidaciones);
            using (var vComponente = new ComponenteAccionSistema(ConnectionString))
            {
                // Each item pairs a Defscom with an AccionSistema. Pairing two separately sorted
                // lists by position would match vDBorrar, the lower Defscom id, with Imprimir, the
                // lower action id; the assertion requires each Defscom to be joined with its own
                // action.
                foreach (var vLista in new[] { vComponente.GetListaDefscomAccionSistemaGeneral("PANT"), vComponente.GetListaDefscomAccionSistemaToolBar("PANT"),
                                               vComponente.GetListaDefscomAccionSistemaLinea("PANT"), vComponente.GetListaDefscomAccionSistemaMarca("PANT") })
                    Assert.All(vLista, t => Assert.Equal(t.Item1.IdAccionSistema, t.Item2.IdAccionSistema));
                // AccionGeneral 2 sorts after the two 1s, so vDAlta ends the general list.
                Assert.Equal(vDAlta, vComponente.GetListaDefscomAccionSistemaGeneral("PANT").Last().Item1.IdDefscom);
                // All three PANT rows have AccionToolBar 1, and the OTRA row is not counted.
                Assert.Equal(3, vComponente.GetListaDefscomAccionSistemaToolBar("PANT").Count);
                // vDAlta has AccionMarca 0 and is left out, so a 0 keeps a command out of that
                // list.
                Assert.Equal(new[] { vDBorrar, vDImprimir }, vComponente.GetListaDefscomAccionSistemaMarca("PANT").Select(t => t.Item1.IdDefscom).OrderBy(i => i).ToArray());
                // Returns the actions rather than the pairs: Imprimir and Borrar, whose Defscom
                // rows have AccionLinea 1.
                Assert.Equal(new[] { vImprimir, vBorrar }, Ids(vComponente.GetListaAccionSistemaLinea("PANT").OrderBy(a => a.IdAccionSistema)));
                Assert.Equal(vDImprimir, vComponente.DefscomGet("PANT", vImprimir).IdDefscom);
                // OTRA has a command only for Alta, so Imprimir gives null.
                Assert.Null(vComponente.DefscomGet("OTRA", vImprimir));
            }
        }

        [Fact]
        public void DefsComInsertarYLeer()
        {
            long vAlta = InsertarAccionSistema("Clientes", "Cliente", "Alta", "CLIENTE", pGeneral: true);
            long vBorrar = InsertarAccionSistema("Clientes", "Cliente", "Borrar", "CLIENTE", pLinea: true);
            long vDAlta = InsertarDefscom("PANT", vAlta, pGeneral: 1);
            long vDBorrar = InsertarDefscom("PANT", vBorrar, pLinea: 1);
            long vDOtra = InsertarDefscom("OTRA", vAlta, pGeneral: 1);
            Assert.Empty(mValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Defscom" && m.Metodo == "Insert");
            using (var vComponente = new ComponenteDefsCom(ConnectionString))
            {
                // OTRA comes first although inserted last, so DefsComGetAll orders by Codigo.
                Assert.Equal(new[] { vDOtra, vDAlta, vDBorrar }, vComponente.DefsComGetAll().ToList().Select(d => d.IdDefscom).ToArray());
                Assert.Equal(new[] { vDAlta, vDBorrar }, vComponente.DefsComGet("PANT").Select(d => d.IdDefscom).OrderBy(i => i).ToArray());
                Assert.Equal("OTRA", vComponente.DefsComGet((long?)vDOtra).Codigo);
                // A null id gives null.
                Assert.Null(vComponente.DefsComGet((long?)null));
                Assert.Equal(vDBorrar, vComponente.DefsComGet(vBorrar, "PANT").IdDefscom);
                Assert.True(vComponente.ExisteDefsCom(vDOtra) && vComponente.ExisteDefsCom("PANT"));
                Assert.False(vComponente.ExisteDefsCom(99) || vComponente.ExisteDefsCom("NADA"));
                // Asked for vDBorrar, the list holds every command with its Codigo PANT, vDAlta
                // included and OTRA not; NombreAccionSistema is the action's Descripcion built by
                // InsertarAccionSistema, such as "Alta Cliente".
                var vLista = vComponente.GetListaDefsCom(1, 1, vDBorrar).ListaDefscomItem;
                Assert.Equal(new[] { vDAlta + " Alta Cliente", vDBorrar + " Borrar Cliente" }, vLista.Select(d => d.IdDefsCom + " " + d.NombreAccionSistema).OrderBy(d => d).ToArray());
                // An id no command has gives null, not an empty list.
                Assert.Null(vComponente.GetListaDefsCom(1, 1, 99));
            }
        }

        [Fact]
        public void DefsComModificarExigeLaVersionDeFilaVigente()
        {
            long vAlta = InsertarAccionSistema("Clientes", "Cliente", "Alta", "CLIENTE", pGeneral: true);
            long vDAlta = InsertarDefscom("PANT", vAlta, pGeneral: 1);
            using (var vComponente = new ComponenteDefsCom(ConnectionString) { Notificacion = Notificacion })
                vComponente.Update(new Defscom { IdDefscom = vDAlta, Codigo = "PANT", EntidadBase = "CLIENTE", IdAccionSistema = vAlta, AccionGeneral = 4, AccionPorDefecto = true }, mValidaciones, ConstantesDefsCom.Entidad);
            Assert.Empty(mValidaciones);
            // AccionGeneral 4, AccionPorDefecto true stored as 1, and VersionFila 1 after one
            // update.
            Assert.Equal("4|1|1", Escalar("SELECT AccionGeneral || '|' || AccionPorDefecto || '|' || VersionFila FROM Defscom"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Defscom" && m.Metodo == "Update");

            // Stale without VersionFila, so one message, and AccionGeneral stays 4.
            using (var vComponente = new ComponenteDefsCom(ConnectionString) { Notificacion = Notificacion })
                vComponente.Update(new Defscom { IdDefscom = vDAlta, Codigo = "PANT", IdAccionSistema = vAlta, AccionGeneral = 5 }, mValidaciones, ConstantesDefsCom.Entidad);
            Assert.Single(mValidaciones);
            Assert.Equal(4L, Escalar("SELECT AccionGeneral FROM Defscom"));
        }

        [Fact]
        public void DefsComEliminarYEliminarLista()
        {
            long vAlta = InsertarAccionSistema("Clientes", "Cliente", "Alta", "CLIENTE", pGeneral: true);
            long vUno = InsertarDefscom("PANT", vAlta, pGeneral: 1);
            long vDos = InsertarDefscom("OTRA", vAlta, pGeneral: 1);
            long vTres = InsertarDefscom("TERCERA", vAlta, pGeneral: 1);
            using (var vComponente = new ComponenteDefsCom(ConnectionString) { Notificacion = Notificacion })
                vComponente.Delete(new Defscom { IdDefscom = vUno }, mValidaciones, "Prueba");
            Assert.Empty(mValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Defscom" && m.Metodo == "Delete");
            // DeleteList removes both listed rows in one call with no message.
            using (var vComponente = new ComponenteDefsCom(ConnectionString) { Notificacion = Notificacion })
                vComponente.DeleteList(new List<Defscom> { new Defscom { IdDefscom = vDos }, new Defscom { IdDefscom = vTres } }, mValidaciones, "Prueba");
            Assert.Empty(mValidaciones);
            Assert.Equal(0L, Escalar("SELECT count(*) FROM Defscom"));
        }

        [Fact]
        public void DefsComDelManejadorDelPsig()
        {
            long vAlta = InsertarAccionSistema("Clientes", "Cliente", "Alta", "CLIENTE", pGeneral: true);
            long vBorrar = InsertarAccionSistema("Clientes", "Cliente", "Borrar", "CLIENTE", pLinea: true);
            long vDAlta = InsertarDefscom("PANT", vAlta, pGeneral: 1);
            long vDBorrar = InsertarDefscom("PANT", vBorrar, pLinea: 2);
            long vDOtra = InsertarDefscom("OTRA", vAlta, pGeneral: 3);
            // The ambiente below needs a company row; it is written straight to the table and is
            // the only one, so Single finds it.
            Ejecutar("INSERT INTO Empresa (Descripcion, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion) VALUES ('Demo', 0, 0, 1, 0, 1);");
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(ConnectionString))
            using (var vComponente = new ComponenteDefsCom(ConnectionString))
            {
                var vAmbiente = new PsigInterfaces.AmbienteDeEjecucion { Empresa = vContexto.Empresa.Single(), ConnectionStringSistema = ConnectionString };
                // For vDAlta the result holds only the PANT commands, in id order, each with its
                // own AccionGeneral (1 for Alta, 0 for Borrar) and its action's description.
                var vLista = vComponente.DefscomGet(vAmbiente, vDAlta, 1).ListaDefscomItem;
                Assert.Equal(new[] { vDAlta + " Alta Cliente 1", vDBorrar + " Borrar Cliente 0" }, vLista.Select(d => d.IdDefsCom + " " + d.NombreAccionSistema + " " + d.AccionGeneral).ToArray());
                // DefsComGetAllDB gives the rows in id order, OTRA last, unlike DefsComGetAll, and
                // returns the columns as stored: "PANT 0 2" is vDBorrar with AccionLinea 2.
                Assert.Equal(new[] { "PANT 1 0", "PANT 0 2", "OTRA 3 0" }, vComponente.DefsComGetAllDB(vAmbiente, 1).Select(d => d.Codigo + " " + d.AccionGeneral + " " + d.AccionLinea).ToArray());
            }
        }

        [Fact]
        public void ModificarYEliminarUnaFilaQueYaNoExisteSeRechaza()
        {
            // 122 is the code that the SQLite engine handler names CodigoRegistroInexistente.
            string vNoExiste = UtilesGenerales.Constantes.GetDescripcion(122);
            // Runs one operation on the given component, disposes the component, and expects
            // exactly one message, the missing-row one.
            void Rechaza<T>(EntidadesBase<T> pComponente, Action<EntidadesBase<T>> pOperacion) where T : class
            {
                mValidaciones.Clear();
                using (pComponente)
                {
                    pComponente.Notificacion = Notificacion;
                    pOperacion(pComponente);
                }
                Assert.Equal(vNoExiste, Assert.Single(mValidaciones).Item1);
            }
            // Un componente nuevo por llamada, como lo usa el servicio.
            Rechaza(new ComponenteEntidad(ConnectionString), c => c.Update(new Entidad { IdEntidad = 99, Codigo = "X" }, mValidaciones, ConstantesComponenteEntidad.Entidad));
            // Id 99 exists in none of these tables; every update, delete and DeleteList reports
            // the missing row as a message rather than by throwing.
            Rechaza(new ComponenteEntidad(ConnectionString), c => c.Delete(new Entidad { IdEntidad = 99 }, mValidaciones, "Prueba"));
            Rechaza(new ComponenteAccionEntidad(ConnectionString), c => c.Update(new AccionEntidad { IdAccionEntidad = 99, Accion = "X" }, mValidaciones, ConstantesComponenteAccionEntidad.Entidad));
            Rechaza(new ComponenteAccionEntidad(ConnectionString), c => c.Delete(new AccionEntidad { IdAccionEntidad = 99 }, mValidaciones, "Prueba"));
            Rechaza(new ComponenteAccionSistema(ConnectionString), c => c.Update(new AccionSistema { IdAccionSistema = 99 }, mValidaciones, "Entidad"));
            Rechaza(new ComponenteAccionSistema(ConnectionString), c => c.Delete(new AccionSistema { IdAccionSistema = 99 }, mValidaciones, "Prueba"));
            Rechaza(new ComponenteDefsCom(ConnectionString), c => c.Update(new Defscom { IdDefscom = 99 }, mValidaciones, ConstantesDefsCom.Entidad));
            Rechaza(new ComponenteDefsCom(ConnectionString), c => c.Delete(new Defscom { IdDefscom = 99 }, mValidaciones, "Prueba"));
            Rechaza(new ComponenteDefsCom(ConnectionString), c => c.DeleteList(new List<Defscom> { new Defscom { IdDefscom = 99 } }, mValidaciones, "Prueba"));
        }
    }
}
