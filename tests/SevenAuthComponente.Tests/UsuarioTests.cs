using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SevenAuthComponente.TipoRetornoNegocio;
using SevenDatos;
using UtilesGenerales.Encriptar;
using UtilesGenerales.Excepciones;
using Xunit;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Usuarios: una instalación (1) con su empresa genérica (1), la empresa Norte (2, sin Seven) y la empresa Sur
    /// (3, trabaja en Seven, con su base de datos SQLite), el usuario SYSTEM (id 1, el que actúa) y $ACTU (id 2).
    /// </summary>
    public class UsuarioTests : BaseDeDatos, IDisposable
    {
        private readonly string mArchivoSur = "sur-" + Guid.NewGuid().ToString("N") + ".db";
        private readonly string mConexionSur;
        private static readonly CEncriptador Encriptador = new CEncriptador();

        public UsuarioTests()
        {
            mConexionSur = "Data Source=" + Path.Combine(Path.GetDirectoryName(Archivo), mArchivoSur) + ";Pooling=True";
            Ejecutar("INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (1, 'Central', 1);" +
                     "INSERT INTO Empresa (IdEmpresa, Descripcion, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion, Proveedor, DirectorioPsig, NombreBiblioteca, UNCPsig) VALUES " +
                     "(1, 'Genérica', 0, 0, 0, 0, 1, NULL, NULL, NULL, NULL), (2, 'Norte', 1, 0, 1, 0, 1, 'System.Data.SQLite', 'C:\\Norte', 'NORLIB', '\\\\srv\\norte'), (3, 'Sur', 0, 0, 1, 1, 1, 'System.Data.SQLite', 'C:\\Sur', 'SURLIB', NULL);" +
                     "INSERT INTO EmpresaAtributosConexion SELECT 3, IdAtributoConexion, '" + mArchivoSur + "' FROM AtributosConexion WHERE Nombre = 'Database';" +
                     "INSERT INTO EmpresaAtributosConexion SELECT 2, IdAtributoConexion, 'PSIG71' FROM AtributosConexion WHERE Nombre = 'VERSION_PSIG';" +
                     "INSERT INTO EmpresaAtributosConexion SELECT 2, IdAtributoConexion, 'norte' FROM AtributosConexion WHERE Nombre = 'user id';" +
                     "INSERT INTO EmpresaAtributosConexion SELECT 2, IdAtributoConexion, '" + Encriptador.Encrypt("secreta") + "' FROM AtributosConexion WHERE Nombre = 'password';" +
                     "INSERT INTO Usuario (IdUsuario, UsuarioPsig, Nombre, Apellido, Email, Password, Cultura, Rol, EstadoRegistracion, FechaRegistro, FechaPassword, IntentosLoginRealizados) VALUES " +
                     "(1, 'SYSTEM', 'Sistema', 'Seven', 'system@seven.uy', '" + Encriptador.Encrypt("123") + "', 'ES', 0, 1, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 0), " +
                     "(2, '$ACTU', 'Actualizador', 'Seven', 'actu@seven.uy', '" + Encriptador.Encrypt("x") + "', 'ES', 0, 1, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 0);");
            using (var vConexion = new System.Data.SQLite.SQLiteConnection(mConexionSur))
            {
                vConexion.Open();
                using (var vComando = new System.Data.SQLite.SQLiteCommand(new StreamReader(typeof(PSIGDatos.PsigEntities).Assembly.GetManifestResourceStream("PSIGDatos.PsigEmpresa.sql")).ReadToEnd(), vConexion))
                    vComando.ExecuteNonQuery();
            }
        }

        public new void Dispose()
        {
            base.Dispose();
            File.Delete(Path.Combine(Path.GetDirectoryName(Archivo), mArchivoSur));
        }

        private ComponenteUsuario Componente()
        {
            var vComponente = new ComponenteUsuario(ConnectionString) { Notificacion = Notificacion };
            vComponente.Usuario = vComponente.UsuarioGet(1);
            return vComponente;
        }

        private static Usuario NuevoUsuario(string pUsuarioPsig, params long[] pEmpresas)
        {
            var vUsuario = new Usuario { UsuarioPsig = " " + pUsuarioPsig + " ", Nombre = "Ana", Apellido = "Pérez", Email = " " + pUsuarioPsig.ToUpper() + "@Correo.UY", Password = "Clave1", Cultura = "ES", FechaRegistro = DateTime.Now, FechaPassword = DateTime.Now };
            vUsuario.InstalacionUsuario.Add(new InstalacionUsuario { IdInstalacion = 1 });
            foreach (long vEmpresa in pEmpresas)
                vUsuario.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = vEmpresa, EmpresaPrincipal = vEmpresa == pEmpresas[0], ComAutoExec = "AUTO" + vEmpresa });
            return vUsuario;
        }

        private long Crear(string pUsuarioPsig, params long[] pEmpresas)
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
            {
                var vUsuario = vComponente.Insert(NuevoUsuario(pUsuarioPsig, pEmpresas), vValidaciones, "Prueba");
                Assert.Empty(vValidaciones);
                return vUsuario.IdUsuario;
            }
        }

        /// <summary>Un usuario escrito en la base (estado 1: registrado), con sus empresas (la primera, principal) e instalación 1.</summary>
        private long Fila(string pUsuarioPsig, string pClave = "Clave1", short pEstado = 1, string pFechaPassword = "2020-01-01 00:00:00", params long[] pEmpresas)
        {
            long vId = (long)Escalar("INSERT INTO Usuario (UsuarioPsig, Nombre, Apellido, Email, Password, Cultura, Tema, Hash, Rol, EstadoRegistracion, FechaRegistro, FechaPassword, IntentosLoginRealizados, VersionFila) VALUES ('" +
                pUsuarioPsig + "', 'Nom" + pUsuarioPsig + "', 'Ape" + pUsuarioPsig + "', '" + pUsuarioPsig + "@correo.uy', '" + Encriptador.Encrypt(pClave) + "', 'ES', 'claro', 'hash-" + pUsuarioPsig + "', 0, " + pEstado + ", '" +
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "', '" + pFechaPassword + "', 0, 3); SELECT last_insert_rowid();");
            Ejecutar("INSERT INTO InstalacionUsuario VALUES (1, " + vId + ");");
            foreach (long vEmpresa in pEmpresas)
                Ejecutar("INSERT INTO EmpresaUsuario (IdEmpresa, IdUsuario, EmpresaPrincipal, ComAutoExec) VALUES (" + vEmpresa + ", " + vId + ", " + (vEmpresa == pEmpresas[0] ? 1 : 0) + ", NULL);");
            return vId;
        }

        private long Contar(string pTabla, string pCondicion)
        {
            return (long)Escalar("SELECT COUNT(*) FROM " + pTabla + " WHERE " + pCondicion);
        }

        private long ContarSur(string pTabla, string pCondicion)
        {
            using (var vConexion = new System.Data.SQLite.SQLiteConnection(mConexionSur))
            {
                vConexion.Open();
                using (var vComando = new System.Data.SQLite.SQLiteCommand("SELECT COUNT(*) FROM " + pTabla + " WHERE " + pCondicion, vConexion))
                    return (long)vComando.ExecuteScalar();
            }
        }

        [Fact]
        public void CrearUnUsuario()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            long vId;
            using (var vComponente = Componente())
            {
                var vUsuario = NuevoUsuario("ana", 2, 3);
                var vError = Record.Exception(() => vComponente.Insert(vUsuario, vValidaciones, "Prueba"));
                vId = vUsuario.IdUsuario;
                Assert.Equal(358, Assert.IsType<PeltezoException>(vError).Codigo);
            }
            Assert.Empty(vValidaciones);
            Assert.Equal("ana|ana@correo.uy|1", Escalar("SELECT UsuarioPsig || '|' || Email || '|' || EstadoRegistracion FROM Usuario WHERE IdUsuario = " + vId));
            Assert.Equal(Encriptador.Encrypt("Clave1"), Escalar("SELECT Password FROM Usuario WHERE IdUsuario = " + vId));
            Assert.Equal(1, Contar("InstalacionUsuario", "IdUsuario = " + vId));
            Assert.Equal(2, Contar("EmpresaUsuario", "IdUsuario = " + vId));
            // Norte (sin Seven): el peso de ausencia en la base del sistema, con el criterio de la empresa.
            Assert.Equal(1, Contar("PermisoAccionSistemaExplotado", "IdUsuario = " + vId + " AND IdEmpresa = 2 AND ControladorPsig = '$AUSENCIA' AND CriterioAuthAccionSistema = 1"));
            // Sur (trabaja en Seven): exportado a la base de la empresa, el registro de cambios vaciado y el semáforo liberado.
            Assert.Equal(1, ContarSur("permisoaccionsistemaexplotado", "idusuario = " + vId + " AND controladorpsig = '$AUSENCIA' AND criterioauthaccion = 0"));
            Assert.Equal(0, Contar("PermisoAccionSistemaLog", "1"));
            Assert.Equal(0, Contar("Semaforo", "1"));
        }

        [Fact]
        public void CrearRechazaCorreoInvalidoYUsuarioRepetido()
        {
            Fila("ana");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
            {
                var vUsuario = NuevoUsuario("ANA", 2);
                vComponente.Insert(vUsuario, vValidaciones, "Prueba");
                Assert.Single(vValidaciones);
                vValidaciones.Clear();
                vUsuario = NuevoUsuario("beto", 2);
                vUsuario.Email = "beto-sin-arroba";
                vComponente.Insert(vUsuario, vValidaciones, "Prueba");
                Assert.Single(vValidaciones);
            }
            Assert.Equal(1, Contar("Usuario", "UsuarioPsig IN ('ana', 'beto')"));
            Assert.Empty(Notificacion.Recibidas);
        }

        [Fact]
        public void ModificarUnUsuario()
        {
            long vId = Fila("ana", pEmpresas: 2);
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
            {
                var vUsuario = new Usuario(vId, "Ana.Nueva@Correo.uy", "Ana María", "Pérez", "EN", DateTime.Now, DateTime.Now, 1, 5, "ana", "hash-ana", 3);
                vComponente.Update(vUsuario, vValidaciones, "Entidad");
            }
            Assert.Empty(vValidaciones);
            Assert.Equal("ana.nueva@correo.uy|Ana María|EN|5|4", Escalar("SELECT Email || '|' || Nombre || '|' || Cultura || '|' || Rol || '|' || VersionFila FROM Usuario WHERE IdUsuario = " + vId));
            Assert.Equal(Encriptador.Encrypt("Clave1"), Escalar("SELECT Password FROM Usuario WHERE IdUsuario = " + vId));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Usuario" && m.Metodo == "Update");
            // versión de fila vencida: 9; el usuario SYSTEM no se modifica: 49.
            using (var vComponente = Componente())
                vComponente.Update(new Usuario(vId, "x@correo.uy", "X", "Y", "ES", DateTime.Now, DateTime.Now, 1, 0, "ana", null, 3), vValidaciones, "Entidad");
            Assert.Equal(SevenUtilidades.ConstantesUsuario.GetDescripcion(9), Assert.Single(vValidaciones).Item1);
            using (var vComponente = Componente())
                Assert.Equal(49, Assert.Throws<PsigException>(() => vComponente.Update(new Usuario(1, "s@correo.uy", "S", "S", "ES", DateTime.Now, DateTime.Now, 1, 0, "SYSTEM", null, 0), new List<Tuple<string, Exception>>(), "Entidad")).Codigo);
            Assert.Equal("Ana María", Escalar("SELECT Nombre FROM Usuario WHERE IdUsuario = " + vId));
        }

        [Fact]
        public void ModificarUnUsuarioDesdeElPsig()
        {
            long vId = Fila("ana", pEmpresas: 2);
            using (var vComponente = Componente())
                vComponente.UpdateUsuario(vId, new GenericClases.PSIGUsuario { Email = "ANA@psig.uy", Nombre = "Ana", Apellido = "Gómez", UsuarioPsig = "ana", Cultura = "PT", RolAdministracion = 20 });
            Assert.Equal("ana@psig.uy|Gómez|PT|20|4", Escalar("SELECT Email || '|' || Apellido || '|' || Cultura || '|' || Rol || '|' || VersionFila FROM Usuario WHERE IdUsuario = " + vId));
            using (var vComponente = Componente())
                Assert.True(vComponente.ExisteUsuariosParaMantPA());
        }

        [Fact]
        public void CambiarTemaYCultura()
        {
            long vId = Fila("ana");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Update(new Usuario { UsuarioPsig = "ana", Tema = "oscuro" }, vValidaciones, "TemaCultura");
            Assert.Empty(vValidaciones);
            Assert.Equal("oscuro|ES|4", Escalar("SELECT Tema || '|' || Cultura || '|' || VersionFila FROM Usuario WHERE IdUsuario = " + vId));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Usuario" && m.Metodo == "Update");
        }

        [Fact]
        public void ActivarUnUsuario()
        {
            long vId = Fila("ana", pEstado: 0);
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Update(new Usuario { UsuarioPsig = "ana" }, vValidaciones, "ActivarUsuario");
            Assert.Empty(vValidaciones);
            Assert.Equal("1|", Escalar("SELECT EstadoRegistracion || '|' || IFNULL(Hash, '') FROM Usuario WHERE IdUsuario = " + vId));
            // ya activo: 10; no existe: la validación del manejador; plazo de activación vencido: 11.
            Ejecutar("INSERT INTO Usuario (UsuarioPsig, Email, Rol, EstadoRegistracion, FechaRegistro, FechaPassword, IntentosLoginRealizados) VALUES ('viejo', 'v@correo.uy', 0, 0, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 0);");
            foreach (var vCaso in new[] { Tuple.Create("ana", SevenUtilidades.ConstantesUsuario.GetDescripcion(10)), Tuple.Create("nadie", UtilesGenerales.Constantes.GetDescripcion(122)), Tuple.Create("viejo", SevenUtilidades.ConstantesUsuario.GetDescripcion(11)) })
            {
                vValidaciones = new List<Tuple<string, Exception>>();
                using (var vComponente = Componente())
                    vComponente.Update(new Usuario { UsuarioPsig = vCaso.Item1 }, vValidaciones, "ActivarUsuario");
                Assert.Equal(vCaso.Item2, Assert.Single(vValidaciones).Item1);
            }
            Assert.Equal(0L, Escalar("SELECT EstadoRegistracion FROM Usuario WHERE UsuarioPsig = 'viejo'"));
        }

        [Fact]
        public void AgregarEmpresasAUnUsuario()
        {
            long vId = Fila("ana");
            var vUsuario = new Usuario { IdUsuario = vId, UsuarioPsig = "ana" };
            vUsuario.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = 2, ComAutoExec = "AUTO2" });
            vUsuario.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = 3 });
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Update(vUsuario, vValidaciones, "AgregarEmpresa");
            Assert.Empty(vValidaciones);
            Assert.Equal("2:1:AUTO2,3:0:", Escalar("SELECT GROUP_CONCAT(IdEmpresa || ':' || EmpresaPrincipal || ':' || IFNULL(ComAutoExec, '')) FROM (SELECT * FROM EmpresaUsuario WHERE IdUsuario = " + vId + " ORDER BY IdEmpresa)"));
            Assert.Equal(1, Contar("PermisoAccionSistemaExplotado", "IdUsuario = " + vId + " AND IdEmpresa = 2 AND ControladorPsig = '$AUSENCIA'"));
            Assert.Equal(1, ContarSur("permisoaccionsistemaexplotado", "idusuario = " + vId + " AND controladorpsig = '$AUSENCIA'"));
            Assert.Equal(0, Contar("Semaforo", "1"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "EmpresaUsuario" && m.Metodo == "Insert");
        }

        [Fact]
        public void AgregarUnRolEmpresaAUnUsuario()
        {
            long vId = Fila("ana", pEmpresas: 2);
            Ejecutar("INSERT INTO AccionSistema (IdAccionSistema, Concepto, ControladorPsig, AccionPsig, AccionGeneral, AccionLinea, AccionMarca, AccionToolBar, AccionMenu) VALUES (10, 'Clientes', 'Clientes', 'Ver', 0, 0, 0, 0, 0);" +
                     "INSERT INTO RolEmpresa (IdRolEmpresa, IdEmpresa, NombreRol) VALUES (7, 2, 'Vendedor');" +
                     "INSERT INTO RolEmpresaAccionSistema (IdRolEmpresa, IdAccionSistema, CriterioAuthAccionSistema) VALUES (7, 10, 1);");
            var vUsuario = new Usuario { IdUsuario = vId, UsuarioPsig = "ana" };
            vUsuario.RolEmpresaUsuario.Add(new RolEmpresaUsuario { IdUsuario = vId, IdRolEmpresa = 7, EsBase = true, MotivoCreate = "Alta" });
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Update(vUsuario, vValidaciones, "AgregarUsuarioRolEmpresa");
            Assert.Empty(vValidaciones);
            Assert.Equal(1, Contar("RolEmpresaUsuario", "IdUsuario = " + vId + " AND IdRolEmpresa = 7 AND EsBase = 1"));
            Assert.Equal(1, Contar("PermisoAccionSistemaExplotado", "IdUsuario = " + vId + " AND IdEmpresa = 2 AND ControladorPsig = 'Clientes' AND AccionPsig = 'Ver' AND CriterioAuthAccionSistema = 1"));
            using (var vComponente = Componente())
            {
                Assert.Equal(new long[] { 7 }, vComponente.UsuarioGetEmpresaRol(vId, 2).Select(r => r.IdRolEmpresa).ToArray());
                Assert.Empty(vComponente.UsuarioGetEmpresaRol(vId, 3));
                Assert.Equal(new[] { vId }, vComponente.GetUsuariosEmpresaRol(7, 2).ToArray());
                Assert.True(vComponente.UsuarioGetRolEmpresaUsuario(7, vId).EsBase);
                Assert.Null(vComponente.UsuarioGetRolEmpresaUsuario(7, 1));
            }
        }

        [Fact]
        public void AgregarUnaInstalacionAUnUsuario()
        {
            long vId = Fila("ana");
            Ejecutar("INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (2, 'Sucursal', 1);");
            var vUsuario = new Usuario { IdUsuario = vId, UsuarioPsig = "ana" };
            vUsuario.InstalacionUsuario.Add(new InstalacionUsuario { IdInstalacion = 2 });
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Update(vUsuario, vValidaciones, "AgregarInstalacion");
            Assert.Empty(vValidaciones);
            Assert.Equal(2, Contar("InstalacionUsuario", "IdUsuario = " + vId));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "InstalacionUsuario" && m.Metodo == "Insert");
        }

        [Fact]
        public void EliminarUnUsuario()
        {
            long vId = Fila("ana", pEmpresas: new long[] { 2, 3 });
            Ejecutar("INSERT INTO PermisoAccionSistemaExplotado (IdEmpresa, IdUsuario, IdAccionSistema, ControladorPsig, AccionPsig, CriterioAuthAccionSistema) VALUES (2, " + vId + ", 0, '$AUSENCIA', '$AUSENCIA', 1);" +
                     "INSERT INTO PermisoDatoExplotado (IdEmpresa, IdUsuario, EntidadCodigo, Accion, Valor, IndiceAccion, CriterioAuthPositivo) VALUES (2, " + vId + ", '$AUSENCIA', '$AUSENCIA', '$AUSENCIA', 0, 1);");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = Componente())
                vComponente.Delete(vComponente.UsuarioGet(vId), vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Equal(0, Contar("Usuario", "IdUsuario = " + vId));
            Assert.Equal("ana|" + Encriptador.Encrypt("Clave1"), Escalar("SELECT UsuarioPsig || '|' || Password FROM UsuariosEliminados WHERE IdUsuario = " + vId));
            Assert.Equal(0, Contar("EmpresaUsuario", "IdUsuario = " + vId) + Contar("InstalacionUsuario", "IdUsuario = " + vId));
            Assert.Equal(0, Contar("PermisoAccionSistemaExplotado", "IdUsuario = " + vId) + Contar("PermisoDatoExplotado", "IdUsuario = " + vId));
            Assert.Equal(0, Contar("Semaforo", "1") + Contar("PermisoAccionSistemaLog", "1"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "Usuario" && m.Metodo == "Delete");
            using (var vComponente = Componente())
            {
                Assert.Equal(vId, vComponente.UsuarioObtenerId("ana"));
                Assert.Equal("ana", vComponente.UsuarioObtenerUsuarioPsig(vId));
                Assert.Equal(1L, vComponente.UsuarioObtenerId("SYSTEM"));
                Assert.Equal("$ACTU", vComponente.UsuarioObtenerUsuarioPsig(2));
            }
            // SYSTEM no se elimina: 51, que llega dentro del error del proceso (200) con el que se liberan los semáforos.
            using (var vComponente = Componente())
            {
                var vError = Assert.Throws<PsigException>(() => vComponente.Delete(vComponente.UsuarioGet(1), new List<Tuple<string, Exception>>(), "Prueba"));
                Assert.Equal(51, ((PsigException)vError.InnerException).Codigo);
            }
            Assert.Equal(0, Contar("Semaforo", "1"));
            Assert.Equal(1, Contar("Usuario", "IdUsuario = 1"));
        }

        [Fact]
        public void ElArchivoDeUsuariosEliminados()
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vComponente = new ComponenteUsuariosEliminados(ConnectionString) { Notificacion = Notificacion })
            {
                foreach (var vNombre in new[] { "zoe", "beto", "SYSTEM" })
                    vComponente.Insert(new UsuariosEliminados { IdUsuario = 100 + vNombre.Length, UsuarioPsig = vNombre, Nombre = "N" + vNombre, Apellido = "A", Email = vNombre + "@correo.uy", FechaRegistro = DateTime.Now, FechaPassword = DateTime.Now }, vValidaciones, "Prueba");
            }
            Assert.Empty(vValidaciones);
            using (var vComponente = new ComponenteUsuariosEliminados(ConnectionString) { Notificacion = Notificacion })
            {
                Assert.Equal("zoe", vComponente.UsuarioEliminadoGet(103).UsuarioPsig);
                Assert.Equal(104L, vComponente.UsuarioEliminadoGet("beto").IdUsuario);
                Assert.Null(vComponente.UsuarioEliminadoGet("nadie"));
                Assert.Equal(new[] { "beto", "zoe" }, vComponente.UsuariosEliminadosGetAll().Select(u => u.UsuarioPsig).ToArray());
                Assert.Equal(new[] { "zoe" }, vComponente.UsuariosEliminadosGetAll("ZO").Select(u => u.UsuarioPsig).ToArray());
                vComponente.Delete(vComponente.UsuarioEliminadoGet(103), vValidaciones, "Prueba");
            }
            Assert.Empty(vValidaciones);
            Assert.Equal(0, Contar("UsuariosEliminados", "IdUsuario = 103"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "UsuariosEliminados" && m.Metodo == "Delete");
        }
    }
}
