using System.Data.SQLite;
using System.IO;
using PSIGDatos;
using PsigInterfaces;
using SevenDatos;
using UtilesPasaje6A7AltaEmpresa;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Base de las pruebas de actualizadores, menús y recursos: una instalación (sin PM) con su empresa genérica (1)
    /// y dos empresas, Norte (2), con su base de datos de empresa, y Sur (3).
    /// </summary>
    public abstract class ActualizadoresMenusBase : BaseDeDatos, System.IDisposable
    {
        /// <summary>
        /// The same lock engine name BaseDeDatos stores in application state. Tests pass it
        /// explicitly to components built on a caller's context.
        /// </summary>
        protected const string LockMotorBD = "ManejadorMotor.SQLite, ManejadorSQLite";
        /// <summary>
        /// A new file name per instance, so no two tests share a company database. It sits next to
        /// the system database and Dispose deletes it.
        /// </summary>
        protected readonly string ArchivoEmpresa = "empresa-" + System.Guid.NewGuid().ToString("N") + ".db";

        protected ActualizadoresMenusBase()
        {
            // Company 1 is the installation's generic company, with TrabajaBD 0. Only Norte (2)
            // gets a Database connection attribute, so Sur has no company database of its own.
            Ejecutar(@"INSERT INTO Instalacion (IdInstalacion, Descripcion, IdEmpresaGenerica) VALUES (1, 'Central', 1);
INSERT INTO Empresa (IdEmpresa, Descripcion, Proveedor, CriterioAnteAusencia, CriterioAnteContradiccion, TrabajaBD, TrabajaEnSeven, IdInstalacion) VALUES
 (1, 'Empresa Genérica - Central', 'System.Data.SQLite', 0, 0, 0, 1, 1), (2, 'Norte', 'System.Data.SQLite', 0, 0, 1, 1, 1), (3, 'Sur', 'System.Data.SQLite', 0, 0, 1, 1, 1);
INSERT INTO EmpresaAtributosConexion (IdEmpresa, IdAtributoConexion, Valor) SELECT 2, IdAtributoConexion, '" + ArchivoEmpresa + "' FROM AtributosConexion WHERE Nombre = 'Database';");
        }

        /// <summary>
        /// Crea la base de datos de la empresa Norte, como el alta de empresa, y ejecuta en ella pSql.
        /// </summary>
        protected void EjecutarEnEmpresa(string pSql)
        {
            // The Database attribute holds only the file name, so the path is resolved against the
            // folder of the system database.
            string vArchivo = Path.Combine(Path.GetDirectoryName(Archivo), ArchivoEmpresa);
            using (var vContexto = new PsigEntities("Data Source=" + vArchivo))
            {
                // Builds the company schema the way company creation does, before pSql runs. pSql
                // can therefore use those tables.
                UtilesAltaEmpresaFactory.GetUtilesAltaEmpresa("SQLite", vContexto).ModificacionesBDEmpresa();
                vContexto.Database.ExecuteSqlCommand(pSql);
            }
        }

        /// <summary>
        /// El ambiente con que el servicio llama a los manejadores del PSIG: la empresa leída del sistema.
        /// </summary>
        protected AmbienteDeEjecucion Ambiente(SevenAuthEntities pContexto, long pIdEmpresa)
        {
            // Empresa is read through pContexto, so that context tracks it. ConnectionString
            // points the handlers at the system database.
            return new AmbienteDeEjecucion { Empresa = pContexto.Empresa.Find(pIdEmpresa), ConnectionStringSistema = ConnectionString };
        }

        /// <summary>
        /// Hides BaseDeDatos.Dispose. Because this class lists IDisposable again, the call through
        /// the interface reaches this method. The base runs first, clearing the SQLite pools before
        /// the company file is deleted.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            File.Delete(Path.Combine(Path.GetDirectoryName(Archivo), ArchivoEmpresa));
        }
    }
}
