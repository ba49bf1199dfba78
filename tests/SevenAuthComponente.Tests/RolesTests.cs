/*
 * Tests for the company role components and the permission explosion that follows each change. The
 * constructor builds a second SQLite file from the embedded PsigEmpresa.sql script and seeds the
 * central database with three companies, three users, two system actions and two entities. Company
 * 2 is flagged TrabajaEnSeven and its Database attribute names that file, so its exploded
 * permissions are expected there rather than in the central tables. Helpers create roles, change
 * members through RolEmpresa.Update with a constant that picks the operation, maintain role
 * actions, and dump any table as sorted, colon-joined strings. The tests compare those dumps with
 * the expected explosion rows and check the semaphore that blocks a second explosion of the same
 * company.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using SevenDatos;
using SevenUtilidades.AuthComponente;
using UtilesGenerales.Excepciones;
using Xunit;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Roles de empresa, sus miembros, sus acciones del sistema y la explosión de permisos.
    /// Empresa 0: la genérica; 1: no trabaja en Seven; 2: trabaja en Seven (su base es ArchivoEmpresa).
    /// Usuarios 1 (Ana, quien opera), 2 (Beto) y 3 (Caro), en las empresas 1 y 2.
    /// </summary>
    public class RolesTests : BaseDeDatos, IDisposable
    {
        /// <summary>
        /// Path of the company-2 database: the central Archivo path with its extension replaced by
        /// .empresa.db.
        /// </summary>
        protected readonly string ArchivoEmpresa;

        public RolesTests()
        {
            // The script is read from the assembly that holds PsigEntities and is run as one
            // command batch. Opening the SQLite connection creates the file if it is absent.
            ArchivoEmpresa = Path.ChangeExtension(Archivo, ".empresa.db");
            using (var vConexion = new SQLiteConnection("Data Source=" + ArchivoEmpresa))
            using (var vRecurso = new StreamReader(typeof(PSIGDatos.PsigEntities).Assembly.GetManifestResourceStream("PSIGDatos.PsigEmpresa.sql")))
            {
                vConexion.Open();
                using (var vComando = new SQLiteCommand(vRecurso.ReadToEnd(), vConexion))
                    vComando.ExecuteNonQuery();
            }
            // Company 0 is the installation's generic company. CriterioAnteAusencia is 0 in all
            // three companies, and CriterioAnteContradiccion is 1 only in company 0, so absence
            // rows read 0 and contradictions in company 1 resolve to deny. System action 1 has
            // AccionPsig Alta and action 2 has Anular. Entity action 1 is CLIENTE Ver, 2 is
            // CLIENTE Modificar and 3 is DEPOSITO Ver.
            Ejecutar(@"INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (1, 'Inst', 0);
INSERT INTO Empresa (IdEmpresa, Descripcion, Proveedor, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion) VALUES
 (0, 'Genérica', 'System.Data.SQLite', 0, 1, 1, 0, 1), (1, 'Uno', 'System.Data.SQLite', 0, 0, 1, 0, 1), (2, 'Dos', 'System.Data.SQLite', 0, 0, 1, 1, 1);
INSERT INTO EmpresaAtributosConexion (IdEmpresa, IdAtributoConexion, Valor) SELECT 2, IdAtributoConexion, '" + Path.GetFileName(ArchivoEmpresa) + @"' FROM AtributosConexion WHERE Nombre = 'Database';
INSERT INTO Usuario (IdUsuario, Nombre, Apellido, Email, UsuarioPsig, Rol, EstadoRegistracion, FechaRegistro, FechaPassword, IntentosLoginRealizados) VALUES
 (1, 'Ana', 'Alba', 'ana@x.com', 'ANA', 0, 0, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 0),
 (2, 'Beto', 'Bravo', 'beto@x.com', 'BETO', 0, 0, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 0),
 (3, 'Caro', 'Cruz', 'caro@x.com', 'CARO', 0, 0, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 0);
INSERT INTO EmpresaUsuario (IdEmpresa, IdUsuario, EmpresaPrincipal) VALUES (1, 1, 1), (1, 2, 1), (1, 3, 1), (2, 1, 0), (2, 2, 0), (2, 3, 0);
INSERT INTO AccionSistema (IdAccionSistema, Concepto, ControladorPsig, AccionPsig, Descripcion, AccionGeneral, AccionLinea, AccionMarca, AccionToolBar, AccionMenu) VALUES
 (1, 'Ventas', 'Factura', 'Alta', 'Alta de facturas', 1, 0, 0, 0, 0), (2, 'Ventas', 'Factura', 'Anular', 'Anular facturas', 1, 0, 0, 0, 0);
INSERT INTO Entidad (IdEntidad, Codigo) VALUES (1, 'CLIENTE'), (2, 'DEPOSITO');
INSERT INTO AccionEntidad (IdAccionEntidad, IdEntidad, Accion, IndiceAccion) VALUES (1, 1, 'Ver', 1), (2, 1, 'Modificar', 2), (3, 2, 'Ver', 1);");
        }

        /// <summary>
        /// The class lists IDisposable itself, so the interface calls this hiding method. It runs
        /// the base cleanup first and only then deletes the company file.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            File.Delete(ArchivoEmpresa);
        }

        /// <summary>
        /// Each get returns a new, unsaved Empresa carrying only company 1's id and a generic
        /// company id of 0. It is for calls that need the role's company attached.
        /// </summary>
        protected static Empresa Uno { get { return new Empresa { IdEmpresa = 1, Instalacion = new Instalacion { IdEmpresaGenerica = 0 } }; } }

        /// <summary>
        /// User 1 is the operator set on every component built here.
        /// </summary>
        protected Usuario Ana { get { return new Usuario { IdUsuario = 1 }; } }

        protected ComponenteRolEmpresa Roles()
        {
            return new ComponenteRolEmpresa(ConnectionString) { Notificacion = Notificacion, Usuario = Ana };
        }

        /// <summary>
        /// Creates a role through the component and returns its id. The description is the name
        /// prefixed with " Rol ", which LeerRoles relies on when it orders by description.
        /// </summary>
        protected long CrearRol(long pIdEmpresa, string pNombre)
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vRoles = Roles())
            {
                long vId = vRoles.Insert(new RolEmpresa { IdEmpresa = pIdEmpresa, NombreRol = pNombre, DescripcionRol = " Rol " + pNombre }, vValidaciones, "Prueba").IdRolEmpresa;
                Assert.Empty(vValidaciones);
                return vId;
            }
        }

        /// <summary>
        /// Builds a RolEmpresa that carries only the role id and the given membership rows, then
        /// passes it to Update. pConstante (AgregarRolEmpresaUsuario, EditarRolEmpresaUsuario or
        /// EliminarRolEmpresaUsuario) selects the membership change Update applies.
        /// </summary>
        protected void Miembros(long pIdRol, string pConstante, params RolEmpresaUsuario[] pMiembros)
        {
            var vRol = new RolEmpresa { IdRolEmpresa = pIdRol };
            foreach (var vMiembro in pMiembros)
                vRol.RolEmpresaUsuario.Add(vMiembro);
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vRoles = Roles())
                vRoles.Update(vRol, vValidaciones, pConstante);
            Assert.Empty(vValidaciones);
        }

        /// <summary>
        /// Removes pQuitar and adds pAgregar to the role's system actions in one call. Success
        /// means a null return and no validation entries.
        /// </summary>
        protected void Acciones(long pIdRol, MantenimientoAccionSistema[] pQuitar, params MantenimientoAccionSistema[] pAgregar)
        {
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vRoles = Roles())
                Assert.Null(vRoles.RolEmpresaMantenimientoAcciones(pIdRol, null, pQuitar.ToList(), pAgregar.ToList(), vValidaciones));
            Assert.Empty(vValidaciones);
        }

        protected static MantenimientoAccionSistema Accion(long pId, bool pCriterio)
        {
            return new MantenimientoAccionSistema { IdAccionSistema = pId, Criterio = pCriterio };
        }

        /// <summary>Filas de una tabla de permisos, "usuario:columnas" ordenadas.</summary>
        protected string[] Filas(string pTabla, string pColumnas, string pDonde = "1 = 1")
        {
            // Each row is its column values converted with Convert.ToString and joined by ':'. A
            // NULL becomes an empty field, as in 3:0:, and booleans show as 0 or 1. The ordinal
            // sort makes comparisons independent of the order rows are stored in.
            var vFilas = new List<string>();
            using (var vConexion = new SQLiteConnection(ConnectionString))
            {
                vConexion.Open();
                // pDonde defaults to 1 = 1 so the WHERE clause is always well formed.
                using (var vComando = new SQLiteCommand("SELECT " + pColumnas + " FROM " + pTabla + " WHERE " + pDonde, vConexion))
                using (var vLector = vComando.ExecuteReader())
                    while (vLector.Read())
                        vFilas.Add(string.Join(":", Enumerable.Range(0, vLector.FieldCount).Select(i => Convert.ToString(vLector.GetValue(i)))));
            }
            vFilas.Sort(StringComparer.Ordinal);
            return vFilas.ToArray();
        }

        /// <summary>
        /// The same dump against the company-2 file, without a filter. Table and column names there
        /// are queried in lower case.
        /// </summary>
        protected string[] FilasEmpresa(string pTabla, string pColumnas)
        {
            var vFilas = new List<string>();
            using (var vConexion = new SQLiteConnection("Data Source=" + ArchivoEmpresa))
            {
                vConexion.Open();
                using (var vComando = new SQLiteCommand("SELECT " + pColumnas + " FROM " + pTabla, vConexion))
                using (var vLector = vComando.ExecuteReader())
                    while (vLector.Read())
                        vFilas.Add(string.Join(":", Enumerable.Range(0, vLector.FieldCount).Select(i => Convert.ToString(vLector.GetValue(i)))));
            }
            vFilas.Sort(StringComparer.Ordinal);
            return vFilas.ToArray();
        }

        [Fact]
        public void CrearRolTomaElGenericoYRechazaNombreRepetidoYEmpresaInexistente()
        {
            // Vendedor in generic company 0 gets IdRolGenerico 0, and the same name in company 1
            // links to it. Cajero has no counterpart in company 0 and stays at 0.
            long vGenerico = CrearRol(0, "Vendedor");
            long vRol = CrearRol(1, "Vendedor");
            long vOtro = CrearRol(1, "Cajero");
            Assert.Equal(new[] { vGenerico + ":0", vRol + ":" + vGenerico, vOtro + ":0" }, Filas("RolEmpresa", "IdRolEmpresa, IdRolGenerico"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "RolEmpresa" && m.Metodo == "Insert");
            using (var vRoles = Roles())
            {
                // Lower-case vendedor still counts as a repeat within company 1 and throws code 2.
                // Company 9 does not exist and throws code 3. Neither attempt adds a row.
                Assert.Equal(2, Assert.Throws<PsigException>(() => vRoles.Insert(new RolEmpresa { IdEmpresa = 1, NombreRol = "vendedor" }, new List<Tuple<string, Exception>>(), "Prueba")).Codigo);
                Assert.Equal(3, Assert.Throws<PsigException>(() => vRoles.Insert(new RolEmpresa { IdEmpresa = 9, NombreRol = "Nuevo" }, new List<Tuple<string, Exception>>(), "Prueba")).Codigo);
            }
            Assert.Equal(3L, Escalar("SELECT COUNT(*) FROM RolEmpresa"));
        }

        [Fact]
        public void RenombrarExigeLaVersionDeFilaVigente()
        {
            long vRol = CrearRol(1, "Cajero");
            var vValidaciones = new List<Tuple<string, Exception>>();
            // The first rename sends version 0, the version the insert left, and succeeds, moving
            // the row to 1. The second rename reuses 0 and is refused with one entry, so the first
            // rename's name and description remain.
            using (var vRoles = Roles())
                vRoles.Update(new RolEmpresa { IdRolEmpresa = vRol, NombreRol = "Caja", DescripcionRol = "Cobra", VersionFila = 0, Empresa = Uno }, vValidaciones, "Entidad");
            Assert.Empty(vValidaciones);
            using (var vRoles = Roles())
                vRoles.Update(new RolEmpresa { IdRolEmpresa = vRol, NombreRol = "Otro", DescripcionRol = "Otro", VersionFila = 0, Empresa = Uno }, vValidaciones, "Entidad");
            Assert.Single(vValidaciones);
            Assert.Equal(new[] { "Caja:Cobra:1" }, Filas("RolEmpresa", "NombreRol, DescripcionRol, VersionFila"));
        }

        [Fact]
        public void LeerRoles()
        {
            long vCajero = CrearRol(1, "Cajero");
            long vVendedor = CrearRol(1, "Vendedor");
            long vOtro = CrearRol(2, "Auditor");
            // User 2 becomes a base member of Cajero, and Vendedor gets an entity permission with
            // the value C01, so C01 searches find only Vendedor.
            Ejecutar("INSERT INTO RolEmpresaUsuario (IdUsuario, IdRolEmpresa, EsBase) VALUES (2, " + vCajero + ", 1);"
                + "INSERT INTO AccionEntidadRolEmpresa (IdAccionEntidadRolEmpresa, IdRolEmpresa, IdAccionEntidad) VALUES (1, " + vVendedor + ", 1);"
                + "INSERT INTO AccionEntidadRolEmpresaDato (IdAccionEntidadRolEmpresa, Valor, CriterioAuthPositivo) VALUES (1, 'C01', 1);");
            using (var vRoles = Roles())
            {
                // RolEmpresaGet loads the role's company, whose description is Uno; an unknown id
                // gives null.
                Assert.Equal("Uno", vRoles.RolEmpresaGet(vCajero).Empresa.Descripcion);
                Assert.Null(vRoles.RolEmpresaGet(99));
                Assert.True(vRoles.RolEmpresaExiste(vOtro));
                Assert.False(vRoles.RolEmpresaExiste(99));
                // Lookup by name is per company and ignores case: cajero exists in company 1 but
                // not in company 2.
                Assert.True(vRoles.RolEmpresaExiste(1, "cajero"));
                Assert.False(vRoles.RolEmpresaExiste(2, "Cajero"));
                // Without a filter, GetAll returns all three roles across both companies.
                Assert.Equal(3, vRoles.RolEmpresaGetAll().Count());
                Assert.Equal(new[] { vVendedor }, vRoles.RolEmpresaGetAll("C01").Select(r => r.IdRolEmpresa).ToArray());
                Assert.Empty(vRoles.RolEmpresaGetAll("C02"));
                // The roles are filtered to company 1 and ordered by DescripcionRol, so " Rol
                // Cajero" comes before " Rol Vendedor".
                Assert.Equal(new[] { "Cajero", "Vendedor" }, vRoles.RolesEmpresasGetAscendientes(r => r.IdEmpresa == 1, r => r.DescripcionRol).Select(r => r.NombreRol).ToArray());
                // The base flag written by raw SQL reads back true. User 3 is not a member, so the
                // lookup gives null.
                Assert.True(vRoles.RolEmpresaUsuarioGet(vCajero, 2).EsBase);
                Assert.Null(vRoles.RolEmpresaUsuarioGet(vCajero, 3));
                // These are the users of company 1 not yet in Cajero: users 1 and 3, since user 2
                // is already a member.
                Assert.Equal(new[] { "ana@x.com", "caro@x.com" }, vRoles.RolEmpresaGetUsuariosDisponibles(vRoles.RolEmpresaGet(vCajero)).Select(u => u.Email).ToArray());
            }
        }

        [Fact]
        public void AgregarMiembrosExplotaSusPermisos()
        {
            long vRol = CrearRol(1, "Cajero");
            // Action 1 (Alta) is allowed and action 2 (Anular) denied before anyone joins, so
            // adding members must explode actions the role already has.
            Acciones(vRol, new MantenimientoAccionSistema[0], Accion(1, true), Accion(2, false));
            Miembros(vRol, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2, MotivoCreate = "Alta" }, new RolEmpresaUsuario { IdUsuario = 3 });
            // New members are not base. User 3 had no MotivoCreate, so that field dumps empty.
            Assert.Equal(new[] { "2:0:Alta", "3:0:" }, Filas("RolEmpresaUsuario", "IdUsuario, EsBase, MotivoCreate"));
            // Each member gets one $AUSENCIA row with action id 0 and company 1's absence
            // criterion 0, then the role's actions with their criteria, e.g. 2:1:Alta:1 and
            // 2:2:Anular:0.
            Assert.Equal(new[] { "2:0:$AUSENCIA:0", "2:1:Alta:1", "2:2:Anular:0", "3:0:$AUSENCIA:0", "3:1:Alta:1", "3:2:Anular:0" },
                Filas("PermisoAccionSistemaExplotado", "IdUsuario, IdAccionSistema, AccionPsig, CriterioAuthAccionSistema", "IdEmpresa = 1"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "RolEmpresaUsuario" && m.Metodo == "Insert");
        }

        [Fact]
        public void EditarMiembroDejaUnSoloRolBasePorEmpresaYReexplota()
        {
            long vCajero = CrearRol(1, "Cajero");
            long vVendedor = CrearRol(1, "Vendedor");
            Acciones(vCajero, new MantenimientoAccionSistema[0], Accion(1, false));
            Acciones(vVendedor, new MantenimientoAccionSistema[0], Accion(1, true));
            // Both roles also get CLIENTE Ver (entity action 1), denied by Cajero and allowed by
            // Vendedor. User 2 therefore faces contradictions in both system actions and data.
            Ejecutar("INSERT INTO AccionEntidadRolEmpresa (IdRolEmpresa, IdAccionEntidad, CriterioAuthPositivo) VALUES (" + vCajero + ", 1, 0), (" + vVendedor + ", 1, 1);");
            Miembros(vCajero, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            Miembros(vVendedor, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            // contradicción sin rol base: decide el criterio de la empresa 1 (falso)
            Assert.Equal(new[] { "0:0", "1:0" }, Filas("PermisoAccionSistemaExplotado", "IdAccionSistema, CriterioAuthAccionSistema"));
            Assert.Equal(new[] { "$AUSENCIA:$AUSENCIA:0", "CLIENTE:$TODOS:0" }, Filas("PermisoDatoExplotado", "EntidadCodigo, Valor, CriterioAuthPositivo"));

            // Making Vendedor user 2's base role lets its allow win in both explosions.
            Miembros(vVendedor, "EditarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2, IdRolEmpresa = vVendedor, EsBase = true });
            Assert.Equal(new[] { "1:1" }, Filas("PermisoAccionSistemaExplotado", "IdAccionSistema, CriterioAuthAccionSistema", "IdAccionSistema = 1"));
            Assert.Equal(new[] { "$AUSENCIA:$AUSENCIA:0", "CLIENTE:$TODOS:1" }, Filas("PermisoDatoExplotado", "EntidadCodigo, Valor, CriterioAuthPositivo"));
            // Marking Cajero as base clears Vendedor's flag, keeping one base role per user and
            // company. The demoted row keeps the version 1 from its own earlier edit, the same as
            // Cajero's.
            Miembros(vCajero, "EditarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2, IdRolEmpresa = vCajero, EsBase = true });
            Assert.Equal(new[] { vCajero + ":1:1", vVendedor + ":0:1" }, Filas("RolEmpresaUsuario", "IdRolEmpresa, EsBase, VersionFila"));
        }

        [Fact]
        public void EliminarMiembroReexplotaSusPermisos()
        {
            long vCajero = CrearRol(1, "Cajero");
            long vVendedor = CrearRol(1, "Vendedor");
            Acciones(vCajero, new MantenimientoAccionSistema[0], Accion(1, true));
            Acciones(vVendedor, new MantenimientoAccionSistema[0], Accion(2, true));
            Miembros(vCajero, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            Miembros(vVendedor, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            // Removing user 2 from Cajero deletes that membership and rebuilds the user's
            // permissions from Vendedor alone: action 2 plus the absence row 0.
            Miembros(vCajero, "EliminarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2, IdRolEmpresa = vCajero });
            Assert.Equal(new[] { "2:" + vVendedor }, Filas("RolEmpresaUsuario", "IdUsuario, IdRolEmpresa"));
            Assert.Equal(new[] { "0", "2" }, Filas("PermisoAccionSistemaExplotado", "IdAccionSistema"));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "RolEmpresaUsuario" && m.Metodo == "Delete");
        }

        [Fact]
        public void MantenimientoDeAccionesDelRolReexplotaASusMiembros()
        {
            long vRol = CrearRol(1, "Cajero");
            Miembros(vRol, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            // Actions added after the member joined are exploded at once: 1 and 2 allowed, plus
            // the denied absence row.
            Acciones(vRol, new MantenimientoAccionSistema[0], Accion(1, true), Accion(2, true));
            Assert.Equal(new[] { "0:0", "1:1", "2:1" }, Filas("PermisoAccionSistemaExplotado", "IdAccionSistema, CriterioAuthAccionSistema"));
            // Action 1 is removed and action 2 is added again with false. The role ends with a
            // single 2:0 row, so re-adding overwrites the criterion, and the explosion follows.
            Acciones(vRol, new[] { Accion(1, true) }, Accion(2, false));
            Assert.Equal(new[] { vRol + ":2:0" }, Filas("RolEmpresaAccionSistema", "IdRolEmpresa, IdAccionSistema, CriterioAuthAccionSistema"));
            Assert.Equal(new[] { "0:0", "2:0" }, Filas("PermisoAccionSistemaExplotado", "IdAccionSistema, CriterioAuthAccionSistema"));
        }

        [Fact]
        public void EliminarRolReexplotaASusMiembros()
        {
            long vCajero = CrearRol(1, "Cajero");
            long vVendedor = CrearRol(1, "Vendedor");
            Acciones(vCajero, new MantenimientoAccionSistema[0], Accion(1, true));
            Acciones(vVendedor, new MantenimientoAccionSistema[0], Accion(2, true));
            Miembros(vCajero, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            Miembros(vVendedor, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            // Cajero also gets a CLIENTE Ver permission with a C01 value, so the delete must also
            // clear entity permissions and their values.
            Ejecutar("INSERT INTO AccionEntidadRolEmpresa (IdAccionEntidadRolEmpresa, IdRolEmpresa, IdAccionEntidad, CriterioAuthPositivo) VALUES (1, " + vCajero + ", 1, 1);"
                + "INSERT INTO AccionEntidadRolEmpresaDato (IdAccionEntidadRolEmpresa, Valor, CriterioAuthPositivo) VALUES (1, 'C01', 0);");
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vRoles = Roles())
                vRoles.Delete(new RolEmpresa { IdRolEmpresa = vCajero, IdEmpresa = 1 }, vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Equal(new[] { vVendedor.ToString() }, Filas("RolEmpresa", "IdRolEmpresa"));
            Assert.Empty(Filas("AccionEntidadRolEmpresa", "*"));
            Assert.Empty(Filas("AccionEntidadRolEmpresaDato", "*"));
            Assert.Equal(new[] { "2:" + vVendedor }, Filas("RolEmpresaUsuario", "IdUsuario, IdRolEmpresa"));
            Assert.Equal(new[] { "0", "2" }, Filas("PermisoAccionSistemaExplotado", "IdAccionSistema"));
        }

        [Fact]
        public void EnUnaEmpresaQueTrabajaEnSevenLosCambiosSeExportanASuBase()
        {
            long vCajero = CrearRol(2, "Cajero");
            long vVendedor = CrearRol(2, "Vendedor");
            // Vendedor's CLIENTE Ver is written before anyone joins, so adding user 2 later must
            // export CLIENTE rows.
            Ejecutar("INSERT INTO AccionEntidadRolEmpresa (IdRolEmpresa, IdAccionEntidad, CriterioAuthPositivo) VALUES (" + vVendedor + ", 1, 1);");
            Acciones(vCajero, new MantenimientoAccionSistema[0], Accion(1, true));
            Miembros(vCajero, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            Miembros(vVendedor, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            // Company 2's permissions land in its own file, where the criterion column is named
            // criterioauthaccion.
            Assert.Equal(new[] { "2:0:$AUSENCIA:0", "2:1:Alta:1" }, FilasEmpresa("permisoaccionsistemaexplotado", "idusuario, idaccionsistema, accionpsig, criterioauthaccion"));
            Assert.Equal(new[] { "2:$AUSENCIA:$AUSENCIA:0", "2:CLIENTE:$TODOS:1" }, FilasEmpresa("permisodatoexplotado", "idusuario, entidadcodigo, valor, criterioauthpositivo"));

            // After Vendedor becomes base and the Cajero membership is removed, only the absence
            // row remains among system actions, because Vendedor has none.
            Miembros(vVendedor, "EditarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2, IdRolEmpresa = vVendedor, EsBase = true });
            Miembros(vCajero, "EliminarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2, IdRolEmpresa = vCajero });
            Assert.Equal(new[] { "2:0:$AUSENCIA:0" }, FilasEmpresa("permisoaccionsistemaexplotado", "idusuario, idaccionsistema, accionpsig, criterioauthaccion"));
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vRoles = Roles())
                vRoles.Delete(new RolEmpresa { IdRolEmpresa = vVendedor, IdEmpresa = 2 }, vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Equal(new[] { "2:$AUSENCIA:$AUSENCIA:0" }, FilasEmpresa("permisodatoexplotado", "idusuario, entidadcodigo, valor, criterioauthpositivo"));
            // The central log, explosion and semaphore tables keep no rows for company 2 once the
            // changes are exported.
            Assert.Empty(Filas("PermisoAccionSistemaLog", "*"));
            Assert.Empty(Filas("PermisoDatoLog", "*"));
            Assert.Empty(Filas("PermisoAccionSistemaExplotado", "*"));
            Assert.Empty(Filas("Semaforo", "*"));
        }

        /// <summary>
        /// Asks the semaphore whether pIdUsuario may explode company 2, using a new context and the
        /// SQLite handler. An empty string means yes.
        /// </summary>
        private string PuedoExplotar(long pIdUsuario)
        {
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(ConnectionString))
                return ManejoSemaforo.PuedoExplotar(vContexto.Empresa.Find(2L), vContexto, pIdUsuario, new ManejadorMotor.SQLite());
        }

        [Fact]
        public void ElSemaforoRechazaOtraExplotacionDeLaEmpresaHastaQueSeLibera()
        {
            long vRol = CrearRol(2, "Cajero");
            Miembros(vRol, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            // User 3's request succeeds and leaves the semaphore held for user 3. User 1's request
            // is then refused with a message that names user 3 in full.
            Assert.Equal("", PuedoExplotar(3));
            Assert.Contains("Caro Cruz", PuedoExplotar(1));

            var vValidaciones = new List<Tuple<string, Exception>>();
            // While the semaphore is held, maintenance by operator user 1 returns an empty string
            // rather than null, and it saves no action.
            using (var vRoles = Roles())
                Assert.Equal("", vRoles.RolEmpresaMantenimientoAcciones(vRol, null, new List<MantenimientoAccionSistema>(), new List<MantenimientoAccionSistema> { Accion(1, true) }, vValidaciones));
            // Item1 of the single validation entry carries the text naming the holder.
            Assert.Contains("Caro Cruz", vValidaciones.Single().Item1);
            vValidaciones.Clear();
            var vEditar = new RolEmpresa { IdRolEmpresa = vRol };
            vEditar.RolEmpresaUsuario.Add(new RolEmpresaUsuario { IdUsuario = 2, IdRolEmpresa = vRol, EsBase = true });
            // A membership edit is refused the same way, and EsBase stays 0.
            using (var vRoles = Roles())
                vRoles.Update(vEditar, vValidaciones, "EditarRolEmpresaUsuario");
            Assert.Contains("Caro Cruz", vValidaciones.Single().Item1);
            Assert.Empty(Filas("RolEmpresaAccionSistema", "*"));
            Assert.Equal(new[] { "0" }, Filas("RolEmpresaUsuario", "EsBase"));

            vValidaciones.Clear();
            // BorrarSemaforoExplotacion releases the semaphore, emptying the Semaforo table with
            // no validations.
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(ConnectionString))
                ManejoSemaforo.BorrarSemaforoExplotacion(vContexto.Empresa.Find(2L), vContexto, new ManejadorMotor.SQLite(), vValidaciones, true, null, true, ConnectionString);
            Assert.Empty(vValidaciones);
            Assert.Empty(Filas("Semaforo", "*"));

            // A pending PermisoDatoLog row for company 2 makes the next request fail with the
            // description of company constant 25 instead of a user's name.
            Ejecutar("INSERT INTO PermisoDatoLog (IdEmpresa, IdUsuario, EntidadCodigo, Accion, Valor, IndiceAccion, CriterioAuthPositivo, AccionLog) VALUES (2, 2, 'CLIENTE', 'Ver', 'C01', 1, 1, 1);");
            Assert.Equal(SevenUtilidades.ConstantesEmpresa.GetDescripcion(25), PuedoExplotar(1));
        }

        protected ComponenteAccionEntidadRolEmpresa Permisos()
        {
            // Same wiring as Roles: user 1 as operator and the shared notification sink.
            return new ComponenteAccionEntidadRolEmpresa(ConnectionString) { Notificacion = Notificacion, Usuario = Ana };
        }

        /// <summary>
        /// Finds the role's row for one entity action and copies its key, criterion and current
        /// VersionFila into a new object. Tests can then edit that copy and save it with an
        /// up-to-date version.
        /// </summary>
        protected AccionEntidadRolEmpresa Aere(long pIdRol, long pIdAccionEntidad)
        {
            using (var vPermisos = Permisos())
            {
                // Single fails unless the role has exactly one row for that entity action.
                var vAere = vPermisos.AccionEntidadRolEmpresaGetDeRol(pIdRol).Single(a => a.IdAccionEntidad == pIdAccionEntidad);
                return new AccionEntidadRolEmpresa { IdAccionEntidadRolEmpresa = vAere.IdAccionEntidadRolEmpresa, IdRolEmpresa = pIdRol, IdAccionEntidad = pIdAccionEntidad, CriterioAuthPositivo = vAere.CriterioAuthPositivo, VersionFila = vAere.VersionFila };
            }
        }

        protected static AccionesSobreDatos Datos(long pIdAere, params DatoSeleccionado[] pDatos)
        {
            return new AccionesSobreDatos { IdAccionEntidadRolEmpresa = pIdAere, ListaDatos = pDatos.ToList() };
        }

        /// <summary>
        /// IsSelected true or false stores that criterion for the value. In the tests, null removes
        /// the value.
        /// </summary>
        protected static DatoSeleccionado Dato(string pDato, bool? pSeleccionado)
        {
            return new DatoSeleccionado { Dato = pDato, IsSelected = pSeleccionado };
        }

        /// <summary>
        /// One user's data explosion, dumped as entity:action:value:criterion.
        /// </summary>
        protected string[] PermisosDato(long pIdUsuario)
        {
            return Filas("PermisoDatoExplotado", "EntidadCodigo, Accion, Valor, CriterioAuthPositivo", "IdUsuario = " + pIdUsuario);
        }

        [Fact]
        public void AgregarEntidadesAlRolExplotaSusAcciones()
        {
            long vRol = CrearRol(1, "Cajero");
            Miembros(vRol, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vPermisos = Permisos())
                Assert.Null(vPermisos.AgregarEntidades(vRol, new List<long> { 1 }, true, vValidaciones));
            Assert.Empty(vValidaciones);
            Assert.Equal(new[] { "1:1", "2:1" }, Filas("AccionEntidadRolEmpresa", "IdAccionEntidad, CriterioAuthPositivo"));
            Assert.Equal(new[] { "$AUSENCIA:$AUSENCIA:$AUSENCIA:0", "CLIENTE:Modificar:$TODOS:1", "CLIENTE:Ver:$TODOS:1" }, PermisosDato(2));
            Assert.Contains(Notificacion.Recibidas, m => m.Entidad == "AccionEntidadRolEmpresa" && m.Metodo == "Insert");

            // una entidad que no existe: nada se guarda
            using (var vPermisos = Permisos())
                vPermisos.AgregarEntidades(vRol, new List<long> { 2, 9 }, false, vValidaciones);
            Assert.Single(vValidaciones);
            Assert.Equal(2L, Escalar("SELECT COUNT(*) FROM AccionEntidadRolEmpresa"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AgregarEntidadesAlRolBaseDeUnMiembroExplotaComoLaExplosionCompleta(bool pBasePrimero)
        {
            long vBase = CrearRol(1, "Cajero");
            long vRol = CrearRol(1, "Vendedor");
            Miembros(vBase, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            Miembros(vBase, "EditarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2, IdRolEmpresa = vBase, EsBase = true });
            Miembros(vRol, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            using (var vPermisos = Permisos())
            {
                if (pBasePrimero)
                    Assert.Null(vPermisos.AgregarEntidades(vBase, new List<long> { 1 }, true, new List<Tuple<string, Exception>>()));
                Assert.Null(vPermisos.AgregarEntidades(vRol, new List<long> { 1 }, false, new List<Tuple<string, Exception>>()));
                if (!pBasePrimero)
                    Assert.Null(vPermisos.AgregarEntidades(vBase, new List<long> { 1 }, true, new List<Tuple<string, Exception>>()));
            }
            // The incremental result is captured before the full explosion rewrites the table.
            // Both must match in either order, with the base role's true beating the other role's
            // false.
            string[] vIncremental = PermisosDato(2);
            Assert.Null(new SevenAuthComponente.PermisosExplotados.PermisosUsuariosExplotados().ExplotarPermisoDatos(1, ConnectionString));
            Assert.Contains("CLIENTE:Modificar:$TODOS:1", vIncremental);
            Assert.Equal(PermisosDato(2), vIncremental);
        }

        [Fact]
        public void GuardarCambiosDeCriterioGeneralYPorValor()
        {
            long vRol = CrearRol(1, "Cajero");
            Miembros(vRol, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            using (var vPermisos = Permisos())
                vPermisos.AgregarEntidades(vRol, new List<long> { 1 }, true, new List<Tuple<string, Exception>>());
            var vVer = Aere(vRol, 1);
            vVer.CriterioAuthPositivo = false;
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vPermisos = Permisos())
                vPermisos.GuardarCambiosEnAccionEntidadRolEmpresa(new List<AccionEntidadRolEmpresa> { vVer }, new List<AccionesSobreDatos> { Datos(vVer.IdAccionEntidadRolEmpresa, Dato("C01", true), Dato("C02", false)) }, vValidaciones);
            Assert.Empty(vValidaciones);
            Assert.Equal(new[] { "C01:1", "C02:0" }, Filas("AccionEntidadRolEmpresaDato", "Valor, CriterioAuthPositivo"));
            Assert.Equal(new[] { "$AUSENCIA:$AUSENCIA:$AUSENCIA:0", "CLIENTE:Modificar:$TODOS:1", "CLIENTE:Ver:$TODOS:0", "CLIENTE:Ver:C01:1" }, PermisosDato(2));

            // cambio de un valor y baja de otro; una versión vieja se rechaza
            vVer = Aere(vRol, 1);
            using (var vPermisos = Permisos())
                vPermisos.GuardarCambiosEnAccionEntidadRolEmpresa(new List<AccionEntidadRolEmpresa> { vVer }, new List<AccionesSobreDatos> { Datos(vVer.IdAccionEntidadRolEmpresa, Dato("C01", false), Dato("C02", null)) }, vValidaciones);
            Assert.Empty(vValidaciones);
            Assert.Equal(new[] { "C01:0" }, Filas("AccionEntidadRolEmpresaDato", "Valor, CriterioAuthPositivo"));
            // The value-only save left Ver at version 1, so sending 0 with a new criterion is
            // refused and Ver stays false.
            vVer.VersionFila = 0;
            vVer.CriterioAuthPositivo = true;
            using (var vPermisos = Permisos())
                vPermisos.GuardarCambiosEnAccionEntidadRolEmpresa(new List<AccionEntidadRolEmpresa> { vVer }, new List<AccionesSobreDatos>(), vValidaciones);
            Assert.Single(vValidaciones);
            // Ver (1) stays denied at version 1. Modificar (2) was never touched and keeps true at
            // version 0.
            Assert.Equal(new[] { "1:0:1", "2:1:0" }, Filas("AccionEntidadRolEmpresa", "IdAccionEntidad, CriterioAuthPositivo, VersionFila"));
        }

        [Fact]
        public void AgregarYEliminarValoresDeUnaAccion()
        {
            long vRol = CrearRol(1, "Cajero");
            Miembros(vRol, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            using (var vPermisos = Permisos())
                vPermisos.AgregarEntidades(vRol, new List<long> { 1 }, false, new List<Tuple<string, Exception>>());
            var vVer = Aere(vRol, 1);
            var vValidaciones = new List<Tuple<string, Exception>>();
            // With the general criterion false, adding C01 and C02 as allowed gives each value its
            // own explosion row.
            using (var vPermisos = Permisos())
                vPermisos.AgregarDatoEnAccionEntidadRolEmpresa(new List<AccionEntidadRolEmpresa> { vVer }, new List<AccionesSobreDatos> { Datos(vVer.IdAccionEntidadRolEmpresa, Dato("C01", true), Dato("C02", true)) }, vValidaciones);
            Assert.Empty(vValidaciones);
            Assert.Equal(new[] { "C01:1", "C02:1" }, Filas("AccionEntidadRolEmpresaDato", "Valor, CriterioAuthPositivo"));
            Assert.Equal(new[] { "$AUSENCIA:$AUSENCIA:$AUSENCIA:0", "CLIENTE:Modificar:$TODOS:0", "CLIENTE:Ver:$TODOS:0", "CLIENTE:Ver:C01:1", "CLIENTE:Ver:C02:1" }, PermisosDato(2));

            // The value to remove is named in the action's AccionEntidadRolEmpresaDato collection.
            // The copy from Aere starts with that collection empty, so only C01 is listed.
            vVer.AccionEntidadRolEmpresaDato.Add(new AccionEntidadRolEmpresaDato { IdAccionEntidadRolEmpresa = vVer.IdAccionEntidadRolEmpresa, Valor = "C01" });
            using (var vPermisos = Permisos())
                vPermisos.EliminarDatoEnAccionEntidadRolEmpresa(new List<AccionEntidadRolEmpresa> { vVer }, vValidaciones);
            Assert.Empty(vValidaciones);
            Assert.Equal(new[] { "C02:1" }, Filas("AccionEntidadRolEmpresaDato", "Valor, CriterioAuthPositivo"));
            Assert.Equal(new[] { "$AUSENCIA:$AUSENCIA:$AUSENCIA:0", "CLIENTE:Modificar:$TODOS:0", "CLIENTE:Ver:$TODOS:0", "CLIENTE:Ver:C02:1" }, PermisosDato(2));
        }

        [Fact]
        public void EliminarEntidadesDelRolBorraSusPermisos()
        {
            long vRol = CrearRol(1, "Cajero");
            Miembros(vRol, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            using (var vPermisos = Permisos())
                vPermisos.AgregarEntidades(vRol, new List<long> { 1, 2 }, true, new List<Tuple<string, Exception>>());
            // A C01 value is attached to the CLIENTE Ver permission, so the deletion must also
            // clear dependent values.
            Ejecutar("INSERT INTO AccionEntidadRolEmpresaDato (IdAccionEntidadRolEmpresa, Valor, CriterioAuthPositivo) SELECT IdAccionEntidadRolEmpresa, 'C01', 0 FROM AccionEntidadRolEmpresa WHERE IdAccionEntidad = 1;");
            var vRolEmpresa = new RolEmpresa { IdRolEmpresa = vRol, IdEmpresa = 1, NombreRol = "Cajero", Empresa = Uno };
            // The rows to delete are the permissions for entity actions 1 and 2, both CLIENTE,
            // each given the role with its company attached. Only DEPOSITO Ver (3) remains
            // afterwards.
            var vBorrar = new[] { 1L, 2L }.Select(a => Aere(vRol, a)).ToList();
            vBorrar.ForEach(a => a.RolEmpresa = vRolEmpresa);
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vPermisos = Permisos())
                vPermisos.EliminarEntidades(vBorrar, vRolEmpresa, vValidaciones, "Prueba");
            Assert.Empty(vValidaciones);
            Assert.Equal(new[] { "3" }, Filas("AccionEntidadRolEmpresa", "IdAccionEntidad"));
            Assert.Empty(Filas("AccionEntidadRolEmpresaDato", "*"));
            Assert.Equal(new[] { "$AUSENCIA:$AUSENCIA:$AUSENCIA:0", "DEPOSITO:Ver:$TODOS:1" }, PermisosDato(2));
        }

        [Fact]
        public void LeerPermisosDeEntidadesDelRol()
        {
            long vRol = CrearRol(1, "Cajero");
            using (var vPermisos = Permisos())
                vPermisos.AgregarEntidades(vRol, new List<long> { 1 }, null, new List<Tuple<string, Exception>>());
            var vVer = Aere(vRol, 1);
            var vModificar = Aere(vRol, 2);
            // Values are written directly: Ver has A,C01 allowed and B,C02 denied, and Modificar
            // has A,C01 denied and A,D03 allowed.
            Ejecutar("INSERT INTO AccionEntidadRolEmpresaDato (IdAccionEntidadRolEmpresa, Valor, CriterioAuthPositivo) VALUES (" + vVer.IdAccionEntidadRolEmpresa + ", 'A,C01', 1), ("
                + vVer.IdAccionEntidadRolEmpresa + ", 'B,C02', 0), (" + vModificar.IdAccionEntidadRolEmpresa + ", 'A,C01', 0), (" + vModificar.IdAccionEntidadRolEmpresa + ", 'A,D03', 1);");
            using (var vPermisos = Permisos())
            {
                Assert.Equal(new[] { "CLIENTE" }, vPermisos.AccionEntidadRolEmpresaGetEntidades(vRol).Select(e => e.Codigo).ToArray());
                Assert.Equal(new[] { "DEPOSITO" }, vPermisos.AccionEntidadRolEmpresaGetEntidadesDisponibles(vRol).Select(e => e.Codigo).ToArray());
                Assert.Equal(new[] { "Ver", "Modificar" }, vPermisos.AccionEntidadRolEmpresaGetAccionesDeEntidad(vRol, 1).Select(a => a.Accion).ToArray());
                Assert.Equal(2, vPermisos.AccionEntidadRolEmpresaGet(vRol, 1).Count);
                Assert.Empty(vPermisos.AccionEntidadRolEmpresaGet(vRol, 2));
                Assert.Equal(1, vPermisos.AccionEntidadRolEmpresaGet(vVer.IdAccionEntidadRolEmpresa).IdAccionEntidad);
                Assert.Equal(2, vPermisos.AccionEntidadRolEmpresaGetUna(vModificar.IdAccionEntidadRolEmpresa).IdAccionEntidad);
                Assert.True(vPermisos.AccionEntidadRolEmpresaExiste(vVer.IdAccionEntidadRolEmpresa));
                Assert.False(vPermisos.AccionEntidadRolEmpresaExiste(99));
                // Both CLIENTE actions hold A,C01, and each result carries that value's own
                // criterion: true for Ver, false for Modificar.
                Assert.Equal(new bool?[] { true, false }, vPermisos.AccionEntidadRolEmpresaGet(vRol, 1, "A,C01").OrderBy(a => a.IdAccionEntidad).Select(a => a.CriterioAuthPositivo).ToArray());
                Assert.False(vPermisos.AccionEntidadRolEmpresaDatoGet(vVer.IdAccionEntidadRolEmpresa, "B,C02").CriterioAuthPositivo);
                Assert.True(vPermisos.AccionEntidadRolEmpresaDatoExiste(vModificar.IdAccionEntidadRolEmpresa, "A,D03"));
                Assert.False(vPermisos.AccionEntidadRolEmpresaDatoExiste(vModificar.IdAccionEntidadRolEmpresa, "B,C02"));

                var vAmbas = new List<AccionEntidadRolEmpresa> { vVer, vModificar };
                // Across both actions there are three distinct values, with A,C01 counted once;
                // the A, filter keeps two of them.
                Assert.Equal(3, vPermisos.AccionEntidadRolEmpresaDatoConjuntoCantidad(vAmbas, null));
                Assert.Equal(2, vPermisos.AccionEntidadRolEmpresaDatoConjuntoCantidad(vAmbas, "A,"));
                // With 2 as the first number, the calls with 1 and 2 split the three values into
                // A,C01 and A,D03, then B,C02. The two string filters each narrow the set to a
                // single value.
                Assert.Equal(new[] { "A,C01", "A,D03" }, vPermisos.AccionEntidadRolEmpresaDatoConjunto(vAmbas, 2, 1, null, null).Select(c => c.Codigo).ToArray());
                Assert.Equal(new[] { "B,C02" }, vPermisos.AccionEntidadRolEmpresaDatoConjunto(vAmbas, 2, 2, null, null).Select(c => c.Codigo).ToArray());
                Assert.Equal(new[] { "A,D03" }, vPermisos.AccionEntidadRolEmpresaDatoConjunto(vAmbas, 5, 1, "D", "A").Select(c => c.Codigo).ToArray());
                Assert.Equal(new[] { "B,C02" }, vPermisos.AccionEntidadRolEmpresaDatoConjunto(vAmbas, 5, 1, "B", null).Select(c => c.Codigo).ToArray());
            }
        }

        /// <summary>
        /// Roles genéricos 10 (acción 1 permitida) y 11 (acción 1 negada); en la empresa pIdEmpresa, el rol 20 del genérico 10,
        /// el 21 del genérico 11 y el 22 propio (acción 2, y CLIENTE Ver permitido salvo el valor C01).
        /// Beto (2) y Caro (3) tienen los tres; Caro, con criterios propios ante ausencia y contradicción (permitir).
        /// </summary>
        private void RolesConGenericos(long pIdEmpresa)
        {
            // Roles 20 and 21 have no system actions of their own, so the actions they contribute
            // in the results come from generic roles 10 and 11.
            Ejecutar(@"INSERT INTO RolEmpresa (IdRolEmpresa, IdEmpresa, NombreRol, IdRolGenerico) VALUES (10, 0, 'Vendedor', 0), (11, 0, 'Cajero', 0),
 (20, " + pIdEmpresa + @", 'Vendedor', 10), (21, " + pIdEmpresa + @", 'Cajero', 11), (22, " + pIdEmpresa + @", 'Propio', 0);
INSERT INTO RolEmpresaAccionSistema (IdRolEmpresa, IdAccionSistema, CriterioAuthAccionSistema) VALUES (10, 1, 1), (11, 1, 0), (22, 2, 1);
INSERT INTO RolEmpresaUsuario (IdUsuario, IdRolEmpresa, EsBase) VALUES (2, 20, 0), (2, 21, 0), (2, 22, 0), (3, 20, 0), (3, 21, 0), (3, 22, 0);
INSERT INTO AccionEntidadRolEmpresa (IdAccionEntidadRolEmpresa, IdRolEmpresa, IdAccionEntidad, CriterioAuthPositivo) VALUES (1, 22, 1, 1);
INSERT INTO AccionEntidadRolEmpresaDato (IdAccionEntidadRolEmpresa, Valor, CriterioAuthPositivo) VALUES (1, 'C01', 0);
UPDATE EmpresaUsuario SET CriterioAnteAusencia = 1, CriterioAnteContradiccion = 1 WHERE IdUsuario = 3;");
        }

        [Fact]
        public void ExplosionCompletaDeUnaEmpresaQueNoTrabajaEnSeven()
        {
            RolesConGenericos(1);
            var vExplotador = new SevenAuthComponente.PermisosExplotados.PermisosUsuariosExplotados();
            // User 1 has no roles in company 1 and gets only the absence row. For user 2, Alta is
            // allowed through role 20 and denied through role 21, and Anular comes only from role
            // 22. User 3's absence row reads 1 because of her own criterion.
            Assert.Null(vExplotador.ExplotarPermisoAccionSistema(1, ConnectionString));
            // la contradicción entre los dos genéricos la decide el criterio del usuario en la empresa 1 (Beto: negar; Caro: permitir)
            Assert.Equal(new[] { "1:$AUSENCIA:0", "2:$AUSENCIA:0", "2:Alta:0", "2:Anular:1", "3:$AUSENCIA:1", "3:Alta:1", "3:Anular:1" },
                Filas("PermisoAccionSistemaExplotado", "IdUsuario, AccionPsig, CriterioAuthAccionSistema", "IdEmpresa = 1"));

            Assert.Null(vExplotador.ExplotarPermisoDatos(1, ConnectionString));
            Assert.Equal(new[] { "$AUSENCIA:$AUSENCIA:$AUSENCIA:0" }, PermisosDato(1));
            // Role 22 allows CLIENTE Ver for all values but denies C01, so users 2 and 3 both get
            // those two rows. Only their absence rows differ.
            Assert.Equal(new[] { "$AUSENCIA:$AUSENCIA:$AUSENCIA:0", "CLIENTE:Ver:$TODOS:1", "CLIENTE:Ver:C01:0" }, PermisosDato(2));
            Assert.Equal(new[] { "$AUSENCIA:$AUSENCIA:$AUSENCIA:1", "CLIENTE:Ver:$TODOS:1", "CLIENTE:Ver:C01:0" }, PermisosDato(3));
            // For company 9 the call returns a tuple instead of null, and its first item is the
            // message La empresa no existe.
            Assert.Equal("La empresa no existe", vExplotador.ExplotarPermisoAccionSistema(9, ConnectionString).Item1);
        }

        [Fact]
        public void ExplosionCompletaDeUnaEmpresaQueTrabajaEnSevenSeExportaASuBase()
        {
            RolesConGenericos(2);
            var vExplotador = new SevenAuthComponente.PermisosExplotados.PermisosUsuariosExplotados();
            Assert.Null(vExplotador.ExplotarPermisoAccionSistema(2, ConnectionString));
            Assert.Null(vExplotador.ExplotarPermisoDatos(2, ConnectionString));
            // The results match those for company 1 but are read from the company-2 file; the
            // central log and explosion tables stay empty.
            Assert.Equal(new[] { "1:$AUSENCIA:0", "2:$AUSENCIA:0", "2:Alta:0", "2:Anular:1", "3:$AUSENCIA:1", "3:Alta:1", "3:Anular:1" },
                FilasEmpresa("permisoaccionsistemaexplotado", "idusuario, accionpsig, criterioauthaccion"));
            Assert.Equal(new[] { "1:$AUSENCIA:$AUSENCIA:0", "2:$AUSENCIA:$AUSENCIA:0", "2:CLIENTE:$TODOS:1", "2:CLIENTE:C01:0", "3:$AUSENCIA:$AUSENCIA:1", "3:CLIENTE:$TODOS:1", "3:CLIENTE:C01:0" },
                FilasEmpresa("permisodatoexplotado", "idusuario, entidadcodigo, valor, criterioauthpositivo"));
            Assert.Empty(Filas("PermisoAccionSistemaLog", "*"));
            Assert.Empty(Filas("PermisoDatoLog", "*"));
            Assert.Empty(Filas("PermisoAccionSistemaExplotado", "*"));
            Assert.Empty(Filas("PermisoDatoExplotado", "*"));
        }

        [Fact]
        public void RechazosDeMiembrosAccionesYEntidades()
        {
            long vRol = CrearRol(1, "Cajero");
            var vValidaciones = new List<Tuple<string, Exception>>();
            // Asking to add members with none listed reports one validation.
            using (var vRoles = Roles())
                vRoles.Update(new RolEmpresa { IdRolEmpresa = vRol }, vValidaciones, "AgregarRolEmpresaUsuario");
            Assert.Single(vValidaciones);
            var vConDesconocido = new RolEmpresa { IdRolEmpresa = vRol };
            vConDesconocido.RolEmpresaUsuario.Add(new RolEmpresaUsuario { IdUsuario = 2 });
            vConDesconocido.RolEmpresaUsuario.Add(new RolEmpresaUsuario { IdUsuario = 9 });
            // An unknown user 9 next to valid user 2 throws code 3. User 2 is not saved either,
            // and nothing is exploded.
            using (var vRoles = Roles())
                Assert.Equal(3, Assert.Throws<PsigException>(() => vRoles.Update(vConDesconocido, new List<Tuple<string, Exception>>(), "AgregarRolEmpresaUsuario")).Codigo);
            Assert.Empty(Filas("RolEmpresaUsuario", "*"));
            Assert.Empty(Filas("PermisoAccionSistemaExplotado", "*"));
            // Maintenance on role 99, which does not exist, throws code 105.
            using (var vRoles = Roles())
                Assert.Equal(105, Assert.Throws<PsigException>(() => vRoles.RolEmpresaMantenimientoAcciones(99, null, new List<MantenimientoAccionSistema>(), new List<MantenimientoAccionSistema>(), new List<Tuple<string, Exception>>())).Codigo);
            vValidaciones.Clear();
            using (var vPermisos = Permisos())
                Assert.Null(vPermisos.AgregarEntidades(vRol, new List<long>(), true, vValidaciones));
            Assert.Single(vValidaciones);
        }

        [Fact]
        public void PermisosDeEntidadesEnUnaEmpresaQueTrabajaEnSevenSeExportan()
        {
            long vRol = CrearRol(2, "Cajero");
            Miembros(vRol, "AgregarRolEmpresaUsuario", new RolEmpresaUsuario { IdUsuario = 2 });
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var vPermisos = Permisos())
                vPermisos.AgregarEntidades(vRol, new List<long> { 1 }, true, vValidaciones);
            var vVer = Aere(vRol, 1);
            // Ver stays allowed in general while C01 and C02 are denied, so both values differ
            // from it and are exported.
            using (var vPermisos = Permisos())
                vPermisos.GuardarCambiosEnAccionEntidadRolEmpresa(new List<AccionEntidadRolEmpresa> { vVer }, new List<AccionesSobreDatos> { Datos(vVer.IdAccionEntidadRolEmpresa, Dato("C01", false), Dato("C02", false)) }, vValidaciones);
            Assert.Empty(vValidaciones);
            Assert.Equal(new[] { "$AUSENCIA:$AUSENCIA:$AUSENCIA:0", "CLIENTE:Modificar:$TODOS:1", "CLIENTE:Ver:$TODOS:1", "CLIENTE:Ver:C01:0", "CLIENTE:Ver:C02:0" },
                FilasEmpresa("permisodatoexplotado", "entidadcodigo, accion, valor, criterioauthpositivo"));
            vVer = Aere(vRol, 1);
            vVer.AccionEntidadRolEmpresaDato.Add(new AccionEntidadRolEmpresaDato { IdAccionEntidadRolEmpresa = vVer.IdAccionEntidadRolEmpresa, Valor = "C01" });
            using (var vPermisos = Permisos())
                vPermisos.EliminarDatoEnAccionEntidadRolEmpresa(new List<AccionEntidadRolEmpresa> { vVer }, vValidaciones);
            Assert.Empty(vValidaciones);
            Assert.Equal(new[] { "$AUSENCIA:$AUSENCIA:$AUSENCIA:0", "CLIENTE:Modificar:$TODOS:1", "CLIENTE:Ver:$TODOS:1", "CLIENTE:Ver:C02:0" },
                FilasEmpresa("permisodatoexplotado", "entidadcodigo, accion, valor, criterioauthpositivo"));
            // The log and semaphore tables are left empty after exporting.
            Assert.Empty(Filas("PermisoDatoLog", "*"));
            Assert.Empty(Filas("Semaforo", "*"));
        }

        [Fact]
        public void CambiarAccionesDeUnRolGenericoReexplotaASusUsuariosEnCadaEmpresa()
        {
            RolesConGenericos(1);
            // Generic role 11 drops action 1 and gains action 2 as denied, and the change is
            // re-exploded for the users of its derived role 21 in company 1.
            Acciones(11, new[] { Accion(1, false) }, Accion(2, false));
            // Beto: la acción 1 sólo por el genérico 10; la 2, contradicción entre el genérico 11 y el rol 22 (criterio de la empresa 1: negar)
            Assert.Equal(new[] { "$AUSENCIA:0", "Alta:1", "Anular:0" }, Filas("PermisoAccionSistemaExplotado", "AccionPsig, CriterioAuthAccionSistema", "IdUsuario = 2 AND IdEmpresa = 1"));
            // For user 3, Alta now comes only from role 10 and is allowed. Anular is contradicted
            // between roles 11 and 22 and resolved by her own criterion to allow, and her absence
            // row reads 1.
            Assert.Equal(new[] { "$AUSENCIA:1", "Alta:1", "Anular:1" }, Filas("PermisoAccionSistemaExplotado", "AccionPsig, CriterioAuthAccionSistema", "IdUsuario = 3 AND IdEmpresa = 1"));
        }
    }
}
