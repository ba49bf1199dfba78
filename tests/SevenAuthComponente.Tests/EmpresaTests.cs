/*
 * Covers ComponenteEmpresa end to end: creating companies with their connection attributes,
 * rejecting duplicates, checking connectivity, updating under VersionFila checks, linking users
 * and updaters, re-exploding permissions and exporting them to each company's own SQLite database.
 * It also covers reading connection values and deleting a company with its dependent rows. The
 * constructor seeds an installation, the generic company 1, two channels, two updaters, one system
 * action and the acting user. NuevaEmpresa and Alta build and insert a company whose Database
 * attribute names a file from BaseEmpresa, and EscalarEmpresa queries the most recently registered
 * such file. Short classes at the end cover the connection-attribute and server catalogs.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using SevenDatos;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using Xunit;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Empresas: alta, modificación, vínculos con usuarios y actualizadores, lecturas, conexión, permisos y baja.
    /// Cada empresa tiene su base de datos, un archivo SQLite junto a la base del sistema.
    /// </summary>
    public class EmpresaTests : BaseDeDatos, IDisposable
    {
        /// <summary>
        /// Full paths of every company database file handed out; Dispose deletes them, and
        /// EscalarEmpresa always opens the last one.
        /// </summary>
        private readonly List<string> mBases = new List<string>();
        /// <summary>
        /// Only IdUsuario is set. The component receives this user as the acting user, and a failed
        /// export leaves the semaphore under its id.
        /// </summary>
        private readonly Usuario mActuante;

        public EmpresaTests()
        {
            // Creates installation 1 with company 1 as its generic company and two channels; a new
            // company later gets one CanalEmpresa row per channel. It also adds updaters 1 and 2,
            // and the single system action Ventas/Ver that permission reads later return.
            Ejecutar("INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (1, 'Instalación', 1);" +
                     "INSERT INTO Empresa (IdEmpresa, Descripcion, Proveedor, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion) VALUES (1, 'Genérica', 'System.Data.SQLite', 0, 0, 0, 0, 1);" +
                     "INSERT INTO Canal (Codigo, Descripcion) VALUES ('MAIL', 'Correo'), ('SMS', 'Mensajes');" +
                     "INSERT INTO Actualizador (NombreClase, Concurrencia) VALUES ('Act.Uno', 0), ('Act.Dos', 0);" +
                     "INSERT INTO AccionSistema (ControladorPsig, AccionPsig, AccionGeneral, AccionLinea, AccionMarca, AccionToolBar, AccionMenu) VALUES ('Ventas', 'Ver', 0, 0, 0, 0, 0);");
            mActuante = new Usuario { IdUsuario = NuevoUsuario("ADMIN") };
        }

        private long NuevoUsuario(string pUsuarioPsig)
        {
            // Each user gets a login, an email built from it and a link to installation 1; a later
            // test shows that users outside a company's installation are removed from that
            // company. Escalar returns the new id as long.
            Ejecutar("INSERT INTO Usuario (UsuarioPsig, Nombre, Apellido, Email, Rol, EstadoRegistracion, FechaRegistro, FechaPassword, IntentosLoginRealizados) VALUES ('" + pUsuarioPsig + "', 'N" + pUsuarioPsig + "', 'A', '" + pUsuarioPsig + "@x.com', 0, 0, '2026-01-01', '2026-01-01', 0);");
            long vId = (long)Escalar("SELECT IdUsuario FROM Usuario WHERE UsuarioPsig = '" + pUsuarioPsig + "'");
            Ejecutar("INSERT INTO InstalacionUsuario (IdInstalacion, IdUsuario) VALUES (1, " + vId + ");");
            return vId;
        }

        private ComponenteEmpresa Componente()
        {
            // A new component for each operation, carrying the recording notifier and the acting
            // user.
            return new ComponenteEmpresa(ConnectionString) { Notificacion = Notificacion, Usuario = mActuante };
        }

        /// <summary>Nombre (relativo) de una base de empresa nueva; si pCrear, el archivo existe (vacío).</summary>
        private string BaseEmpresa(bool pCrear)
        {
            // Only the file name is returned and stored as the Database attribute, while the file
            // sits beside the system database; the connection checks pass on that relative name.
            string vNombre = "empresa-" + Guid.NewGuid().ToString("N") + ".db";
            string vRuta = Path.Combine(Path.GetDirectoryName(Archivo), vNombre);
            mBases.Add(vRuta);
            if (pCrear)
            {
                // Opening a SQLite connection creates the file, so pCrear true yields an empty
                // database and false leaves no file, the unreachable case.
                using (var vConexion = new SQLiteConnection("Data Source=" + vRuta))
                {
                    vConexion.Open();
                }
            }
            return vNombre;
        }

        private AtributosConexion Atributo(string pNombre)
        {
            using (var vComponente = new ComponenteAtributosConexion(ConnectionString))
            {
                AtributosConexion vAtributo = vComponente.AtributosConexionGet(pNombre);
                // A new object holding only the four catalog fields is returned, so the company
                // built from it carries nothing from the disposed component.
                return new AtributosConexion { IdAtributoConexion = vAtributo.IdAtributoConexion, Nombre = vAtributo.Nombre, Tipo = vAtributo.Tipo, Encriptado = vAtributo.Encriptado };
            }
        }

        private Empresa NuevaEmpresa(string pDescripcion, string pBase, string pPassword = "secreta")
        {
            // CriterioAnteAusencia true is the company setting that the permission tests later see
            // as criterion 1. The password is given in clear, and the tests expect it stored
            // encrypted.
            var vEmpresa = new Empresa { Descripcion = pDescripcion, Proveedor = "System.Data.SQLite", IdInstalacion = 1, CriterioAnteAusencia = true };
            vEmpresa.EmpresaAtributosConexion.Add(new EmpresaAtributosConexion { AtributosConexion = Atributo("Database"), Valor = pBase });
            vEmpresa.EmpresaAtributosConexion.Add(new EmpresaAtributosConexion { AtributosConexion = Atributo("password"), Valor = pPassword });
            return vEmpresa;
        }

        private long Alta(Empresa pEmpresa)
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
            {
                vComponente.Insert(pEmpresa, vValidaciones, "Prueba");
                Assert.Empty(vValidaciones);
                // Insert fills IdEmpresa on the passed object, so the id is read from pEmpresa
                // after the call.
                return pEmpresa.IdEmpresa;
            }
        }

        [Fact]
        public void AltaDeEmpresaConSusAtributos()
        {
            string vBase = BaseEmpresa(true);
            Empresa vEmpresa = NuevaEmpresa("Norte", vBase);
            // The password copy is taken before the insert so that its Encriptado flag, read from
            // the catalog, can be checked afterwards.
            AtributosConexion vAtributoClave = vEmpresa.EmpresaAtributosConexion.Last().AtributosConexion;
            long vId = Alta(vEmpresa);
            Assert.True(vAtributoClave.Encriptado);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Empresa" && m.Metodo == "Insert");
            Assert.Equal(vBase, Valor(vId, "Database"));
            // Comparing with a fresh encryption of the same text relies on CEncriptador producing
            // the same output for the same input.
            Assert.Equal(new UtilesGenerales.Encriptar.CEncriptador().Encrypt("secreta"), Valor(vId, "password"));
            // One CanalEmpresa row per seeded channel, MAIL and SMS.
            Assert.Equal(2L, Escalar("SELECT COUNT(*) FROM CanalEmpresa WHERE IdEmpresa = " + vId));
        }

        [Fact]
        public void AltaRechazaConexionODescripcionRepetidasYBibliotecaInvalida()
        {
            string vBase = BaseEmpresa(true);
            Alta(NuevaEmpresa("Norte", vBase));
            // Three rejections. The first reuses the existing company's Database file (message 46,
            // formatted with the existing description). The second has a description that differs
            // only in case (47, formatted with the new description). The third has an invalid
            // library name (48).
            var vCasos = new[]
            {
                Tuple.Create(NuevaEmpresa("Sur", vBase), string.Format(SevenUtilidades.ConstantesEmpresa.GetDescripcion(46), "Norte")),
                Tuple.Create(NuevaEmpresa("NORTE", BaseEmpresa(true)), string.Format(SevenUtilidades.ConstantesEmpresa.GetDescripcion(47), "NORTE")),
                Tuple.Create(NuevaEmpresa("Este", BaseEmpresa(true)), SevenUtilidades.ConstantesEmpresa.GetDescripcion(48))
            };
            // Only the third case gets a bad NombreBiblioteca; its description and database are
            // both new.
            vCasos[2].Item1.NombreBiblioteca = "no valida";
            foreach (var vCaso in vCasos)
            {
                var vValidaciones = new List<Tuple<string, Exception>>();
                using (var vComponente = Componente())
                    vComponente.Insert(vCaso.Item1, vValidaciones, "Prueba");
                // Assert.Single also requires exactly one validation per case.
                Assert.Equal(vCaso.Item2, Assert.Single(vValidaciones).Item1);
            }
            // Only the generic company and the first inserted one remain.
            Assert.Equal(2L, Escalar("SELECT COUNT(*) FROM Empresa"));
        }

        [Fact]
        public void AltaDeEmpresaQueTrabajaEnSevenPreparaSuBase()
        {
            string vBase = BaseEmpresa(true);
            Empresa vEmpresa = NuevaEmpresa("Norte", vBase);
            vEmpresa.TrabajaEnSeven = true;
            Alta(vEmpresa);
            // With TrabajaEnSeven set, inserting the company creates both permission tables in its
            // database; vBase is the last registered file, so EscalarEmpresa reads it.
            Assert.Equal(2L, EscalarEmpresa("SELECT COUNT(*) FROM sqlite_master WHERE name IN ('permisoaccionsistemaexplotado', 'permisodatoexplotado')"));
        }

        [Fact]
        public void ConexionPorBaseYPorOdbcYRechazoDeLaInalcanzable()
        {
            using (var vComponente = Componente())
            {
                // A plain Database file that exists connects, and setting OrigenODBC still
                // connects while the file exists.
                Assert.True(vComponente._EmpresaCheckearConnexion(NuevaEmpresa("Norte", BaseEmpresa(true))));
                Empresa vOdbc = NuevaEmpresa("Odbc", BaseEmpresa(true));
                vOdbc.OrigenODBC = "PSIG";
                Assert.True(vComponente._EmpresaCheckearConnexion(vOdbc));
                // Without the file, the ODBC company fails the check with message 106. Insert
                // throws the same exception instead of filling the validation list, so no row is
                // added.
                Empresa vOdbcSinBase = NuevaEmpresa("Odbc", BaseEmpresa(false));
                vOdbcSinBase.OrigenODBC = "PSIG";
                Assert.Equal(Constantes.GetDescripcion(106), Assert.Throws<PsigException>(() => vComponente._EmpresaCheckearConnexion(vOdbcSinBase)).Message);
                Assert.Equal(Constantes.GetDescripcion(106), Assert.Throws<PsigException>(() => vComponente.Insert(NuevaEmpresa("Sur", BaseEmpresa(false)), new List<Tuple<string, Exception>>(), "Prueba")).Message);
            }
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM Empresa"));

            // una empresa leída por el componente (un proxy de EF)
            long vId = Alta(NuevaEmpresa("Leida", BaseEmpresa(true)));
            // Here the check runs on the entity EmpresaGet returns rather than on one built in
            // memory.
            using (var vComponente = Componente())
                Assert.True(vComponente._EmpresaCheckearConnexion(vComponente.EmpresaGet(vId)));
        }

        /// <summary>
        /// ExecuteScalar returns null when no row matches, and the cast turns that into a null
        /// string, which the attribute-delete test relies on.
        /// </summary>
        private string Valor(long pIdEmpresa, string pAtributo)
        {
            return (string)Escalar("SELECT Valor FROM EmpresaAtributosConexion e JOIN AtributosConexion a USING (IdAtributoConexion) WHERE a.Nombre = '" + pAtributo + "' AND e.IdEmpresa = " + pIdEmpresa);
        }

        /// <summary>
        /// pConstante selects the kind of change: Entidad for the company itself, or names such as
        /// AgregarUsuarios, ModificarEmpresaUsuario, EliminarUsuarios or AgregarActualizador for
        /// its links.
        /// </summary>
        private List<Tuple<string, Exception>> Modificar(Empresa pEmpresa, string pConstante)
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Update(pEmpresa, vValidaciones, pConstante);
            return vValidaciones;
        }

        [Fact]
        public void ModificarEmpresaConservaOReencriptaLaClaveYExigeLaVersionVigente()
        {
            string vBase = BaseEmpresa(true);
            long vId = Alta(NuevaEmpresa("Norte", vBase));
            string vClave = Valor(vId, "password");

            // Password ****** leaves the stored encrypted key untouched. VersionFila defaults to
            // 0, which matches the new row, and ends at 1.
            Empresa vCambio = NuevaEmpresa("Norte SA", vBase, "******");
            vCambio.IdEmpresa = vId;
            Assert.Empty(Modificar(vCambio, "Entidad"));
            Assert.Equal("Norte SA", Escalar("SELECT Descripcion FROM Empresa WHERE IdEmpresa = " + vId));
            Assert.Equal(1L, Escalar("SELECT VersionFila FROM Empresa WHERE IdEmpresa = " + vId));
            Assert.Equal(vClave, Valor(vId, "password"));
            // The Update notification lists Descripcion with its old and new values.
            var vCampo = Notificacion.Recibidas.Single(m => m.Entidad == "Empresa" && m.Metodo == "Update").Campos.Single(c => c.Nombre == "Descripcion");
            Assert.Equal("Norte/Norte SA", vCampo.ValorAnterior + "/" + vCampo.ValorNuevo);

            // VersionFila is still 0 while the row is at 1, so the change is rejected with message
            // 9 and nothing is written.
            Empresa vViejo = NuevaEmpresa("Norte Viejo", vBase, "otra");
            vViejo.IdEmpresa = vId;
            Assert.Equal(Constantes.GetDescripcion(9), Assert.Single(Modificar(vViejo, "Entidad")).Item1);

            // With the current version 1 and a real password, the key is re-encrypted from the new
            // text.
            Empresa vNueva = NuevaEmpresa("Norte SA", vBase, "nueva");
            vNueva.IdEmpresa = vId;
            vNueva.VersionFila = 1;
            Assert.Empty(Modificar(vNueva, "Entidad"));
            Assert.Equal(new UtilesGenerales.Encriptar.CEncriptador().Encrypt("nueva"), Valor(vId, "password"));
            Assert.Equal("Norte SA", Escalar("SELECT Descripcion FROM Empresa WHERE IdEmpresa = " + vId));
        }

        [Fact]
        public void AgregarModificarYEliminarUsuariosDeLaEmpresa()
        {
            long vId = Alta(NuevaEmpresa("Norte", BaseEmpresa(true)));
            long vAna = NuevoUsuario("ANA");
            long vSystem = NuevoUsuario("SYSTEM");

            // A stub company holding just the id and the link to add is enough. The insert is
            // notified with a key of the form IdEmpresa=...;IdUsuario=... and explodes a $AUSENCIA
            // permission row for the user.
            Empresa vAgregar = new Empresa { IdEmpresa = vId };
            vAgregar.EmpresaUsuario.Add(new EmpresaUsuario { IdUsuario = vAna, EmpresaPrincipal = true });
            Assert.Empty(Modificar(vAgregar, "AgregarUsuarios"));
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM EmpresaUsuario WHERE IdEmpresa = " + vId + " AND IdUsuario = " + vAna));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "EmpresaUsuario" && m.Metodo == "Insert" && m.Clave == "IdEmpresa=" + vId + ";IdUsuario=" + vAna);
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM PermisoAccionSistemaExplotado WHERE IdEmpresa = " + vId + " AND IdUsuario = " + vAna + " AND ControladorPsig = '$AUSENCIA'"));

            // The SYSTEM user cannot be added; the rejection is message 52 from the user
            // constants.
            Empresa vSoloSystem = new Empresa { IdEmpresa = vId };
            vSoloSystem.EmpresaUsuario.Add(new EmpresaUsuario { IdUsuario = vSystem });
            Assert.Equal(SevenUtilidades.ConstantesUsuario.GetDescripcion(52), Assert.Single(Modificar(vSoloSystem, "AgregarUsuarios")).Item1);

            using (var vComponente = Componente())
            {
                Assert.Equal(new[] { "ANA" }, vComponente.ObtenerUsuarios(vId).Select(u => u.UsuarioPsig).ToArray());
                // Among the installation's unassigned users only ADMIN is listed; the SYSTEM user,
                // also unassigned, is left out.
                Assert.Equal(new[] { "ADMIN" }, vComponente.EmpresasGetUsuariosSinAsginar(vComponente.EmpresaGet(vId)).Select(u => u.UsuarioPsig).ToArray());
                Assert.NotNull(vComponente.EmpresaUsuarioGet(vId, vAna));
            }

            // Changing URLInicial goes through ModificarURLInicialEmpresaUsuario, which is given
            // Instalacion.IdEmpresaGenerica on the incoming company.
            Empresa vUrl = new Empresa { IdEmpresa = vId, Instalacion = new Instalacion { IdEmpresaGenerica = 1 } };
            vUrl.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = vId, IdUsuario = vAna, URLInicial = "/inicio" });
            Assert.Empty(Modificar(vUrl, "ModificarURLInicialEmpresaUsuario"));
            Assert.Equal("/inicio", Escalar("SELECT URLInicial FROM EmpresaUsuario WHERE IdUsuario = " + vAna));

            // The user link stores CriterioAnteAusencia 0, and its version rises from 0 to 1.
            Empresa vCriterio = new Empresa { IdEmpresa = vId };
            vCriterio.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = vId, IdUsuario = vAna, EmpresaPrincipal = true, CriterioAnteAusencia = false, URLInicial = "/inicio" });
            Assert.Empty(Modificar(vCriterio, "ModificarEmpresaUsuario"));
            Assert.Equal(0L, Escalar("SELECT CriterioAnteAusencia FROM EmpresaUsuario WHERE IdUsuario = " + vAna));
            Assert.Equal(1L, Escalar("SELECT VersionFila FROM EmpresaUsuario WHERE IdUsuario = " + vAna));
            // This write is still at version 0 while the link is at 1, so it gets message 9.
            Empresa vViejo = new Empresa { IdEmpresa = vId };
            vViejo.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = vId, IdUsuario = vAna, EmpresaPrincipal = true });
            Assert.Equal(Constantes.GetDescripcion(9), Assert.Single(Modificar(vViejo, "ModificarEmpresaUsuario")).Item1);
            // The version is right but EmpresaPrincipal is false, so the component throws
            // PsigException with Codigo 4 instead of adding a validation.
            Empresa vSinPrincipal = new Empresa { IdEmpresa = vId };
            vSinPrincipal.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = vId, IdUsuario = vAna, EmpresaPrincipal = false, VersionFila = 1 });
            Assert.Equal(4, Assert.Throws<PsigException>(() => Modificar(vSinPrincipal, "ModificarEmpresaUsuario")).Codigo);

            // Removing the link also removes the user's exploded permissions in this company.
            Empresa vEliminar = new Empresa { IdEmpresa = vId };
            vEliminar.EmpresaUsuario.Add(new EmpresaUsuario { IdUsuario = vAna });
            Assert.Empty(Modificar(vEliminar, "EliminarUsuarios"));
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM EmpresaUsuario WHERE IdEmpresa = " + vId));
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM PermisoAccionSistemaExplotado WHERE IdEmpresa = " + vId));
        }

        private void AgregarActualizador(long pIdEmpresa, long pIdActualizador)
        {
            Empresa vAgregar = new Empresa { IdEmpresa = pIdEmpresa };
            // ActXEmpGet lists the catalog updaters for the company with a Seteado flag. The entry
            // with the requested id is attached to a stub company and added through
            // AgregarActualizador by a new component.
            using (var vComponente = Componente())
                vAgregar.ActualizadorXEmpresa.Add(vComponente.ActXEmpGet(vComponente.EmpresaGet(pIdEmpresa)).Single(a => a.IdActualizador == pIdActualizador));
            Assert.Empty(Modificar(vAgregar, "AgregarActualizador"));
        }

        [Fact]
        public void AgregarYEliminarActualizadoresDeLaEmpresa()
        {
            long vId = Alta(NuevaEmpresa("Norte", BaseEmpresa(true)));
            AgregarActualizador(vId, 2);
            // Linking adds no catalog rows; the two seeded updaters are still the only ones.
            Assert.Equal(2L, Escalar("SELECT COUNT(*) FROM Actualizador"));
            using (var vComponente = Componente())
            {
                Empresa vEmpresa = vComponente.EmpresaGet(vId);
                // Seteado marks the linked one: updater 1 false, updater 2 true.
                Assert.Equal(new[] { false, true }, vComponente.ActXEmpGet(vEmpresa).OrderBy(a => a.IdActualizador).Select(a => a.Seteado).ToArray());
                // Looked up by company, the only link is updater 2; looked up by updater 2, there
                // is a single link.
                Assert.Equal(2L, vComponente.EmpresaGetActualizador(-1, vId).Single().IdActualizador);
                Assert.Single(vComponente.EmpresaGetActualizador(2, -1));
            }
            // The removal needs only the company and updater ids.
            Empresa vEliminar = new Empresa { IdEmpresa = vId };
            vEliminar.ActualizadorXEmpresa.Add(new ActualizadorXEmpresa { IdEmpresa = vId, IdActualizador = 2 });
            Assert.Empty(Modificar(vEliminar, "EliminarActualizador"));
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM ActualizadorXEmpresa"));
        }

        private object EscalarEmpresa(string pSql)
        {
            // mBases.Last() is the most recent BaseEmpresa file, so a test must create the company
            // it queries last.
            using (var vConexion = new SQLiteConnection("Data Source=" + mBases.Last()))
            {
                vConexion.Open();
                return new SQLiteCommand(pSql, vConexion).ExecuteScalar();
            }
        }

        /// <summary>
        /// Links the user as principal, which ModificarEmpresaUsuario requires.
        /// </summary>
        private void AgregarUsuario(long pIdEmpresa, long pIdUsuario)
        {
            Empresa vAgregar = new Empresa { IdEmpresa = pIdEmpresa };
            vAgregar.EmpresaUsuario.Add(new EmpresaUsuario { IdUsuario = pIdUsuario, EmpresaPrincipal = true });
            Assert.Empty(Modificar(vAgregar, "AgregarUsuarios"));
        }

        [Fact]
        public void CambiarElCriterioDeLaEmpresaReexplotaLosPermisos()
        {
            string vBase = BaseEmpresa(true);
            long vId = Alta(NuevaEmpresa("Norte", vBase));
            long vAna = NuevoUsuario("ANA");
            AgregarUsuario(vId, vAna);
            // The company was created with CriterioAnteAusencia true, so the user's $AUSENCIA row
            // carries 1.
            Assert.Equal(1L, Escalar("SELECT CriterioAuthAccionSistema FROM PermisoAccionSistemaExplotado WHERE ControladorPsig = '$AUSENCIA' AND IdUsuario = " + vAna));

            // Same database and masked password; only the company criterion changes, to false.
            Empresa vCambio = NuevaEmpresa("Norte", vBase, "******");
            vCambio.IdEmpresa = vId;
            vCambio.CriterioAnteAusencia = false;
            Assert.Empty(Modificar(vCambio, "Entidad"));
            // Updating the company re-explodes its users: the $AUSENCIA row drops to 0 and
            // ObtenerPermisos yields (false, false).
            Assert.Equal(0L, Escalar("SELECT CriterioAuthAccionSistema FROM PermisoAccionSistemaExplotado WHERE ControladorPsig = '$AUSENCIA' AND IdUsuario = " + vAna));
            using (var vComponente = Componente())
                Assert.Equal(Tuple.Create(false, false), vComponente.ObtenerPermisos(vAna, vId));
        }

        [Fact]
        public void EmpresaQueTrabajaEnSevenExportaLosPermisosASuBase()
        {
            Empresa vEmpresa = NuevaEmpresa("Norte", BaseEmpresa(true));
            vEmpresa.TrabajaEnSeven = true;
            long vId = Alta(vEmpresa);
            long vAna = NuevoUsuario("ANA");
            AgregarUsuario(vId, vAna);
            Assert.Equal(1L, EscalarEmpresa("SELECT criterioauthaccion FROM permisoaccionsistemaexplotado WHERE controladorpsig = '$AUSENCIA' AND idusuario = " + vAna));
            // After the export the log tables and Semaforo are empty, so nothing is left pending
            // or locked.
            Assert.Equal(0L, Escalar("SELECT (SELECT COUNT(*) FROM PermisoAccionSistemaLog) + (SELECT COUNT(*) FROM PermisoDatoLog) + (SELECT COUNT(*) FROM Semaforo)"));

            // First() is the Database attribute, since NuevaEmpresa adds it before the password.
            Empresa vCambio = NuevaEmpresa("Norte", vEmpresa.EmpresaAtributosConexion.First().Valor, "******");
            vCambio.IdEmpresa = vId;
            vCambio.TrabajaEnSeven = true;
            // An update that keeps the criterion leaves the exported value at 1.
            Assert.Empty(Modificar(vCambio, "Entidad"));
            Assert.Equal(1L, EscalarEmpresa("SELECT criterioauthaccion FROM permisoaccionsistemaexplotado WHERE controladorpsig = '$AUSENCIA' AND idusuario = " + vAna));
            // Now the company criterion turns false and the company database follows with 0.
            vCambio.CriterioAnteAusencia = false;
            Assert.Empty(Modificar(vCambio, "Entidad"));
            Assert.Equal(0L, EscalarEmpresa("SELECT criterioauthaccion FROM permisoaccionsistemaexplotado WHERE controladorpsig = '$AUSENCIA' AND idusuario = " + vAna));

            // Setting the user's own CriterioAnteAusencia to true brings the exported value back
            // to 1, although the company's criterion is false.
            Empresa vCriterio = new Empresa { IdEmpresa = vId };
            vCriterio.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = vId, IdUsuario = vAna, EmpresaPrincipal = true, CriterioAnteAusencia = true });
            Assert.Empty(Modificar(vCriterio, "ModificarEmpresaUsuario"));
            Assert.Equal(1L, EscalarEmpresa("SELECT criterioauthaccion FROM permisoaccionsistemaexplotado WHERE controladorpsig = '$AUSENCIA' AND idusuario = " + vAna));
            using (var vComponente = Componente())
            {
                // Item1 holds the action permissions, here the single seeded system action with
                // criterion True.
                var vPermisos = vComponente.ObtenerPermisosUsuario(vAna, vComponente.EmpresaGet(vId), -1);
                Assert.Equal(new[] { "Ventas/Ver/True" }, vPermisos.Item1.Select(p => p.ControladorPsig + "/" + p.AccionPsig + "/" + p.CriterioAuthAccionSistema).ToArray());
            }

            Empresa vEliminar = new Empresa { IdEmpresa = vId };
            vEliminar.EmpresaUsuario.Add(new EmpresaUsuario { IdUsuario = vAna });
            Assert.Empty(Modificar(vEliminar, "EliminarUsuarios"));
            // Removing the user empties the exported table and again leaves no log rows or
            // semaphore.
            Assert.Equal(0L, EscalarEmpresa("SELECT COUNT(*) FROM permisoaccionsistemaexplotado"));
            Assert.Equal(0L, Escalar("SELECT (SELECT COUNT(*) FROM PermisoAccionSistemaLog) + (SELECT COUNT(*) FROM Semaforo)"));
        }

        [Fact]
        public void UnaExportacionFallidaDejaElSemaforoAlUsuarioQueActua()
        {
            Empresa vEmpresa = NuevaEmpresa("Norte", BaseEmpresa(true));
            vEmpresa.TrabajaEnSeven = true;
            long vId = Alta(vEmpresa);
            long vAna = NuevoUsuario("ANA");
            AgregarUsuario(vId, vAna);
            // Dropping the exported table makes the next export fail.
            EscalarEmpresa("DROP TABLE permisoaccionsistemaexplotado");

            Empresa vEliminar = new Empresa { IdEmpresa = vId };
            vEliminar.EmpresaUsuario.Add(new EmpresaUsuario { IdUsuario = vAna });
            // The failure comes back as message 34, while the link is still removed from the
            // system database.
            Assert.Equal(Constantes.GetDescripcion(34), Assert.Single(Modificar(vEliminar, "EliminarUsuarios")).Item1);
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM EmpresaUsuario"));
            // The semaphore Codigo is Explotacion followed by the company id (Explotacion5 for
            // company 5), and it stays held by the acting user.
            Assert.Equal(mActuante.IdUsuario, Escalar("SELECT IdUsuario FROM Semaforo WHERE Codigo = 'Explotacion" + vId + "'"));
            // The export did not finish, so changes are still pending.
            using (var vComponente = Componente())
                Assert.True(vComponente.ValidarSiHayParaExportar(vComponente.EmpresaGet(vId)));
        }

        [Fact]
        public void LeerEmpresasYSusValoresDeConexion()
        {
            string vClave = new UtilesGenerales.Encriptar.CEncriptador().Encrypt("clave");
            // Adds a server attribute, company 10 using Npgsql, and ODBC companies 11 and 12.
            // Company 10 then gets one value per catalog attribute named in the IN list, chosen by
            // a CASE on Nombre. The acting user is linked only to company 12.
            Ejecutar("INSERT INTO AtributosConexion (Nombre, Tipo, Encriptado) VALUES ('server', 1, 0);" +
                     "INSERT INTO Empresa (IdEmpresa, Descripcion, Proveedor, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion, OrigenODBC) VALUES " +
                     "(10, 'Pg', 'Npgsql', 0, 0, 0, 0, 1, NULL), (11, 'Odbc A', 'System.Data.SQLite', 0, 0, 0, 0, 1, 'PSIG'), (12, 'Odbc B', 'System.Data.SQLite', 0, 0, 0, 0, 1, 'PSIG');" +
                     "INSERT INTO EmpresaAtributosConexion (IdEmpresa, IdAtributoConexion, Valor) SELECT 10, IdAtributoConexion, CASE Nombre " +
                     "WHEN 'server' THEN 'srv:5432' WHEN 'user id' THEN 'pg' WHEN 'password' THEN '" + vClave + "' WHEN 'BaseDatos' THEN 'ventas' WHEN 'Instancia' THEN 'srv:5432' " +
                     "WHEN 'Servidor' THEN 'dbl:1521' WHEN 'DLLS_CLIENTE' THEN 'cli' WHEN 'VERSION_PSIG' THEN '6.0' WHEN 'CODIGO_EMPRESA' THEN 'V1' WHEN 'AdministradorDblink' THEN 'adm' END " +
                     "FROM AtributosConexion WHERE Nombre IN ('server', 'user id', 'password', 'BaseDatos', 'Instancia', 'Servidor', 'DLLS_CLIENTE', 'VERSION_PSIG', 'CODIGO_EMPRESA', 'AdministradorDblink');" +
                     "INSERT INTO RolEmpresa (IdEmpresa, NombreRol) VALUES (10, 'Ventas');" +
                     "INSERT INTO EmpresaUsuario (IdEmpresa, IdUsuario, EmpresaPrincipal) VALUES (12, " + mActuante.IdUsuario + ", 1);");
            using (var vComponente = Componente())
            {
                // The stored server value joins host and port with a colon, and the lookup matches
                // on both parts, so the same host on port 5433 finds nothing.
                Empresa vPg = vComponente.EmpresaGet("srv", "5432", "Npgsql", "ventas");
                Assert.Equal(10L, vPg.IdEmpresa);
                Assert.Null(vComponente.EmpresaGet("srv", "5433", "Npgsql", "ventas"));
                // true decrypts the stored key; false returns it as stored.
                Assert.Equal("clave", vComponente.EmpresaGetPassword(vPg, true));
                Assert.Equal(vClave, vComponente.EmpresaGetPassword(vPg, false));
                // Host and port parts come from the server and Servidor values. POSTGRES is held
                // in no attribute; company 10's provider is Npgsql.
                Assert.Equal(new[] { "srv:5432", "srv", "5432", "pg", "ventas", "dbl:1521", "dbl:1521", "dbl", "", "cli", "6.0", "POSTGRES", "V1", "adm" },
                    new[] { vComponente.EmpresaGetServidorBD(vPg), vComponente.EmpresaGetServidorBDSinPuerto(vPg), vComponente.EmpresaGetPuerto(vPg), vComponente.EmpresaGetUsuario(vPg),
                            vComponente.EmpresaGetBaseDeDatos(vPg), vComponente.EmpresaGetServidorPuertoDblink(vPg), vComponente.EmpresaGetServidorDblink(vPg), vComponente.GetServidorSinPuertoDblink(vPg),
                            vComponente.EmpresaGetPuertoDblink(vPg), vComponente.EmpresaGetDLLClienteDblink(vPg), vComponente.EmpresaGetVersionPSIGDblink(vPg), vComponente.EmpresaGetMotorPSIGDblink(vPg),
                            vComponente.EmpresaGetCodigoEmpresaGDblink(vPg), vComponente.EmpresaGetAdministradorDblink(vPg) });
                // Company 11 has no password attribute, which throws PsigException with Codigo
                // 200.
                Assert.Equal(200, Assert.Throws<PsigException>(() => vComponente.EmpresaGetPassword(vComponente.EmpresaGet(11), true)).Codigo);

                // The default order is by Descripcion. The overload takes a key selector, and
                // -IdEmpresa gives descending ids.
                Assert.Equal(new[] { "Genérica", "Odbc A", "Odbc B", "Pg" }, vComponente.EmpresaGetAll().Select(e => e.Descripcion).ToArray());
                Assert.Equal(new[] { 12L, 11L, 10L, 1L }, vComponente.EmpresaGetAll(e => -e.IdEmpresa).Select(e => e.IdEmpresa).ToArray());
                Assert.Equal(new[] { "Odbc A", "Odbc B", "Pg" }, vComponente.EmpresaGetAllNoGenericas().Select(e => e.Descripcion).ToArray());
                // Two companies share origin PSIG, but it is listed once.
                Assert.Equal(new[] { "PSIG" }, vComponente.GetAllEmpresasODBC().ToArray());
                Usuario vActuante = vComponente.EmpresaUsuarioGet(12, mActuante.IdUsuario).Usuario;
                // Only company 12, the one the user is linked to.
                Assert.Equal(new[] { "Odbc B" }, vComponente.EmpresaGetAll(vActuante).Select(e => e.Descripcion).ToArray());
                Assert.Equal(new[] { "Ventas" }, vComponente.EmpresaGetRoles(10).Select(r => r.NombreRol).ToArray());
                Assert.Equal("ventas", vComponente.EmpresaAtributoConexionGet(10, vPg.EmpresaAtributosConexion.Single(a => a.AtributosConexion.Nombre == "BaseDatos").IdAtributoConexion).Valor);
                // All ten names in the IN list matched catalog attributes, giving ten value rows,
                // all belonging to company 10.
                Assert.Equal(10, vComponente.GetAllValor().Count);
                Assert.Equal(new[] { "System.Data.SQLite" }, vComponente.ConexionGetAll().Select(c => c.Proveedor).ToArray());

                Empresa vOdbc = vComponente.EmpresaGet(11);
                vComponente.ObtenerConexionStringProveedor(vOdbc);
                // Company 11 has no Database value, so the built string ends right after Data
                // Source=.
                Assert.Equal("Data Source=", vOdbc.Conexion.ConexionString);
            }
            using (var vComponente = new ComponenteEmpresaAtributosConexion(ConnectionString))
            {
                long vIdBase = (long)Escalar("SELECT IdAtributoConexion FROM AtributosConexion WHERE Nombre = 'BaseDatos'");
                Assert.Equal("ventas", vComponente.EmpresaAtributosConexionGet(10, vIdBase).Valor);
                // Same lookup through ComponenteEmpresaAtributosConexion; company 11 has no such
                // row and gives null.
                Assert.Null(vComponente.EmpresaAtributosConexionGet(11, vIdBase));
            }
        }

        private List<Tuple<string, Exception>> Eliminar(long pIdEmpresa)
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Delete(vComponente.EmpresaGet(pIdEmpresa), vValidaciones, "Prueba");
            return vValidaciones;
        }

        [Fact]
        public void EliminarEmpresaSeRechazaConRolesOUsuariosYSinoBorraLoQueCuelga()
        {
            long vId = Alta(NuevaEmpresa("Norte", BaseEmpresa(true)));
            Ejecutar("INSERT INTO RolEmpresa (IdRolEmpresa, IdEmpresa, NombreRol) VALUES (7, " + vId + ", 'Ventas');");
            // A role in the company blocks deletion with message 7 formatted with description 402;
            // next, a user link gives message 7 formatted with 400.
            Assert.Equal(string.Format(SevenUtilidades.ConstantesEmpresa.GetDescripcion(7), Constantes.GetDescripcion(402)), Assert.Single(Eliminar(vId)).Item1);
            Ejecutar("DELETE FROM RolEmpresa; INSERT INTO EmpresaUsuario (IdEmpresa, IdUsuario, EmpresaPrincipal) VALUES (" + vId + ", " + mActuante.IdUsuario + ", 1);");
            Assert.Equal(string.Format(SevenUtilidades.ConstantesEmpresa.GetDescripcion(7), Constantes.GetDescripcion(400)), Assert.Single(Eliminar(vId)).Item1);
            Ejecutar("DELETE FROM EmpresaUsuario;");

            // With no roles or users left, the company gets an updater link and assignment, a
            // message type with its condition and value, generated messages with their values and
            // queues, a menu, a Padnom entry and a global parameter. The delete must remove all of
            // these.
            AgregarActualizador(vId, 1);
            string vDe = vId + ", ";
            Ejecutar("INSERT INTO ServidoresActualizadores (IdServidoresActualizadores, IP, NombreMaquina) VALUES (1, '10.0.0.1', 'srv');" +
                     "INSERT INTO EmpresaActualizador (IdEmpresa, IdActualizador, IdServidoresActualizadores, EstadoLogico, NotificacionCambioEstado) VALUES (" + vDe + "1, 1, 0, 0);" +
                     "INSERT INTO Condicion (IdCondicion, Codigo) VALUES (1, 'C');" +
                     "INSERT INTO TipoMensajeCanal (IdTipoMensajeCanal, IdTipoMensaje, IdEmpresa) VALUES (1, 1, " + vId + ");" +
                     "INSERT INTO TipoMensajeCanalCondicion (IdTipoMensajeCanalCondicion, IdTipoMensajeCanal, IdCondicion) VALUES (1, 1, 1);" +
                     "INSERT INTO TipoMensajeCanalCondicionValor (IdTipoMensajeCanalCondicion, Variable, Valor) VALUES (1, 'v', 'x');" +
                     "INSERT INTO MensajeGenerado (IdMensajeGenerado, IdEmpresa, IdCanal) VALUES (1, " + vDe + "1);" +
                     "INSERT INTO MensajeGeneradoValor (IdMensajeGenerado, IdCanalMetadata, Valor) VALUES (1, 1, 'x');" +
                     "INSERT INTO MensajeGeneradoCola (IdMensajeGenerado) VALUES (1);" +
                     "INSERT INTO MensajeGeneradoPsig (IdMensajeGeneradoPsig, IdEmpresa, IdSesion, IdUsuario, FechaHora) VALUES (1, " + vDe + "1, 1, '2026-01-01');" +
                     "INSERT INTO MensajeGeneradoPsigCola (IdMensajeGeneradoPsig) VALUES (1);" +
                     "INSERT INTO Menu (Codigo, IdEmpresa) VALUES ('M', " + vId + ");" +
                     "INSERT INTO Padnom (Codigo, IdEmpresa) VALUES ('P', " + vId + ");" +
                     "INSERT INTO ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, Valor) VALUES (1, " + vId + ", 'x');");
            Assert.Empty(Eliminar(vId));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Empresa" && m.Metodo == "Delete");
            // The table-wide counts work because company 1, seeded by SQL, has none of these rows;
            // a total of 0 means everything hanging off the deleted company went with it.
            Assert.Equal(0L, Escalar("SELECT (SELECT COUNT(*) FROM Empresa WHERE IdEmpresa = " + vId + ") + (SELECT COUNT(*) FROM EmpresaAtributosConexion) + (SELECT COUNT(*) FROM CanalEmpresa)" +
                                     " + (SELECT COUNT(*) FROM ActualizadorXEmpresa) + (SELECT COUNT(*) FROM EmpresaActualizador) + (SELECT COUNT(*) FROM TipoMensajeCanal) + (SELECT COUNT(*) FROM TipoMensajeCanalCondicion)" +
                                     " + (SELECT COUNT(*) FROM TipoMensajeCanalCondicionValor) + (SELECT COUNT(*) FROM MensajeGenerado) + (SELECT COUNT(*) FROM MensajeGeneradoValor) + (SELECT COUNT(*) FROM MensajeGeneradoCola)" +
                                     " + (SELECT COUNT(*) FROM MensajeGeneradoPsig) + (SELECT COUNT(*) FROM MensajeGeneradoPsigCola) + (SELECT COUNT(*) FROM Menu) + (SELECT COUNT(*) FROM Padnom) + (SELECT COUNT(*) FROM ParametroGlobalEmpresaUsuario)"));
        }

        [Fact]
        public void EliminarUnAtributoDeConexionDeLaEmpresa()
        {
            long vId = Alta(NuevaEmpresa("Norte", BaseEmpresa(true)));
            // Ids are passed as int; only the password row goes, and the Database value stays.
            using (var vComponente = Componente())
                vComponente.EmpresaAtributoConexionDelete((int)Atributo("password").IdAtributoConexion, (int)vId);
            Assert.Null(Valor(vId, "password"));
            Assert.NotNull(Valor(vId, "Database"));
        }

        [Fact]
        public void ExportarLosPermisosPendientesALaBaseDeLaEmpresa()
        {
            Empresa vEmpresa = NuevaEmpresa("Norte", BaseEmpresa(true));
            vEmpresa.TrabajaEnSeven = true;
            long vId = Alta(vEmpresa);
            // Pending log rows for user 5: two action grants with AccionLog 1, a data grant for
            // this company, and one for company 1, which must stay in the log.
            Ejecutar("INSERT INTO PermisoAccionSistemaLog (IdEmpresa, IdUsuario, IdAccionSistema, ControladorPsig, AccionPsig, CriterioAuthAccionSistema, AccionLog) VALUES " +
                     "(" + vId + ", 5, 1, 'Ventas', 'Ver', 1, 1), (" + vId + ", 5, 2, 'Ventas', 'Borrar', 1, 1);" +
                     "INSERT INTO PermisoDatoLog (IdEmpresa, IdUsuario, EntidadCodigo, Accion, Valor, IndiceAccion, CriterioAuthPositivo, AccionLog) VALUES " +
                     "(" + vId + ", 5, 'CLI', 'Ver', '$TODOS', 1, 1, 1), (1, 5, 'CLI', 'Ver', 'otra empresa', 1, 1, 1);");
            // The company database already holds Compras/Ver, and a log row with AccionLog 2 asks
            // for its removal.
            EscalarEmpresa("INSERT INTO permisoaccionsistemaexplotado (idusuario, idaccionsistema, controladorpsig, accionpsig, criterioauthaccion) VALUES (5, 3, 'Compras', 'Ver', 1)");
            Ejecutar("INSERT INTO PermisoAccionSistemaLog (IdEmpresa, IdUsuario, IdAccionSistema, ControladorPsig, AccionPsig, CriterioAuthAccionSistema, AccionLog) VALUES (" + vId + ", 5, 3, 'Compras', 'Ver', 0, 2);");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
            {
                Empresa vNorte = vComponente.EmpresaGet(vId);
                Assert.True(vComponente.ValidarSiHayParaExportar(vNorte));
                vComponente.ExportarPermisosAEmpresa(vNorte, true, true, vValidaciones);
                Assert.Empty(vValidaciones);
                // After the export, nothing is pending for this company.
                Assert.False(vComponente.ValidarSiHayParaExportar(vNorte));
            }
            // Ordering by accionpsig puts Borrar before Ver. Compras is gone, consistent with
            // AccionLog 1 adding and 2 removing.
            Assert.Equal("Ventas/Borrar,Ventas/Ver", EscalarEmpresa("SELECT group_concat(controladorpsig || '/' || accionpsig) FROM (SELECT * FROM permisoaccionsistemaexplotado ORDER BY accionpsig)"));
            Assert.Equal("CLI/Ver/$TODOS", EscalarEmpresa("SELECT group_concat(entidadcodigo || '/' || accion || '/' || valor) FROM permisodatoexplotado"));
            Assert.Equal(1L, Escalar("SELECT COUNT(*) FROM PermisoDatoLog WHERE IdEmpresa = 1"));

            // un alta y la baja del mismo permiso en un mismo envío: no queda.
            Ejecutar("INSERT INTO PermisoAccionSistemaLog (IdEmpresa, IdUsuario, IdAccionSistema, ControladorPsig, AccionPsig, CriterioAuthAccionSistema, AccionLog) VALUES " +
                     "(" + vId + ", 5, 4, 'Ventas', 'Anular', 1, 1), (" + vId + ", 5, 4, 'Ventas', 'Anular', 1, 2);" +
                     "INSERT INTO PermisoDatoLog (IdEmpresa, IdUsuario, EntidadCodigo, Accion, Valor, IndiceAccion, CriterioAuthPositivo, AccionLog) VALUES " +
                     "(" + vId + ", 5, 'CLI', 'Ver', 'C01', 1, 1, 1), (" + vId + ", 5, 'CLI', 'Ver', 'C01', 1, 1, 2);");
            using (var vComponente = Componente())
                vComponente.ExportarPermisosAEmpresa(vComponente.EmpresaGet(vId), true, true, vValidaciones);
            Assert.Empty(vValidaciones);
            // Counts are unchanged: two actions and one data grant.
            Assert.Equal(2L, EscalarEmpresa("SELECT COUNT(*) FROM permisoaccionsistemaexplotado"));
            Assert.Equal(1L, EscalarEmpresa("SELECT COUNT(*) FROM permisodatoexplotado"));
        }

        [Fact]
        public void PermisosDelUsuarioEnUnaEmpresaDesdeLaBaseDelSistema()
        {
            long vId = Alta(NuevaEmpresa("Norte", BaseEmpresa(true)));
            long vAna = NuevoUsuario("ANA");
            string vUsuEmp = vAna + ", " + vId;
            Ejecutar("INSERT INTO Entidad (IdEntidad, Codigo) VALUES (1, 'CLI'), (2, 'PRO');" +
                     "INSERT INTO AccionEntidad (IdAccionEntidad, IdEntidad, Accion, IndiceAccion) VALUES (1, 1, 'Ver', 1), (2, 1, 'Borrar', 2), (3, 2, 'Ver', 1);" +
                     "INSERT INTO RolEmpresa (IdRolEmpresa, IdEmpresa, NombreRol) VALUES (1, " + vId + ", 'Ventas');" +
                     "INSERT INTO RolEmpresaUsuario (IdUsuario, IdRolEmpresa, EsBase) VALUES (" + vAna + ", 1, 0);" +
                     "INSERT INTO AccionEntidadRolEmpresa (IdAccionEntidadRolEmpresa, IdRolEmpresa, IdAccionEntidad, CriterioAuthPositivo) VALUES (1, 1, 1, 1);" +
                     "INSERT INTO AccionEntidadRolEmpresaDato (IdAccionEntidadRolEmpresa, Valor, CriterioAuthPositivo) VALUES (1, 'A1', 0);" +
                     "INSERT INTO PermisoAccionSistemaExplotado (IdUsuario, IdEmpresa, IdAccionSistema, ControladorPsig, AccionPsig, CriterioAuthAccionSistema) VALUES (" + vUsuEmp + ", 0, '$AUSENCIA', '$AUSENCIA', 1);" +
                     "INSERT INTO PermisoDatoExplotado (IdUsuario, IdEmpresa, EntidadCodigo, Accion, Valor, IndiceAccion, CriterioAuthPositivo) VALUES (" + vUsuEmp + ", 'CLI', 'Ver', '$TODOS', 1, 1);");
            using (var vComponente = Componente())
            {
                // Only CLI, the entity on which the user's role grants something.
                Assert.Equal(new[] { "CLI" }, vComponente.ObtenerListaEntidadesUsuarioEmpresa(vAna, vId).Select(e => e.Codigo).ToArray());
                // For value A1, the role shows Ver denied by its data exception and Borrar with no
                // grant (empty third part); for another value, Ver is allowed.
                Assert.Equal(new[] { "Ventas/Ver/False", "Ventas/Borrar/" }, vComponente.ObtenerDetallesDePermisosSobreUnDato(vId, vAna, 1, "A1").Select(t => t.Item1.NombreRol + "/" + t.Item2 + "/" + t.Item3).ToArray());
                Assert.Equal("Ventas/Ver/True", vComponente.ObtenerDetallesDePermisosSobreUnDato(vId, vAna, 1, "B2").Select(t => t.Item1.NombreRol + "/" + t.Item2 + "/" + t.Item3).First());

                var vPermisos = vComponente.ObtenerPermisosUsuario(vAna, vComponente.EmpresaGet(vId), -1);
                Assert.Equal(new[] { "Ventas/Ver/True" }, vPermisos.Item1.Select(p => p.ControladorPsig + "/" + p.AccionPsig + "/" + p.CriterioAuthAccionSistema).ToArray());
                Assert.Equal(new[] { "$TODOS/True", "A1/True" }, vPermisos.Item2.Select(p => p.Valor + "/" + p.CriterioAuthPositivo).ToArray());
                Assert.Equal("CLI", vPermisos.Item4.Codigo);
            }
        }

        [Fact]
        public void CambiarLaInstalacionQuitaLosUsuariosQueNoEstanEnLaNueva()
        {
            string vBase = BaseEmpresa(true);
            long vId = Alta(NuevaEmpresa("Norte", vBase));
            long vAna = NuevoUsuario("ANA");
            AgregarUsuario(vId, vAna);
            AgregarUsuario(vId, mActuante.IdUsuario);
            // Installation 2 contains only the acting user.
            Ejecutar("INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (2, 'Otra', 1); INSERT INTO InstalacionUsuario (IdInstalacion, IdUsuario) VALUES (2, " + mActuante.IdUsuario + ");");

            Empresa vCambio = NuevaEmpresa("Norte", vBase, "******");
            vCambio.IdEmpresa = vId;
            vCambio.IdInstalacion = 2;
            Assert.Empty(Modificar(vCambio, "Entidad"));
            Assert.Equal(2L, Escalar("SELECT IdInstalacion FROM Empresa WHERE IdEmpresa = " + vId));
            // group_concat yields text, so the id is compared as a string: only the acting user
            // stays linked, and the other user's exploded rows are gone.
            Assert.Equal(mActuante.IdUsuario.ToString(), Escalar("SELECT group_concat(IdUsuario) FROM EmpresaUsuario"));
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM PermisoAccionSistemaExplotado WHERE IdUsuario = " + vAna));
        }

        /// <summary>
        /// Because the class re-declares IDisposable, this public method is the Dispose xUnit
        /// calls. base.Dispose clears the pools before the company files are removed.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            foreach (string vBase in mBases)
                File.Delete(vBase);
        }
    }

    /// <summary>
    /// Tests for the connection-attribute catalog seeded by the schema script, which includes
    /// Database and password.
    /// </summary>
    public class AtributosConexionTests : BaseDeDatos
    {
        private ComponenteAtributosConexion Componente()
        {
            return new ComponenteAtributosConexion(ConnectionString) { Notificacion = Notificacion };
        }

        [Fact]
        public void LeerElCatalogoDeAtributos()
        {
            using (var vComponente = Componente())
            {
                Assert.Contains("Database", vComponente.AtributosConexionGetAllNombre());
                // Lookup by name ignores case: PASSWORD finds the password attribute, which is
                // flagged encrypted.
                AtributosConexion vClave = vComponente.AtributosConexionGet("PASSWORD");
                Assert.True(vClave.Encriptado);
                Assert.Equal("password", vComponente.AtributosConexionGet(vClave.IdAtributoConexion).Nombre);
                // Ids are cast to int for this check, and 999 is not in the catalog.
                Assert.True(vComponente.AtributoConexionExiste((int)vClave.IdAtributoConexion));
                Assert.False(vComponente.AtributoConexionExiste(999));
                var vIds = vComponente.AtributosConexionGetAll().Select(a => a.IdAtributoConexion).ToList();
                // AtributosConexionGetAll returns the attributes ordered by id.
                Assert.Equal(vIds.OrderBy(i => i), vIds);
            }
        }

        [Fact]
        public void AltaModificacionYBajaDeUnAtributoYRechazoSiUnaEmpresaLoUsa()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            long vId;
            // The attribute is inserted, then renamed and marked encrypted; the stored row reads
            // host/1 because Encriptado is kept as 1.
            using (var vComponente = Componente())
                vId = vComponente.Insert(new AtributosConexion { Nombre = "server", Tipo = 1 }, vValidaciones, "Prueba").IdAtributoConexion;
            using (var vComponente = Componente())
                vComponente.Update(new AtributosConexion { IdAtributoConexion = vId, Nombre = "host", Tipo = 1, Encriptado = true }, vValidaciones, "Entidad");
            Assert.Empty(vValidaciones);
            Assert.Equal("host/1", Escalar("SELECT Nombre || '/' || Encriptado FROM AtributosConexion WHERE IdAtributoConexion = " + vId));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "AtributosConexion" && m.Metodo == "Update");

            // Once company 1 uses the attribute, Delete throws PsigException with Codigo 313
            // instead of adding a validation; after that use is removed, the delete succeeds.
            Ejecutar("INSERT INTO EmpresaAtributosConexion (IdEmpresa, IdAtributoConexion, Valor) VALUES (1, " + vId + ", 'x');");
            using (var vComponente = Componente())
                Assert.Equal(313, Assert.Throws<PsigException>(() => vComponente.Delete(vComponente.AtributosConexionGet(vId), vValidaciones, "Prueba")).Codigo);
            Ejecutar("DELETE FROM EmpresaAtributosConexion;");
            using (var vComponente = Componente())
                vComponente.Delete(vComponente.AtributosConexionGet(vId), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM AtributosConexion WHERE IdAtributoConexion = " + vId));
        }
    }

    /// <summary>
    /// Server catalog: insert, lookups, a version-checked update and delete.
    /// </summary>
    public class ServidoresTests : BaseDeDatos
    {
        private ComponenteServidores Componente()
        {
            return new ComponenteServidores(ConnectionString) { Notificacion = Notificacion };
        }

        [Fact]
        public void AltaLecturaModificacionYBajaDeServidores()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            long vId;
            using (var vComponente = Componente())
                vId = vComponente.Insert(new ServidoresActualizadores { IP = "10.0.0.1", NombreMaquina = "srv uno" }, vValidaciones, "Prueba").IdServidoresActualizadores;
            Assert.Empty(vValidaciones);
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "ServidoresActualizadores" && m.Metodo == "Insert");
            using (var vComponente = Componente())
            {
                Assert.Equal("srv uno", vComponente.ServidorGet(vId).NombreMaquina);
                Assert.Equal(vId, vComponente.ServidorGetIP("10.0.0.1").IdServidoresActualizadores);
                // Besides id and IP, a server is found by its IP and machine name joined with " -
                // "; the match is expected even though the stored name has a space the lookup text
                // lacks.
                Assert.Equal(vId, vComponente.ServidorGetIpMaq("10.0.0.1 - srvuno").IdServidoresActualizadores);
                Assert.Single(vComponente.ServidoresGetAll());
            }

            using (var vComponente = Componente())
                vComponente.Update(new ServidoresActualizadores { IdServidoresActualizadores = vId, IP = "10.0.0.2", NombreMaquina = "srv" }, vValidaciones, "Entidad");
            Assert.Empty(vValidaciones);
            // The first update moved the row to version 1. This one still carries 0, so it is
            // rejected with message 9 of the server constants and the earlier IP stays.
            using (var vComponente = Componente())
                vComponente.Update(new ServidoresActualizadores { IdServidoresActualizadores = vId, IP = "10.0.0.3", NombreMaquina = "srv" }, vValidaciones, "Entidad");
            Assert.Equal(SevenUtilidades.ConstantesServidoresActualizadores.GetDescripcion(9), Assert.Single(vValidaciones).Item1);
            Assert.Equal("10.0.0.2/1", Escalar("SELECT IP || '/' || VersionFila FROM ServidoresActualizadores"));

            vValidaciones.Clear();
            // The list is cleared so that the delete's result stands on its own.
            using (var vComponente = Componente())
                vComponente.Delete(vComponente.ServidorGet(vId), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Equal(0L, Escalar("SELECT COUNT(*) FROM ServidoresActualizadores"));
        }
    }
}
