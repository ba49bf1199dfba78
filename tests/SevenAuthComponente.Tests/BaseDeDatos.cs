/*
 * Gives each test class instance its own SQLite database file in the temp directory, built from
 * the SevenAuth.sql script that sits next to the test binaries. Ejecutar and Escalar open a fresh
 * connection for each statement or single-value read. Dispose clears the connection pools before
 * deleting the file. Notificaciones keeps every entity notification the components raise, so tests
 * can assert on them.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Web;
using Interfaces;
using SevenDatos;
using UtilesLogEntidad;

namespace SevenAuthComponente.Tests
{
    /// <summary>
    /// Una base SevenAuth nueva por prueba, creada con el esquema que se entrega con la biblioteca.
    /// </summary>
    public abstract class BaseDeDatos : IDisposable
    {
        /// <summary>
        /// A new Guid per instance; xUnit builds one instance per test, so tests never share a
        /// file.
        /// </summary>
        protected readonly string Archivo = Path.Combine(Path.GetTempPath(), "sevenauth-" + Guid.NewGuid().ToString("N") + ".db");
        protected readonly string ConnectionString;
        protected readonly Notificaciones Notificacion = new Notificaciones();

        protected BaseDeDatos()
        {
            HttpContext.Current.Application["LockMotorBD"] = "ManejadorMotor.SQLite, ManejadorSQLite";
            // Foreign Keys=True turns on SQLite foreign key enforcement for every connection
            // opened with this string.
            ConnectionString = "Data Source=" + Archivo + ";Foreign Keys=True;Pooling=True";
            // The whole schema script runs as one ExecuteNonQuery, which executes each statement
            // in turn.
            Ejecutar(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SevenDatos", "SevenAuth.sql")));
        }

        protected void Ejecutar(string pSql)
        {
            using (var vConexion = new SQLiteConnection(ConnectionString))
            {
                vConexion.Open();
                using (var vComando = new SQLiteCommand(pSql, vConexion))
                    vComando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the first column of the first row; SQLite integers come back as long, hence the
        /// comparisons with 1L.
        /// </summary>
        protected object Escalar(string pSql)
        {
            using (var vConexion = new SQLiteConnection(ConnectionString))
            {
                vConexion.Open();
                using (var vComando = new SQLiteCommand(pSql, vConexion))
                    return vComando.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            // Pooled connections keep the file open; clearing the pools first lets File.Delete
            // remove it.
            SQLiteConnection.ClearAllPools();
            File.Delete(Archivo);
        }
    }

    public class Notificaciones : INotificacionEntidad
    {
        /// <summary>
        /// Entries are appended in arrival order; the context, transaction and flag arguments are
        /// ignored.
        /// </summary>
        public readonly List<ModificacionesEntidades> Recibidas = new List<ModificacionesEntidades>();

        public void AfterInsert(ModificacionesEntidades pModificacion, SevenAuthEntities pContexto, DbTransaction pTransaccion, bool pGuardar) { Recibidas.Add(pModificacion); }
        public void AfterUpdate(ModificacionesEntidades pModificacion, SevenAuthEntities pContexto, DbTransaction pTransaccion, bool pGuardar) { Recibidas.Add(pModificacion); }
        public void AfterDelete(ModificacionesEntidades pModificacion, SevenAuthEntities pContexto, DbTransaction pTransaccion, bool pGuardar) { Recibidas.Add(pModificacion); }
    }
}
