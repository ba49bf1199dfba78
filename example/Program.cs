// Ejemplo: crea una base SevenAuth (SQLite) en la ruta dada y usa los componentes como lo hace el servicio web:
// un componente nuevo por llamada, con su Notificacion y, donde el código lo lee, el usuario que actúa.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Web;
using Interfaces;
using SevenAuthComponente;
using SevenAuthComponente.Mensajeria;
using SevenDatos;
using UtilesGenerales.Encriptar;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;

/// <summary>
/// Prints each insert, update and delete reported by the components as the label plus the entity
/// and key of the change; it ignores the context, transaction and flag it receives.
/// </summary>
class Notificaciones : INotificacionEntidad
{
    static void Mostrar(string pQue, ModificacionesEntidades m)
    {
        Console.WriteLine("  [{0}] {1} {2}", pQue, m.Entidad, m.Clave);
    }
    /// <summary>
    /// Each callback only prints, with "alta", "cambio" or "baja" as the label, so a write shows up
    /// on the console as soon as the component reports it.
    /// </summary>
    public void AfterInsert(ModificacionesEntidades m, SevenAuthEntities c, DbTransaction t, bool g) { Mostrar("alta", m); }
    public void AfterUpdate(ModificacionesEntidades m, SevenAuthEntities c, DbTransaction t, bool g) { Mostrar("cambio", m); }
    public void AfterDelete(ModificacionesEntidades m, SevenAuthEntities c, DbTransaction t, bool g) { Mostrar("baja", m); }
}

static class Program
{
    /// <summary>
    /// Main assigns this before the first call to Sql, and every component below is built with it,
    /// so all of them use the system database file named on the command line.
    /// </summary>
    static string mConexion;

