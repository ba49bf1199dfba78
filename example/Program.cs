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
            vIdParametro = c.ParametroGetPorNombre(0, "CulturaInstalacion").IdParametroGlobal;
        using (var c = new ComponenteParametroGlobal(vConexion) { Notificacion = vNotificacion })
        {
            var p = new ParametroGlobal { IdParametroGlobal = vIdParametro, Nombre = "CulturaInstalacion", Descripcion = "Cultura de la instalación", Clasificacion = "General" };
            c.Update(p, vValidaciones, "Entidad");
            Console.WriteLine("  leído: {0} v{1}", c.ParametroGetPorNombre(0, "culturainstalacion").Descripcion, c.ParametroGetPorNombre(0, "CulturaInstalacion").VersionFila);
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

        foreach (var v in vValidaciones)
            Console.WriteLine("  validación: {0}", v.Item1);
        return vValidaciones.Count == 0 ? 0 : 1;
    }
}
