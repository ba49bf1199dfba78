/*
 * Reads and writes ServidoresActualizadores rows through the Entity Framework context `mContexto`,
 * which comes from `EntidadesBase`. The lookups query the context directly and wrap any failure in
 * a `PsigException`. The update and delete paths follow the same steps: open a connection, begin a
 * transaction and tell the context to use it, lock the target row by primary key through
 * `mAssemblyLock`, then apply changes, save and commit. Insert adds the entity and saves it inside
 * its own transaction without a row lock. Refused locks and version mismatches are appended to the
 * caller's `pValidaciones` list rather than thrown, while other errors roll back and surface as
 * `PsigException` with a code chosen by exception type.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;



using GenericClases;


using SevenDatos;
using SevenUtilidades;

using UtilesEF;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;


namespace SevenAuthComponente
{
    /// <summary>
    ///     Componente ComponenteServidores
    /// </summary>
    public class ComponenteServidores : 
	EntidadesBase<ServidoresActualizadores>, 
	IDisposable
    {
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="pConnectionString"></param>
        public ComponenteServidores(string pConnectionString) : base(pConnectionString)
        {
        }

		/// <summary>
		/// Looks up one server by numeric id; `FirstOrDefault` yields null when no row matches, so
		/// callers must check for null rather than expect an exception. A failure is rethrown as
		/// `PsigException` with description 351, tagged with the null-parameter code for
		/// `ArgumentNullException` and the generic code for anything else.
		/// </summary>
		public ServidoresActualizadores ServidorGet(long pIdServidor)
		{
			try
			{
                return mContexto.ServidoresActualizadores.Where(serv => serv.IdServidoresActualizadores == pIdServidor).FirstOrDefault();
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(351), ex, ConstantesComponente.CodigoExcepcionParametroNulo);
			}
			catch (Exception ex)
			{
				throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(351), ex, ConstantesComponente.CodigoExcepcionGenerica);
			}
		}

        /// <summary>
        /// Same as `ServidorGet` but matches the `IP` column exactly, spaces included; if several
        /// rows share an IP, the first one the query returns is used.
        /// </summary>
        public ServidoresActualizadores ServidorGetIP(string pIP)
        {
            try
            {
                return mContexto.ServidoresActualizadores.Where(serv => serv.IP == pIP).FirstOrDefault();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(351), ex, ConstantesComponente.CodigoExcepcionParametroNulo);
            }
            catch (Exception ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(351), ex, ConstantesComponente.CodigoExcepcionGenerica);
            }
        }

        public ServidoresActualizadores ServidorGetIpMaq(string pIPMaq)
        {
            try
            {
                return mContexto.ServidoresActualizadores.Where(serv => (serv.IP.Replace(" ", "") + "-" + serv.NombreMaquina.Replace(" ", ""))== pIPMaq.Replace(" ","")).FirstOrDefault();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(351), ex, ConstantesComponente.CodigoExcepcionParametroNulo);
            }
            catch (Exception ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(351), ex, ConstantesComponente.CodigoExcepcionGenerica);
            }
        }

        /// <summary>
        /// Returns the set itself, not a materialised list, so the query only runs when the caller
        /// enumerates or filters it, and errors raised at that point are not wrapped by these catch
        /// blocks.
        /// </summary>
        public IQueryable<ServidoresActualizadores> ServidoresGetAll()
        {
            try
            {
                return mContexto.ServidoresActualizadores;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(351), ex, ConstantesComponente.CodigoExcepcionParametroNulo);
            }
            catch (Exception ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(351), ex, ConstantesComponente.CodigoExcepcionGenerica);
            }
        }

        /// <summary>
        /// Modificar 
        /// </summary>
        /// <param name="pServidorActualizadores"></param>
        /// <param name="pValidaciones"></param>
        /// <param name="pDiccionario"></param>
        /// <param name="pPrograma"></param>
        /// <returns></returns>
        private ServidoresActualizadores ServidorModificar(ServidoresActualizadores pServidorActualizadores, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            DbTransaction transaction = null;
            // The connection is opened and the transaction begun explicitly so that the lock
            // statement and the later save run on one connection inside one transaction.
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaction);
            try
            {
                LoadAssemblyLock();

                // Binding the context to this transaction makes `SaveChanges` enlist in it, so the
                // single `Commit` below covers both the lock and the write.
                mContexto.Database.UseTransaction(transaction);

                #region StoreProcedure

                string[] lCamposPk = { "IdServidoresActualizadores" };
                object[] lValoresPk = { pServidorActualizadores.IdServidoresActualizadores };
                ServidoresActualizadores lServidorActualizador;
                // Locks the row identified by the primary-key names and values and returns it
                // through the out parameter. `lRetorno.Codigo` is 0 on success; any other value is
                // a description code passed back to the caller.
                var lRetorno = mAssemblyLock.EjecutarSentenciaLock(mContexto, lCamposPk, lValoresPk, out lServidorActualizador);

                #endregion

                #region Procesa Resultado de Lock

                if (lRetorno.Codigo == 0)
                {
                    // Attaching the locked copy makes the context track it, so `SetValues` below
                    // turns into an update of that row.
                    mContexto.ServidoresActualizadores.Attach(lServidorActualizador);

                    // Optimistic check: the caller's copy must carry the same row version as the
                    // locked row. Otherwise the row changed after the caller read it, and message
                    // 9 is reported instead of saving.
                    if (lServidorActualizador.EqualsVersionFila(pServidorActualizadores))
                    {
                        // The increment is made on the caller's object before its values are
                        // copied, so the saved row and the returned object both carry the new
                        // version, e.g. version 4 read, 5 written.
                        pServidorActualizadores.VersionFila++;
                        
                        mContexto.Entry(lServidorActualizador).CurrentValues.SetValues(pServidorActualizadores);

                        // Records the entity's values in `pDiccionario` as an `Update` labelled
                        // with `pPrograma`, before the save runs.
                        CargarDatosEntidadADiccionario(lServidorActualizador, Metodos.Update, pDiccionario, pPrograma); 

                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException ex)
                        {
                            // Save errors are re-described from the servers' own message table,
                            // keeping the original code.
                            throw new PsigException(ConstantesServidoresActualizadores.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }

                        transaction.Commit();
                    }
                    else
                    {
                        // On a version mismatch nothing is saved or committed; the finally block
                        // still closes the connection.
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesServidoresActualizadores.GetDescripcion(9), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(lRetorno.Codigo), lRetorno.ExcepcionPsig));

                }
                #endregion

                // The caller's object comes back whether or not the row was saved, so success can
                // only be told by `pValidaciones` gaining no new entry.
                return pServidorActualizadores;
            }
            catch (PsigException ex)
            {
                // Undoes the lock and any pending write, then rethrows the existing
                // `PsigException`.
                transaction.Rollback();
                throw ex;
            }
            catch (Exception ex)
            {
                transaction.Rollback();

                // The type checks run in sequence and a later match overwrites an earlier one, so
                // the last matching check decides the code.
                int lCodigoError = ConstantesComponente.CodigoExcepcionGenerica;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionConcurrencia;
                }
                if (ex is ArgumentNullException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionParametroNulo;
                }
                if (ex is NotSupportedException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionMetodoNoValido;
                }
                if (ex is ObjectDisposedException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionObjetoYaClaseaso;
                }
                if (ex is InvalidOperationException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionOperacionInvalida;
                }

                throw new PsigException(Constantes.GetDescripcion(lCodigoError), ex, lCodigoError);
            }
            finally
            {
                // Runs on every exit from the try, including the validation paths that neither
                // commit nor throw.
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Implementación :EntidadesBase
        /// </summary>
        /// <param name="pObjeto"></param>
        /// <param name="pValidaciones"></param>
        /// <returns></returns>
        protected override ServidoresActualizadores DoInsert(ServidoresActualizadores pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            // Unlike update and delete, insert opens the connection and begins the transaction
            // inside the try and takes no row lock.
            DbTransaction transaction = null;
            try
            {
                UtilesConexion.OpenConnection(mContexto);
                UtilesConexion.BeginTransaction(mContexto, ref transaction);

                LoadAssemblyLock();

                mContexto.Database.UseTransaction(transaction);
                // `Add` marks the new entity for insertion; the same instance passed in is
                // returned after the commit.
                mContexto.ServidoresActualizadores.Add(pObjeto);

                try
                {
                    mAssemblyLock.SaveChanges(mContexto);
                }
                catch (PsigException ex)
                {
                    throw new PsigException(ConstantesServidoresActualizadores.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                }

                transaction.Commit();
                return pObjeto;

            }
            catch (PsigException ex)
            {
                // Rolls back only when a transaction exists and still has a connection, which
                // covers failures raised before `BeginTransaction` completed.
                if (transaction != null && transaction.Connection != null)transaction.Rollback();
                throw ex;
            }
            catch (Exception ex)
            {
                if (transaction != null && transaction.Connection != null)transaction.Rollback();
                
                int lCodigoError = ConstantesComponente.CodigoExcepcionGenerica;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionConcurrencia;
                }
                if (ex is ArgumentNullException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionParametroNulo;
                }
                if (ex is NotSupportedException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionMetodoNoValido;
                }
                if (ex is ObjectDisposedException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionObjetoYaClaseaso;
                }
                if (ex is InvalidOperationException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionOperacionInvalida;
                }
                throw new PsigException(Constantes.GetDescripcion(lCodigoError), ex, lCodigoError);
            }
        }

        /// <summary>
        /// Implementación EntidadesBase
        /// </summary>
        /// <param name="pObjeto"></param>
        /// <param name="pContante"></param>
        /// <param name="pValidaciones"></param>
        /// <param name="pDiccionario"></param>
        /// <returns></returns>
        protected override ServidoresActualizadores DoUpdate(ServidoresActualizadores pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            // Only the "Entidad" update kind is handled; any other `pContante` returns null
            // without touching the database or `pValidaciones`.
            if (pContante == "Entidad")	return ServidorModificar(pObjeto, pValidaciones, pDiccionario, "Modificación Servidores");
            return null;
        }
        /// <summary>
        /// Implementación EntidadesBase
        /// </summary>
        /// <param name="pObjeto"></param>
        /// <param name="pValidaciones"></param>
        /// <returns></returns>
        protected override ServidoresActualizadores DoDelete(ServidoresActualizadores pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            DbTransaction transaction = null;
            ServidoresActualizadores lServidorActualizador = null;

            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaction);
            try
            {
                LoadAssemblyLock();

                mContexto.Database.UseTransaction(transaction);

                string[] lCamposPk = { "IdServidoresActualizadores" };
                object[] lValoresPk = { pObjeto.IdServidoresActualizadores };
                ServidoresActualizadores lServidorActualizador2;
                // Locks the row to be deleted by primary key and hands back the stored copy, which
                // is what gets removed.
                var lRetorno = mAssemblyLock.EjecutarSentenciaLock(mContexto, lCamposPk, lValoresPk, out lServidorActualizador2);

                if (lRetorno.Codigo == 0)
                {
                    lServidorActualizador = pObjeto;
                    // The caller's instance is detached so the context never tracks two objects
                    // with the same key when the locked copy is attached next; Entity Framework
                    // refuses such a duplicate.
                    mContexto.Entry(lServidorActualizador).State = System.Data.Entity.EntityState.Detached;

                    mContexto.ServidoresActualizadores.Attach(lServidorActualizador2);
                    // Deletion goes through the locked copy, not the caller's object.
                    EliminarServidoresActualizadores(mContexto, lServidorActualizador2);

                    try
                    {
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex)
                    {
                        // Save errors become message 355 formatted with text 406, keeping the
                        // original code.
                        throw new PsigException(string.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(406)), ex, ex.Codigo);
                    }

                    transaction.Commit();
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(lRetorno.Codigo), lRetorno.ExcepcionPsig));

                }

                // Returns the caller's object after a committed delete, or null when the lock was
                // refused and the reason was added to `pValidaciones`.
                return lServidorActualizador;
            }
            catch (PsigException ex)
            {
                transaction.Rollback();
                throw ex;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                int lCodigoError = ConstantesComponente.CodigoExcepcionGenerica;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionConcurrencia;
                }
                if (ex is ArgumentNullException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionParametroNulo;
                }
                if (ex is NotSupportedException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionMetodoNoValido;
                }
                if (ex is ObjectDisposedException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionObjetoYaClaseaso;
                }
                if (ex is InvalidOperationException)
                {
                    lCodigoError = ConstantesComponente.CodigoExcepcionOperacionInvalida;
                }
                throw new PsigException(Constantes.GetDescripcion(lCodigoError), ex, lCodigoError);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }

        private void EliminarServidoresActualizadores(SevenAuthEntities pContext, ServidoresActualizadores pServidorActualizador)
        {
            try
            {
                // Pending changes are flushed first. The removal marked afterwards is only written
                // by the next `SaveChanges`, which `DoDelete` calls right after this method
                // returns.
                mAssemblyLock.SaveChanges(mContexto);
            }
            catch (PsigException ex)
            {
                throw new PsigException(string.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(406)), ex, ex.Codigo);
            }
            mContexto.ServidoresActualizadores.Remove(pServidorActualizador);
        }

        public string GetPkServidorActualizador(ServidoresActualizadores pServidorActualizador)
        {
            // The entity must already be tracked by the context, since `GetObjectStateEntry`
            // throws `InvalidOperationException` for an untracked object; the key text itself is
            // built by `UtilesEF.GetEntityKeys` from that entry.
            return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pServidorActualizador));
        }

        public override void Dispose()
        {
            base.Dispose();
        }

	
    }
}
