using System;

namespace Utilidades.Constantes
{
    /// <summary>
    /// Datos de cada proveedor de base de datos de empresa (Empresa.Proveedor). Aquí las bases de datos de las empresas
    /// son archivos SQLite: el proveedor System.Data.SQLite es el único cuya cadena de conexión se arma.
    /// </summary>
    public static class ConstantesEmpresaProveedor
    {
        /// <summary>
        /// Motor del dblink del PSIG (variable MOTOR_PSIG).
        /// </summary>
        public static string GetMotorDblink(string pProveedor)
        {
            switch (pProveedor)
            {
                case "System.Data.SqlClient": return "SQLSERVER";
                case "MySQL.Data": return "MYSQL";
                case "Npgsql": return "POSTGRES";
                case "IBM.Data.DB2": return "DB2";
                case "Oracle.ManagedDataAccess.Client": return "ORACLE";
                case "System.Data.SQLite": return "SQLITE";
                default: throw new ArgumentException("Motor desconocido: " + pProveedor);
            }
        }

        /// <summary>
        /// Nombre del motor, con el que se elige cómo preparar la base de datos de la empresa.
        /// </summary>
        public static string GetDescripcionMotor(string pProveedor)
        {
            switch (pProveedor)
            {
                case "System.Data.SqlClient": return "SQLServer";
                case "MySQL.Data": return "MySQL";
                case "Npgsql": return "Postgres";
                case "IBM.Data.DB2": return "DB2";
                case "Oracle.ManagedDataAccess.Client": return "Oracle";
                case "System.Data.SQLite": return "SQLite";
                default: throw new ArgumentException("Motor desconocido: " + pProveedor);
            }
        }

        /// <summary>
        /// Comienzo de la cadena de conexión a la base de datos de la empresa, al que sigue el archivo.
        /// </summary>
        public static string GetComienzoConexionStringEmpresa(string pProveedor)
        {
            if (pProveedor == "System.Data.SQLite")
            {
                return "Data Source=";
            }
            throw new NotSupportedException("Motor sin base de datos de empresa disponible: " + pProveedor);
        }
    }
}
