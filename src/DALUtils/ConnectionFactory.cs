using System.Data.Entity;
using System.Data.Odbc;
using System.Data.SQLite;
using System.IO;
using PSIGDatos;
using SevenDatos;
using Utilidades.Constantes;

namespace DALUtils
{
    /// <summary>
    /// Conexiones a la base de datos de una empresa. Aquí cada base de datos de empresa es un archivo SQLite,
    /// nombrado por el atributo de conexión "Database" de la empresa; un nombre relativo se toma en la carpeta
    /// de la base de datos del sistema. Las empresas con OrigenODBC la leen por ODBC (controlador SQLite3 de unixODBC).
    /// </summary>
    public class ConnectionFactory
    {
        private const string cAtributoBaseDatos = "Database";
        private readonly string mConnectionStringSistema;

        public ConnectionFactory(string pConnectionStringSistema)
        {
            mConnectionStringSistema = pConnectionStringSistema;
        }

        public ConnectionFactory(SevenAuthEntities pContexto)
        {
            mConnectionStringSistema = pContexto == null ? null : pContexto.Database.Connection.ConnectionString;
        }

        /// <summary>
        /// true si la empresa trabaja con su base de datos por Entity Framework; false si por ODBC (OrigenODBC).
        /// </summary>
        public bool EmpresaEsBaseDatos(Empresa pEmpresa)
        {
            return string.IsNullOrWhiteSpace(pEmpresa.OrigenODBC);
        }

        /// <summary>
        /// Contexto (PsigEntities) de la base de datos de la empresa.
        /// </summary>
        public DbContext GetContext(Empresa pEmpresa)
        {
            return new PsigEntities(GetConnectionStringEmpresaCompleto(pEmpresa, ConstantesEmpresaProveedor.GetComienzoConexionStringEmpresa(pEmpresa.Proveedor)));
        }

        /// <summary>
        /// Conexión ODBC, abierta (Rutina lee por ella y la cierra con CloseConnection), a la base de datos de la empresa.
        /// </summary>
        public OdbcConnection GetOdbcConnection(Empresa pEmpresa)
        {
            var vConexion = new OdbcConnection("Driver=SQLite3;Database=" + GetArchivoBaseDatos(pEmpresa) + ";NoCreat=1;");
            vConexion.Open();
            return vConexion;
        }

        /// <summary>
        /// Cadena de conexión completa a la base de datos de la empresa: pComienzo (el del proveedor) seguido del archivo.
        /// El archivo debe existir: la base de datos de la empresa no se crea aquí.
        /// </summary>
        public string GetConnectionStringEmpresaCompleto(Empresa pEmpresa, string pComienzo)
        {
            return pComienzo + GetArchivoBaseDatos(pEmpresa) + ";Foreign Keys=True;FailIfMissing=True";
        }

        private string GetArchivoBaseDatos(Empresa pEmpresa)
        {
            string vArchivo = UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, cAtributoBaseDatos);
            string vCarpetaSistema = Path.GetDirectoryName(Path.GetFullPath(new SQLiteConnectionStringBuilder(mConnectionStringSistema).DataSource));
            return Path.Combine(vCarpetaSistema, vArchivo);
        }
    }
}
