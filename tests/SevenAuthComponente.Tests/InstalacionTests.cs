/*
 * Exercises ComponenteInstalacion queries and the rejection paths of insert, update, delete and
 * license reading. Every component is built through Componente so it reports to the fixture's
 * Notificacion. After each failed operation the test reads the tables directly through Escalar to
 * confirm nothing was written. The expected data assume installation 1 "Central" with VersionFila
 * 0, owning non-generic company 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using UtilesGenerales.Excepciones;
using Xunit;

namespace SevenAuthComponente.Tests
{
    public class InstalacionTests : DatosInstalacion
    {
        /// <summary>
        /// Returns a fresh, undisposed component on each call; callers wrap it in using.
        /// </summary>
        private ComponenteInstalacion Componente()
        {
            return new ComponenteInstalacion(ConnectionString) { Notificacion = Notificacion };
        }

        /// <summary>
        /// Una segunda instalación "Anexo" (2) con sólo su empresa genérica (3).
        /// </summary>
        private void Anexo()
        {
            // Company 3 carries IdInstalacion 2, so installation 2 has only its generic company
            // and no non-generic ones.
            Ejecutar(@"INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (2, 'Anexo', 3);
INSERT INTO Empresa (IdEmpresa, Descripcion, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion) VALUES (3, 'Empresa Genérica - Anexo', 1, 1, 0, 0, 2);");
        }

        /// <summary>
        /// Runs Delete on a freshly loaded installation and hands back the collected validations so
        /// callers can count rejections.
        /// </summary>
        private List<Tuple<string, Exception>> Eliminar(long pIdInstalacion)
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Delete(vComponente.InstalacionGet(pIdInstalacion), vValidaciones, "Prueba");
            return vValidaciones;
        }

        [Fact]
        public void ConsultasDeInstalaciones()
        {
            Anexo();
            Ejecutar("INSERT INTO InstalacionUsuario (IdInstalacion, IdUsuario) VALUES (2, 7);");
            using (var vComponente = Componente())
            {
                Assert.Equal("Anexo", vComponente.InstalacionGet(2).Descripcion);
                Assert.Null(vComponente.InstalacionGet(9));
                // With no selector the listing comes back by description, so "Anexo" precedes
                // "Central".
                Assert.Equal(new[] { "Anexo", "Central" }, vComponente.InstalacionGetAll().Select(i => i.Descripcion).ToArray());
                // Passing the id as key reorders the same rows to 1, 2.
                Assert.Equal(new long[] { 1, 2 }, vComponente.InstalacionGetAll(i => i.IdInstalacion).Select(i => i.IdInstalacion).ToArray());
                Assert.Equal(new[] { Tuple.Create(2L, "Anexo"), Tuple.Create(1L, "Central") }, vComponente.InstalacionGetAllTupla());
                Assert.Equal(new long[] { 2 }, vComponente.InstalacionesUsuariosGet(7).Select(i => i.IdInstalacion).ToArray());
                Assert.Empty(vComponente.InstalacionesUsuariosGet(8));
                // Installation 1 yields only company 2, while installation 2 holds only generic
                // company 3 and so yields nothing.
                Assert.Equal(new long[] { 2 }, vComponente.EmpresaGetAllNoGenericas(vComponente.InstalacionGet(1)).Select(e => e.IdEmpresa).ToArray());
                Assert.Empty(vComponente.EmpresaGetAllNoGenericas(vComponente.InstalacionGet(2)));
                Assert.True(vComponente.IsNoGenerica(2));
                Assert.False(vComponente.IsNoGenerica(3));
            }
        }

        [Fact]
        public void CrearTerminaEnMotorDesconocidoSobreSQLite()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
            {
                // The insert wraps a NotImplementedException with message "Motor desconocido"
                // inside a PsigException.
                var vError = Assert.Throws<PsigException>(() => vComponente.Insert(new Instalacion { Descripcion = "Nueva" }, vValidaciones, "Prueba"));
                Assert.Equal("Motor desconocido", Assert.IsType<NotImplementedException>(vError.InnerException).Message);
            }
            // Both counts must be zero, so neither the installation nor its generic company
            // survived the failed insert.
            Assert.Equal(0L, Escalar("SELECT (SELECT COUNT(*) FROM Instalacion WHERE Descripcion = 'Nueva') + (SELECT COUNT(*) FROM Empresa WHERE Descripcion = 'Empresa Genérica - Nueva')"));
            // " Central " differs from the existing name only by spaces; the insert records one
            // validation instead of throwing.
            using (var vComponente = Componente())
                vComponente.Insert(new Instalacion { Descripcion = " Central " }, vValidaciones, "Prueba");
            Assert.Single(vValidaciones);
        }

        [Fact]
        public void ModificarSinLicenciaInstaladaSeRechazaYNoCambiaNada()
        {
            Instalacion vInstalacion;
            using (var vComponente = Componente())
                vInstalacion = vComponente.InstalacionGet(1);
            vInstalacion.Descripcion = "Casa central";
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                Assert.Equal(200, Assert.Throws<PsigException>(() => vComponente.Update(vInstalacion, vValidaciones, "ModificarInstalacion")).Codigo);
            // Description and VersionFila 0 are both untouched by the rejected update.
            Assert.Equal("Central|0", Escalar("SELECT Descripcion || '|' || VersionFila FROM Instalacion WHERE IdInstalacion = 1"));

            // With VersionFila 5, unlike the stored 0, Update adds one validation rather than
            // throwing.
            vInstalacion.VersionFila = 5;
            using (var vComponente = Componente())
                vComponente.Update(vInstalacion, vValidaciones, "ModificarInstalacion");
            Assert.Single(vValidaciones);
        }

        [Fact]
        public void EliminarSeRechazaConEmpresasNoGenericasOUsuarios()
        {
            Anexo();
            Ejecutar("INSERT INTO InstalacionUsuario (IdInstalacion, IdUsuario) VALUES (2, 7);");
            // Installation 1 still owns non-generic company 2, and installation 2 has user 7; each
            // delete yields exactly one validation.
            Assert.Single(Eliminar(1));
            Assert.Single(Eliminar(2));
            // Row counts stay at 2 installations and 3 companies, so neither rejected delete
            // removed anything.
            Assert.Equal(2L, Escalar("SELECT COUNT(*) FROM Instalacion"));
            Assert.Equal(3L, Escalar("SELECT COUNT(*) FROM Empresa"));
        }

        [Fact]
        public void SinLicenciaInstaladaLeerlaSeRechaza()
        {
            using (var vComponente = Componente())
                Assert.Equal(701, Assert.Throws<PsigException>(() => vComponente.GetInfoSys(1)).Codigo);

            var vParametros = new ComponenteParametroGlobalEmpresaUsuario(ConnectionString) { Notificacion = Notificacion };
            var vCatalogo = new ComponenteParametroGlobal(ConnectionString) { Notificacion = Notificacion };
            // AddXmlPM reports code 700 wrapping an inner 703, while UpdateInstalacion below
            // reports 707 around the same 703.
            var vError = Assert.Throws<PsigException>(() => new XMLPM(ConnectionString).AddXmlPM("<PM><Cuser>5</Cuser></PM>", Componente(), vParametros, vCatalogo, "Prueba"));
            Assert.Equal(700, vError.Codigo);
            Assert.Equal(703, Assert.IsType<PsigException>(vError.InnerException).Codigo);
            vError = Assert.Throws<PsigException>(() => new XMLPM(ConnectionString).UpdateInstalacion("<PM><Cuser>5</Cuser></PM>", Componente(), vParametros, vCatalogo, "Prueba", 1));
            Assert.Equal(707, vError.Codigo);
            Assert.Equal(703, Assert.IsType<PsigException>(vError.InnerException).Codigo);
            // No installation gained an EncriptadoPM value from either failed call.
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM Instalacion WHERE EncriptadoPM IS NOT NULL"));
        }
    }
}
