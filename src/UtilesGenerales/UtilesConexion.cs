using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using UtilesGenerales.Excepciones;

namespace UtilesGenerales
{
    /// <summary>
    /// Manejo de la conexión y de la transacción de un contexto.
    /// </summary>
    public static class UtilesConexion
    {
        /// <summary>
        /// Abre la conexión del contexto si no está abierta; un fallo se informa como ConnectionPsigException (código 100).
        /// </summary>
        public static void OpenConnection(DbContext pContexto)
        {
            if (pContexto.Database.Connection.State == ConnectionState.Open)
                return;
            try
            {
                pContexto.Database.Connection.Open();
            }
            catch (Exception ex)
            {
                throw new ConnectionPsigException(Constantes.GetDescripcion(100), ex, 100);
            }
        }

        public static void CloseConnection(DbContext pContexto)
        {
            if (pContexto.Database.Connection.State != ConnectionState.Closed)
                pContexto.Database.Connection.Close();
        }

        /// <summary>
        /// Abre la conexión si hace falta y comienza una transacción sobre ella; el llamador la asigna con UseTransaction.
        /// </summary>
        public static void BeginTransaction(DbContext pContexto, ref DbTransaction pTransaccion)
        {
            OpenConnection(pContexto);
            try
            {
                pTransaccion = pContexto.Database.Connection.BeginTransaction();
            }
            catch (Exception ex)
            {
                throw new TransactionPsigException(Constantes.GetDescripcion(101), ex, 101);
            }
        }

        public static bool InTransaction(DbContext pContexto)
        {
            return pContexto.Database.CurrentTransaction != null;
        }

        /// <summary>
        /// Descarta los cambios pendientes del contexto después de un SaveChanges fallido.
        /// </summary>
        public static void RollBack(DbContext pContexto)
        {
            foreach (var vEntrada in pContexto.ChangeTracker.Entries().Where(e => e.State != EntityState.Unchanged).ToList())
            {
                if (vEntrada.State == EntityState.Added)
                    vEntrada.State = EntityState.Detached;
                else
                    vEntrada.Reload();
            }
        }

        public static void RollBackTransaccion(DbContext pContexto, bool pEsNuevaTransaccion, DbTransaction pTransaccion)
        {
            if (pEsNuevaTransaccion && pTransaccion != null)
                pTransaccion.Rollback();
        }

        public static void CerrarConexion(DbContext pContexto, bool pEsNuevaTransaccion)
        {
            if (pEsNuevaTransaccion)
                CloseConnection(pContexto);
        }
    }
}
