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
        private readonly List<Tuple<string, Exception>> mValidaciones = new List<Tuple<string, Exception>>();

        private long InsertarEntidad(string pCodigo)
        {
            using (var vComponente = new ComponenteEntidad(ConnectionString) { Notificacion = Notificacion })
                return vComponente.Insert(new Entidad { Codigo = pCodigo, Consulta = "c " + pCodigo }, mValidaciones, "Prueba").IdEntidad;
        }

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
            using (var vComponente = new ComponenteEntidad(ConnectionString))
            {
                Assert.Equal("CLIENTE", vComponente.EntidadGet(vCliente).Codigo);
                Assert.Equal(vCliente, vComponente.EntidadGet("cliente").IdEntidad);
                Assert.Null(vComponente.EntidadGet("PROVEEDOR"));
                Assert.Equal(new[] { "ARTICULO", "CLIENTE" }, vComponente.EntidadGetAll().Select(e => e.Codigo).ToArray());
                Assert.True(vComponente.EntidadExiste(vCliente) && vComponente.EntidadExiste("Cliente"));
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

            using (var vComponente = new ComponenteEntidad(ConnectionString) { Notificacion = Notificacion })
                vComponente.Update(new Entidad { IdEntidad = vCliente, Codigo = "articulo", Consulta = "otra" }, mValidaciones, ConstantesComponenteEntidad.Entidad);
            Assert.Equal(ConstantesEntidad.GetDescripcion(ConstantesEntidad.CodigoEntidadExistente), Assert.Single(mValidaciones).Item1);
            Assert.Equal("CLIENTE", Escalar("SELECT Codigo FROM Entidad WHERE IdEntidad = " + vCliente));

            mValidaciones.Clear();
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
            Ejecutar("INSERT INTO AccionEntidadRolEmpresa (IdRolEmpresa, IdAccionEntidad, CriterioAuthPositivo) VALUES (7, " + vVer + ", 1), (8, " + vOtraAccion + ", 1);");

            var vEntidad = new Entidad { IdEntidad = vCliente };
            vEntidad.AccionEntidad.Add(new AccionEntidad { Accion = "Borrar", IndiceAccion = 2 });
            using (var vComponente = new ComponenteEntidad(ConnectionString) { Notificacion = Notificacion })
                vComponente.Update(vEntidad, mValidaciones, ConstantesComponenteEntidad.AgregarAccionEntidad);
            Assert.Empty(mValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "AccionEntidad" && m.Metodo == "Insert");
            var vBorrar = Escalar("SELECT IdAccionEntidad FROM AccionEntidad WHERE IdEntidad = " + vCliente + " AND Accion = 'Borrar'");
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
                Assert.Equal(vVer, vComponente.AccionEntidadGet("VER", vCliente).IdAccionEntidad);
                Assert.Equal("Borrar", vComponente.AccionEntidadGet(2, vCliente).Accion);
                Assert.Null(vComponente.AccionEntidadGet(2, vArticulo));
                Assert.Equal(new[] { "Borrar" + vCliente, "Ver" + vCliente, "Ver" + vArticulo }, vComponente.AccionEntidadGetAll().ToList().Select(a => a.Accion + a.IdEntidad).ToArray());
                Assert.True(vComponente.AccionEntidadExiste(vVer) && vComponente.AccionEntidadExiste("borrar", vCliente));
                Assert.False(vComponente.AccionEntidadExiste(99) || vComponente.AccionEntidadExiste("Borrar", vArticulo));
            }
        }

        [Fact]
        public void AccionEntidadModificarExigeLaVersionDeFilaVigente()
        {
            long vCliente = InsertarEntidad("CLIENTE");
            long vVer = InsertarAccionEntidad(vCliente, "Ver", 1);
            using (var vComponente = new ComponenteAccionEntidad(ConnectionString) { Notificacion = Notificacion })
                vComponente.Update(new AccionEntidad { IdAccionEntidad = vVer, IdEntidad = vCliente, Accion = "Consultar", IndiceAccion = 3 }, mValidaciones, ConstantesComponenteAccionEntidad.Entidad);
            Assert.Empty(mValidaciones);
            Assert.Equal("Consultar|3|1", Escalar("SELECT Accion || '|' || IndiceAccion || '|' || VersionFila FROM AccionEntidad"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "AccionEntidad" && m.Metodo == "Update");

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
            Ejecutar("INSERT INTO EntidadPsig (Entidad) VALUES ('Pedido'), ('articulo'), ('Cliente');");
            using (var vComponente = new ComponenteEntidadPSIG(ConnectionString))
                Assert.Equal(new[] { "articulo", "Cliente", "Pedido" }, vComponente.EntidadPsigGetAll().Select(e => e.Entidad).ToArray());
        }
    }
}
