/*
 * Tests for the component that stores global parameter values per company, user and terminal, run
 * against the database that BaseDeDatos provides. DatosInstalacion seeds one installation with its
 * generic company 1, a second company 2 and terminal 0. It also offers two SQL helpers: one
 * resolves a parameter's id from its catalog name, and the other writes a value row directly
 * without going through the component. Each test step builds a new component through Componente
 * and disposes it before the next step. The notification sink collects the change messages the
 * component emits, so tests can assert on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using UtilesGenerales.Excepciones;
using Xunit;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Una instalación "Central" (1) con su empresa genérica (1), la empresa Acme (2) y la terminal genérica (0).
    /// </summary>
    public abstract class DatosInstalacion : BaseDeDatos
    {
        /// <summary>
        /// Explicit ids let the tests refer to companies 1 and 2 and terminal 0 by number, and
        /// company 1 is set as the installation's generic company.
        /// </summary>
        protected DatosInstalacion()
        {
            Ejecutar(@"INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (1, 'Central', 1);
INSERT INTO Empresa (IdEmpresa, Descripcion, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion) VALUES (1, 'Empresa Genérica - Central', 1, 1, 0, 0, 1), (2, 'Acme', 1, 1, 0, 0, 1);
INSERT INTO Terminal (IdTerminal, IdEmpresa, Nombre, Descripcion) VALUES (0, 1, 'Generico', 'Terminal genérica');");
        }

        /// <summary>
        /// Reads a catalog parameter's id by exact name. The scalar comes back as an object and is
        /// unboxed to long, so a name with no row throws instead of yielding zero. The names the
        /// tests use are expected to be seeded with the schema.
        /// </summary>
        protected long IdParametro(string pNombre)
        {
            return (long)Escalar("SELECT IdParametroGlobal FROM ParametroGlobal WHERE Nombre = '" + pNombre + "'");
        }

        /// <summary>
        /// Writes one value row straight to the table without going through the component. The
        /// arguments are the parameter, company, user and terminal in that order; ids are
        /// concatenated as numbers and the value as a quoted literal.
        /// </summary>
        protected void Valor(string pNombre, long pIdEmpresa, long pIdUsuario, long pIdTerminal, string pValor)
        {
            Ejecutar("INSERT INTO ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor) VALUES (" + IdParametro(pNombre) + ", " + pIdEmpresa + ", " + pIdUsuario + ", " + pIdTerminal + ", '" + pValor + "');");
        }
    }

    public class ParametroGlobalEmpresaUsuarioTests : DatosInstalacion
    {
        /// <summary>
        /// Each call returns a new component wired to the shared notification sink.
        /// </summary>
        private ComponenteParametroGlobalEmpresaUsuario Componente()
        {
            return new ComponenteParametroGlobalEmpresaUsuario(ConnectionString) { Notificacion = Notificacion };
        }

        [Fact]
        public void AltaModificacionYBajaDeValores()
        {
            long vCultura = IdParametro("CulturaInstalacion");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
            {
                // The first insert leaves user and terminal unset, which gives the company-wide
                // row with user 0. The second insert targets user 7 at terminal 0. Both report
                // through vValidaciones, which must stay empty.
                vComponente.Insert(new ParametroGlobalEmpresaUsuario { IdParametroGlobal = vCultura, IdEmpresa = 2, Valor = "EN" }, vValidaciones, "Prueba");
                vComponente.Insert(new ParametroGlobalEmpresaUsuario { IdParametroGlobal = vCultura, IdEmpresa = 2, IdUsuario = 7, IdTerminal = 0, Valor = "PT" }, vValidaciones, "Prueba");
            }
            Assert.Empty(vValidaciones);
            using (var vComponente = Componente())
            {
                // The name is padded and in lower case, yet it still resolves to the company-wide
                // EN, so lookup by name tolerates surrounding spaces and case. The user-specific
                // PT row is reached only through its full key.
                Assert.Equal("EN", vComponente.ParametroGetPorNombre(2, " culturainstalacion ").Valor);
                Assert.Equal("PT", vComponente.ParametroGlobalEmpresaUsuarioGet(vCultura, 2, 7, 0).Valor);
            }

            // Both updates send VersionFila 0, the version the inserts left. The second update
            // omits IdTerminal and still matches the row inserted with terminal 0. The two calls
            // use different constant strings, and both are accepted.
            using (var vComponente = Componente())
                vComponente.Update(new ParametroGlobalEmpresaUsuario { IdParametroGlobal = vCultura, IdEmpresa = 2, Valor = "FR", VersionFila = 0 }, vValidaciones, "Entidad");
            using (var vComponente = Componente())
                vComponente.Update(new ParametroGlobalEmpresaUsuario { IdParametroGlobal = vCultura, IdEmpresa = 2, IdUsuario = 7, Valor = "IT", VersionFila = 0 }, vValidaciones, "ModificarParametroGlobalEmpresaUsuario");
            Assert.Empty(vValidaciones);
            // Ordering by IdUsuario puts the company-wide row (user 0) first, so each row shows
            // its new value and version 1: FR|1 then IT|1.
            Assert.Equal("FR|1,IT|1", Escalar("SELECT group_concat(Valor || '|' || VersionFila) FROM (SELECT * FROM ParametroGlobalEmpresaUsuario ORDER BY IdUsuario)"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "ParametroGlobalEmpresaUsuario" && m.Metodo == "Update");

            // GetParametrosGlobalesEmpresaUsuario(2, 7) yields only user 7's row, so DeleteList
            // removes IT and leaves the company-wide FR.
            using (var vComponente = Componente())
                vComponente.DeleteList(vComponente.GetParametrosGlobalesEmpresaUsuario(2, 7).ToList(), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Equal("FR", Escalar("SELECT group_concat(Valor) FROM ParametroGlobalEmpresaUsuario"));
        }

        [Fact]
        public void LosGettersDanSuValorOSuDefecto()
        {
            using (var vComponente = Componente())
            {
                // Company 2 has no value rows here, so every getter falls back to its built-in
                // default: -1 for the minimum password length and null for the stored key.
                Assert.Equal("ES", vComponente.GetCulturaInstalacion(2));
                Assert.Equal(10, vComponente.GetCantidadLineasVisualizar(2));
                Assert.Equal(3, vComponente.GetCantidadIntentosLogin(2));
                Assert.Equal(0, vComponente.GetMinutosBlockeoLogin(2));
                Assert.Equal(5, vComponente.GetCantidadAccionesPorSesion(2));
                Assert.Equal("mailGmail", vComponente.GetCanalEnvioMail(2));
                Assert.Equal(-1, vComponente.GetContraseñaLargoMinimo(2));
                Assert.False(vComponente.GetContraseñaExigeNumero(2) || vComponente.GetContraseñaExigeMayusculas(2) || vComponente.GetContraseñaExigeMinusculas(2) || vComponente.GetContraseñaExigeSimbolos(2));
                Assert.False(vComponente.GetCriterioAnteAusencia(2) || vComponente.GetCriterioAnteContradiccion(2));
                Assert.Null(vComponente.GetPMEncriptada(2));
            }

            // Each pair is name=value and is stored for company 2 with user 0 and terminal 0.
            // Several of the values are outside what the getters accept.
            foreach (var vPar in new[] { "CulturaInstalacion=EN", "CantidadLineasVisualizar=25", "IntentosLoginPosibles=0", "MinutosBlockeoLoginError=-4", "CantidadAccionesPorSesion=x",
                "CanalEnvioMail=mailSmtp", "largo minimo=8", "numero=True", "mayuscula=TRUE", "minuscula=true", "simbolo=no", "CriterioAnteAusencia=True", "CriterioAnteContradiccion=False" })
                Valor(vPar.Split('=')[0], 2, 0, 0, vPar.Split('=')[1]);
            using (var vComponente = Componente())
            {
                Assert.Equal("EN", vComponente.GetCulturaInstalacion(2));
                Assert.Equal(25, vComponente.GetCantidadLineasVisualizar(2));
                // The stored 0 login attempts, -4 blocking minutes and non-numeric x actions give
                // back 3, 0 and 5, the same results as with no rows. TRUE and true both read as
                // true, and no reads as false.
                Assert.Equal(3, vComponente.GetCantidadIntentosLogin(2));
                Assert.Equal(0, vComponente.GetMinutosBlockeoLogin(2));
                Assert.Equal(5, vComponente.GetCantidadAccionesPorSesion(2));
                Assert.Equal("mailSmtp", vComponente.GetCanalEnvioMail(2));
                Assert.Equal(8, vComponente.GetContraseñaLargoMinimo(2));
                Assert.True(vComponente.GetContraseñaExigeNumero(2) && vComponente.GetContraseñaExigeMayusculas(2) && vComponente.GetContraseñaExigeMinusculas(2));
                Assert.False(vComponente.GetContraseñaExigeSimbolos(2));
                Assert.True(vComponente.GetCriterioAnteAusencia(2));
                Assert.False(vComponente.GetCriterioAnteContradiccion(2));
                // Company 1 has no rows of its own, so its culture stays ES while company 2 now
                // reads EN.
                Assert.Equal("ES", vComponente.GetCulturaInstalacion(1));
            }
        }

        [Fact]
        public void RepetirUnaClaveOModificarConVersionVencidaOFilaInexistenteSeRechaza()
        {
            long vCultura = IdParametro("CulturaInstalacion");
            Valor("CulturaInstalacion", 2, 0, 0, "EN");
            // A second row with the same company, user and terminal is refused with a
            // PsigException carrying code 312, not through the validation list.
            using (var vComponente = Componente())
                Assert.Equal(312, Assert.Throws<PsigException>(() => vComponente.Insert(new ParametroGlobalEmpresaUsuario { IdParametroGlobal = vCultura, IdEmpresa = 2, Valor = "FR" }, new List<Tuple<string, Exception>>(), "Prueba")).Codigo);
            // Every row is moved to version 3, so the update that sends version 2 is stale and
            // adds one validation entry instead of throwing.
            Ejecutar("UPDATE ParametroGlobalEmpresaUsuario SET VersionFila = 3;");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Update(new ParametroGlobalEmpresaUsuario { IdParametroGlobal = vCultura, IdEmpresa = 2, Valor = "FR", VersionFila = 2 }, vValidaciones, "Entidad");
            Assert.Single(vValidaciones);
            vValidaciones.Clear();
            // This update sends the right version but for terminal 5, where no row exists. It adds
            // one validation entry, and the stored row stays EN at version 3.
            using (var vComponente = Componente())
                vComponente.Update(new ParametroGlobalEmpresaUsuario { IdParametroGlobal = vCultura, IdEmpresa = 2, IdTerminal = 5, Valor = "FR", VersionFila = 3 }, vValidaciones, "Entidad");
            Assert.Single(vValidaciones);
            Assert.Equal("EN|3", Escalar("SELECT Valor || '|' || VersionFila FROM ParametroGlobalEmpresaUsuario"));
        }
    }
}
