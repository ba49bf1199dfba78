// Ejemplo: crea una base SevenAuth (SQLite) en la ruta dada y usa los componentes como lo hace el servicio web.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Web;
using Interfaces;
using SevenAuthComponente;
using SevenDatos;
using UtilesLogEntidad;

class Notificaciones : INotificacionEntidad
{
    static void Mostrar(string pQue, ModificacionesEntidades m)
    {
        Console.WriteLine("  [{0}] {1} {2}: {3}", pQue, m.Entidad, m.Clave, String.Join(", ", m.Campos.Select(c => c.Nombre + "=" + c.ValorNuevo)));
    }
    public void AfterInsert(ModificacionesEntidades m, SevenAuthEntities c, DbTransaction t, bool g) { Mostrar("alta", m); }
    public void AfterUpdate(ModificacionesEntidades m, SevenAuthEntities c, DbTransaction t, bool g) { Mostrar("cambio", m); }
    public void AfterDelete(ModificacionesEntidades m, SevenAuthEntities c, DbTransaction t, bool g) { Mostrar("baja", m); }
}

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("uso: SevenAuthEjemplo <archivo de base de datos>");
            return 2;
        }
        File.Delete(args[0]);
        string vConexion = "Data Source=" + args[0] + ";Foreign Keys=True;Pooling=True";
        using (var vCnn = new SQLiteConnection(vConexion))
        {
            vCnn.Open();
            new SQLiteCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SevenDatos", "SevenAuth.sql")), vCnn).ExecuteNonQuery();
        }
        HttpContext.Current.Application["LockMotorBD"] = "ManejadorMotor.SQLite, ManejadorSQLite";
        var vNotificacion = new Notificaciones();
        var vValidaciones = new List<Tuple<string, Exception>>();

        Console.WriteLine("Parámetro global:");
        long vIdParametro;
        using (var c = new ComponenteParametroGlobal(vConexion) { Notificacion = vNotificacion })
            vIdParametro = c.Insert(new ParametroGlobal { Nombre = "TemaEjemplo", Descripcion = "Tema", Clasificacion = "General" }, vValidaciones, "Ejemplo").IdParametroGlobal;
        using (var c = new ComponenteParametroGlobal(vConexion) { Notificacion = vNotificacion })
        {
            var p = new ParametroGlobal { IdParametroGlobal = vIdParametro, Nombre = "TemaEjemplo", Descripcion = "Tema visual del ejemplo", Clasificacion = "General" };
            c.Update(p, vValidaciones, "Entidad");
            Console.WriteLine("  leído: {0} v{1}", c.ParametroGetPorNombre(0, "temaejemplo").Descripcion, c.ParametroGetPorNombre(0, "TemaEjemplo").VersionFila);
        }

        Console.WriteLine("Traducciones:");
        using (var c = new ComponenteTraduccion(vConexion) { Notificacion = vNotificacion })
        {
            c.CargarTraducciones(new List<Traduccion> { new Traduccion { Codigo = "SALUDO", Cultura = "ES", Descripcion = "Hola" } });
            Console.WriteLine("  #SALUDO en ES: {0}", c.GetLiteral("#SALUDO", "ES"));
        }

        Console.WriteLine("Iconos:");
        using (var c = new ComponenteIconos(vConexion))
            Console.WriteLine("  iconos cargados: {0}", c.IconoGetAll().Count());

        Console.WriteLine("Correo (canal de correo y servidor SMTP de prueba):");
        using (var vSmtp = new ServidorSmtp.Servidor())
        {
            var vCanal = new Canal { Codigo = "mailEjemplo", Descripcion = "Correo del ejemplo", Implementacion = "SevenAuthComponente.Utiles.ManejadorCanalEmail, SevenAuthComponente" };
            foreach (var d in new[] { "Host=127.0.0.1", "Port=" + vSmtp.Puerto, "From=seven@ejemplo.test", "To", "CC", "BCC", "Subject", "Body", "BodyAsHtml" })
            {
                var m = new CanalMetadata { Codigo = d.Split('=')[0], Texto = d.Split('=')[0], Tipo = "string", MaxOccurs = 10, MetadataType = d.Contains("=") ? 0 : 1 };
                if (d.Contains("=")) m.CanalMetadataValor.Add(new CanalMetadataValor { Ocurrencia = 1, Valor = d.Split('=')[1] });
                vCanal.CanalMetadata.Add(m);
            }
            using (var c = new SevenAuthComponente.Mensajeria.ComponenteCanal(vConexion) { Notificacion = vNotificacion })
                c.Insert(vCanal, vValidaciones, "Ejemplo");
            using (var vCnn = new SQLiteConnection(vConexion))
            {
                vCnn.Open();
                new SQLiteCommand("INSERT INTO ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, Valor) SELECT IdParametroGlobal, 0, 'mailEjemplo' FROM ParametroGlobal WHERE Nombre = 'CanalEnvioMail'", vCnn).ExecuteNonQuery();
            }
            var r = new SevenAuthComponente.Utiles.EmailCanal(vConexion, "ManejadorMotor.SQLite, ManejadorSQLite", 1).EnviarEmail(new List<string> { "ana@ejemplo.test" }, new List<string>(), new List<string>(), "Bienvenida", "Hola Ana", false);
            Console.WriteLine("  envío: código {0}; el servidor recibió {1} mensaje(s) para {2}", r.Codigo, vSmtp.Mensajes.Count, String.Join(", ", vSmtp.Mensajes.SelectMany(x => x.Destinatarios)));
        }

        foreach (var v in vValidaciones)
            Console.WriteLine("  validación: {0}", v.Item1);
        return vValidaciones.Count == 0 ? 0 : 1;
    }
}