    /// <summary>
    /// Opens a new connection for each call and runs the whole text as one command, which is how
    /// the schema script and the multi-statement INSERT below are passed in a single call.
    /// </summary>
    static void Sql(string pSql)
    {
        using (var vCnn = new SQLiteConnection(mConexion))
        {
            vCnn.Open();
            new SQLiteCommand(pSql, vCnn).ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The list must be empty for the step to count as done. A non-empty list prints each message
    /// (Item1) and throws, so Main stops at the first failed step and the shared list is only
    /// reused while it is still empty.
    /// </summary>
    static void Validaciones(string pQue, List<Tuple<string, Exception>> pValidaciones)
    {
        Console.WriteLine("  {0}: {1}", pQue, pValidaciones.Count == 0 ? "hecho" : String.Join("; ", pValidaciones.Select(v => v.Item1)));
        if (pValidaciones.Count > 0)
            throw new InvalidOperationException(pQue);
    }

    /// <summary>
    /// Returns 2 for wrong usage, 1 if ana logs in although she should not, and 0 at the end; a
    /// failed step throws out of Main instead of returning.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("uso: SevenAuthEjemplo <archivo de base de datos>");
            return 2;
        }
        string vArchivo = Path.GetFullPath(args[0]);
        // The company database sits next to the system one, for example "/tmp/auth.db" gives
        // "/tmp/norte.db", because ConnectionFactory resolves the relative "Database" value
        // "norte.db" against the system database's folder.
        string vBaseEmpresa = Path.Combine(Path.GetDirectoryName(vArchivo), "norte.db");
        // Both files are deleted so every run starts from empty databases.
        File.Delete(vArchivo);
        File.Delete(vBaseEmpresa);
        mConexion = "Data Source=" + vArchivo + ";Foreign Keys=True;Pooling=True";
        // Builds the system schema from the script copied beside the program, before any row is
        // written.
        Sql(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SevenDatos", "SevenAuth.sql")));
        // Opening the connection creates the empty norte.db file; ConnectionFactory connects with
        // FailIfMissing=True, so the company database must exist before anything reaches it.
        new SQLiteConnection("Data Source=" + vBaseEmpresa).Open();
        HttpContext.Current.Application["LockMotorBD"] = "ManejadorMotor.SQLite, ManejadorSQLite";
        // One notifier instance is handed to every component that writes, so all changes below are
        // printed in order.
        var vNotificacion = new Notificaciones();

        // La instalación, su empresa genérica y el usuario SYSTEM: las filas que escribe el alta de la instalación con
        // el SQL de cada motor (SQL Server, PostgreSQL, MySQL), que no tiene uno para SQLite. Sin licencia (PM).
        Sql("INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (1, 'Central', 1);" +
            "INSERT INTO Empresa (IdEmpresa, Descripcion, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion) VALUES (1, 'Genérica', 0, 0, 0, 0, 1);" +
            "INSERT INTO Usuario (IdUsuario, UsuarioPsig, Nombre, Apellido, Email, Password, Cultura, Rol, EstadoRegistracion, FechaRegistro, FechaPassword, IntentosLoginRealizados) VALUES " +
            "(1, 'SYSTEM', 'Sistema', 'Seven', 'system@seven.test', '" + new CEncriptador().Encrypt("20200101") + "', 'ES', 0, 1, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 0);");
        // Loads the SYSTEM row just inserted with id 1; it is passed as the acting user to the
        // components that create the company, the user and the role.
        Usuario vSystem;
        using (var c = new ComponenteUsuario(mConexion))
            vSystem = c.UsuarioGet(1);

        // The test SMTP server is disposed when this block ends, so the mail it collected can only
        // be read inside the block.
        using (var vSmtp = new ServidorSmtp.Servidor())
        {
            Console.WriteLine("Canal de correo (al servidor SMTP de prueba en 127.0.0.1:{0}):", vSmtp.Puerto);
            var vCanal = new Canal { Codigo = "mailEjemplo", Descripcion = "Correo del ejemplo", Implementacion = "SevenAuthComponente.Utiles.ManejadorCanalEmail, SevenAuthComponente" };
            // Entries containing "=" are fixed values of the channel; bare names are fields that
            // each message fills in.
            foreach (var d in new[] { "Host=127.0.0.1", "Port=" + vSmtp.Puerto, "From=seven@ejemplo.test", "To", "CC", "BCC", "Subject", "Body", "BodyAsHtml" })
            {
                // For "Port=2525" the Codigo is "Port" and the stored value is "2525", with
                // MetadataType 0; for "To" the Codigo is "To", no value is stored and MetadataType
                // is 1. Only the text between the first and second "=" is kept as the value.
                var m = new CanalMetadata { Codigo = d.Split('=')[0], Texto = d.Split('=')[0], Tipo = "string", MaxOccurs = 10, MetadataType = d.Contains("=") ? 0 : 1 };
                if (d.Contains("=")) m.CanalMetadataValor.Add(new CanalMetadataValor { Ocurrencia = 1, Valor = d.Split('=')[1] });
                vCanal.CanalMetadata.Add(m);
            }
            var vValidaciones = new List<Tuple<string, Exception>>();
            using (var c = new ComponenteCanal(mConexion) { Notificacion = vNotificacion })
                c.Insert(vCanal, vValidaciones, "Ejemplo");
            Validaciones("canal", vValidaciones);
            using (var c = new ComponenteParametroGlobalEmpresaUsuario(mConexion) { Notificacion = vNotificacion })
            {
                long vIdParametro;
                using (var p = new ComponenteParametroGlobal(mConexion))
                    vIdParametro = p.ParametroGetPorNombre(0, "CanalEnvioMail").IdParametroGlobal;
                // Stores "mailEjemplo", the code of the channel just inserted, as the value of the
                // global parameter CanalEnvioMail for IdEmpresa 0.
                c.Insert(new ParametroGlobalEmpresaUsuario { IdParametroGlobal = vIdParametro, IdEmpresa = 0, Valor = "mailEjemplo" }, vValidaciones, "Ejemplo");
            }
            Validaciones("parámetro CanalEnvioMail", vValidaciones);

            Console.WriteLine("Empresa Norte, con su base de datos norte.db:");
            var vEmpresa = new Empresa { Descripcion = "Norte", Proveedor = "System.Data.SQLite", IdInstalacion = 1, CriterioAnteAusencia = true };
            using (var a = new ComponenteAtributosConexion(mConexion))
            {
                var vAtributo = a.AtributosConexionGet("Database");
                // The attribute is copied from the "Database" row read above, and its value
                // "norte.db" is the file name that ConnectionFactory later resolves.
                vEmpresa.EmpresaAtributosConexion.Add(new EmpresaAtributosConexion { AtributosConexion = new AtributosConexion { IdAtributoConexion = vAtributo.IdAtributoConexion, Nombre = vAtributo.Nombre, Tipo = vAtributo.Tipo }, Valor = "norte.db" });
            }
            using (var c = new ComponenteEmpresa(mConexion) { Notificacion = vNotificacion, Usuario = vSystem })
                c.Insert(vEmpresa, vValidaciones, "Ejemplo");
            // vEmpresa.IdEmpresa is read only after Insert, both here and for ana's membership
            // below.
            Validaciones("alta de la empresa " + vEmpresa.IdEmpresa, vValidaciones);

            Console.WriteLine("Usuario ana, en Norte:");
            // "Clave1" is the password used for the second login attempt at the end.
            var vAna = new Usuario { UsuarioPsig = "ana", Nombre = "Ana", Apellido = "Pérez", Email = "ana@ejemplo.test", Password = "Clave1", Cultura = "ES", FechaRegistro = DateTime.Now, FechaPassword = DateTime.Now };
            vAna.InstalacionUsuario.Add(new InstalacionUsuario { IdInstalacion = 1 });
            // EmpresaPrincipal marks Norte as ana's main company.
            vAna.EmpresaUsuario.Add(new EmpresaUsuario { IdEmpresa = vEmpresa.IdEmpresa, EmpresaPrincipal = true });
            using (var c = new ComponenteUsuario(mConexion) { Notificacion = vNotificacion, Usuario = vSystem })
                c.Insert(vAna, vValidaciones, "Ejemplo");
            Validaciones("alta del usuario " + vAna.IdUsuario, vValidaciones);
            // Lists the recipients of every mail that reached the test server up to this point.
            Console.WriteLine("  el servidor SMTP recibió {0} correo(s), para {1}", vSmtp.Mensajes.Count, String.Join(", ", vSmtp.Mensajes.SelectMany(m => m.Destinatarios)));

            Console.WriteLine("Rol Cajero de Norte, con ana:");
            long vIdRol;
            using (var c = new ComponenteRolEmpresa(mConexion) { Notificacion = vNotificacion, Usuario = vSystem })
                vIdRol = c.Insert(new RolEmpresa { IdEmpresa = vEmpresa.IdEmpresa, NombreRol = "Cajero", DescripcionRol = "Caja" }, vValidaciones, "Ejemplo").IdRolEmpresa;
            Validaciones("alta del rol " + vIdRol, vValidaciones);
            // The role object carries only its id and the new member, and is passed to Update with
            // "AgregarRolEmpresaUsuario".
            var vRol = new RolEmpresa { IdRolEmpresa = vIdRol };
            vRol.RolEmpresaUsuario.Add(new RolEmpresaUsuario { IdUsuario = vAna.IdUsuario, MotivoCreate = "Ejemplo" });
            using (var c = new ComponenteRolEmpresa(mConexion) { Notificacion = vNotificacion, Usuario = vSystem })
                c.Update(vRol, vValidaciones, "AgregarRolEmpresaUsuario");
            Validaciones("ana en el rol", vValidaciones);
        }

        Console.WriteLine("Login de ana:");
        using (var c = new ComponenteUsuario(mConexion) { Notificacion = vNotificacion })
        {
            // A wrong password comes back as a result with a code and a message rather than as an
            // exception.
            var r = c.UsuarioAutenticar("ana", "Otra", 1, "LogIn Usuario", new Sesion { TipoAcceso = "Browser" });
            Console.WriteLine("  con otra contraseña: código {0}, {1}", r.Codigo, r.MensajeError);
            try
            {
                // The correct password is expected to throw PsigException; reaching the next line
                // means the login went through, and Main returns 1.
                c.UsuarioAutenticar("ana", "Clave1", 1, "LogIn Usuario", new Sesion { TipoAcceso = "Browser" });
                Console.WriteLine("  con su contraseña: entró (no debería, sin licencia)");
                return 1;
            }
            catch (PsigException ex)
            {
                Console.WriteLine("  con su contraseña: rechazado por la licencia, código {0}: {1}", ex.Codigo, ex.Message);
            }
        }
        return 0;
    }
}
