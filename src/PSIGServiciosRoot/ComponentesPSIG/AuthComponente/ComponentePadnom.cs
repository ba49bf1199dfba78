/*
 * Manages Padnom rows through an Entity Framework context, offering lookup by id or by code and
 * company, insertion, and locked update and deletion. Locked operations open the connection, begin
 * a transaction the context is bound to, take the retry count from the company parameter
 * IntentosBloqueoRegistro, lock and read the stored row through mAssemblyLock, apply the change,
 * save through the same lock engine and commit. A failed lock or a VersionFila mismatch adds an
 * entry to the caller's validation list and saves nothing. Other failures roll back and are thrown
 * as PsigException carrying a numeric code. mConnectionString feeds the parameter lookup and is
 * assigned directly by the context-based constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GenericClases;
using System.Data.Common;
using PsigInterfaces;
using UtilesLogEntidad;
using UtilesGenerales;
using SevenUtilidades;
using SevenDatos;
using PsigException = UtilesGenerales.Excepciones.PsigException;

namespace SevenAuthComponente
{
    /// <summary>
    /// Componente de Padnom.
    /// </summary>
    public class ComponentePadnom : EntidadesBase<SevenDatos.Padnom>, IDisposable
    {
        /// <summary>
        /// Only the three-argument constructor assigns this; it is false for the other two.
        /// </summary>
        private readonly bool mEsPsig6;

        #region Metodos

        #region Constructor

        /// <summary>
        /// Connection-string-only construction; the base class sets up the context.
        /// </summary>
        public ComponentePadnom(string pConnectionString)
            : base(pConnectionString)
        {
        }

        /// <summary>
        /// Shares the caller's context. The system connection string is stored separately because
        /// update and delete read the IntentosBloqueoRegistro parameter through a
        /// ComponenteParametroGlobalEmpresaUsuario built on it.
        /// </summary>
        public ComponentePadnom(SevenDatos.SevenAuthEntities pContext, string pConnectionStringSistema)
            : base(pContext)
        {
            mConnectionString = pConnectionStringSistema;
        }

        /// <summary>
        /// Passes the lock engine's full class name to the base along with the connection string.
        /// </summary>
        public ComponentePadnom(string pConnectionString, string pFullClassNameLockMotor, bool pEsPsig6)
            : base(pConnectionString, pFullClassNameLockMotor)
        {
            mEsPsig6 = pEsPsig6;
        }

        #endregion

        #region Metodos Padnom

        /// <summary>
        /// Modifica un Padnom existente.
        /// </summary>
        /// <param name="pPadnom">Obligatorio</param>
        /// <param name="pValidaciones">Obligatorio</param>
        /// <param name="pDiccionario">Obligatorio</param>
        /// <param name="pPrograma">Obligatorio</param>
        /// <returns></returns>
        private SevenDatos.Padnom PadnomModificar(SevenDatos.Padnom pPadnom, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            // Opening and beginning sit outside the try, so if either fails there is no rollback
            // and the finally block does not run.
            DbTransaction oTransaction = null;
            UtilesConexion.OpenConnection(this.mContexto);
            UtilesConexion.BeginTransaction(this.mContexto, ref oTransaction);
            try
            {
                // The lock engine must be loaded before the locked read and save. Binding the
                // context to the transaction makes both part of it.
                LoadAssemblyLock();
                this.mContexto.Database.UseTransaction(oTransaction);
                // A null retry count is passed when the parameter is missing.
                // pPadnom.Empresa.Instalacion must be loaded for the lookup. A Valor that is not
                // an integer throws FormatException, reported as code 200.
                int? oIntentosBloqueo = null;
                ComponenteParametroGlobalEmpresaUsuario oComponenteParametroGloblEmpr  = new ComponenteParametroGlobalEmpresaUsuario (mConnectionString);
                SevenDatos.ParametroGlobalEmpresaUsuario oParametrosGlobalEmpr = oComponenteParametroGloblEmpr.ParametroGetPorNombre(pPadnom.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (oParametrosGlobalEmpr != null)
                {
                    oIntentosBloqueo = Convert.ToInt32(oParametrosGlobalEmpr.Valor);
                }
                Padnom oPadnomViejo;
                string[] oFilterParams = { "IdPadnom" };
                object[] oFilterVals = { pPadnom.IdPadnom };
                // Locks and fetches the row with pPadnom.IdPadnom into oPadnomViejo. Only Codigo 0
                // continues; other codes go to pValidaciones with their description and exception.
                RetornoNegocio oRetorno = this.mAssemblyLock.EjecutarSentenciaLock(this.mContexto, oFilterParams, oFilterVals, out oPadnomViejo, oIntentosBloqueo, "");
                if (oRetorno.Codigo == 0)
                {
                    // Tracking the stored row lets SetValues below mark the columns that differ as
                    // modified.
                    this.mContexto.Padnom.Attach(oPadnomViejo);
                    // The update proceeds only if both versions agree. Example: stored VersionFila
                    // 7 and pPadnom 7 is saved as 8; stored 8 and pPadnom 7 adds message 9 from
                    // ConstantesPadnom and nothing is saved.
                    if (oPadnomViejo.EqualsVersionFila(pPadnom))
                    {
                        // Bumped before SetValues so the saved row carries the new version.
                        pPadnom.VersionFila++;
                        this.mContexto.Entry(oPadnomViejo).CurrentValues.SetValues(pPadnom);
                        // Logs the update into pDiccionario from the tracked row once it holds the
                        // new values, under pPrograma.
                        this.CargarDatosEntidadADiccionario(oPadnomViejo, Metodos.Update, pDiccionario, pPrograma, null);
                        try
                        {
                            this.mAssemblyLock.SaveChanges(this.mContexto);
                        }
                        catch (PsigException ex)
                        {
                            // Same error code, with the Padnom-specific description.
                            throw new PsigException(ConstantesPadnom.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }
                        
                        oTransaction.Commit();
                    }
                    else
                    {

                        Tuple<string, Exception> oValidacion = new Tuple<string, Exception>(ConstantesPadnom.GetDescripcion(9), null);
                        pValidaciones.Add(oValidacion);
                    }
                }
                else
                {
                    Tuple<string, Exception> oValidacion =
                        new Tuple<string, Exception>(Constantes.GetDescripcion(oRetorno.Codigo), oRetorno.ExcepcionPsig);
                    pValidaciones.Add(oValidacion);
                }
                // pPadnom comes back on every non-throwing path, whether or not anything was
                // saved; pValidaciones tells them apart.
                return pPadnom;
            }
            catch (PsigException d)
            {
                // PsigException passes through unchanged once the transaction is rolled back.
                oTransaction.Rollback();
                throw d;
            }
            catch (Exception d)
            {
                oTransaction.Rollback();
                // Each matching check overwrites the code, so the last match wins.
                // OptimisticConcurrencyException gives 121, ArgumentNullException 204 and
                // NotSupportedException 203. ObjectDisposedException is a subclass of
                // InvalidOperationException, so it becomes 201 rather than 202. Unlisted types
                // such as FormatException keep 200.
                int oInt = 200;
                if (d is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    oInt = 121;
                }
                if (d is System.ArgumentNullException)
                {
                    oInt = 204;
                }
                if (d is NotSupportedException)
                {
                    oInt = 203;
                }
                if (d is ObjectDisposedException)
                {
                    oInt = 202;
                }
                if (d is InvalidOperationException)
                {
                    oInt = 201;
                }
                throw new PsigException(Constantes.GetDescripcion(oInt), d, oInt);
            }
            finally
            {
                // Runs after every outcome inside the try, closing the connection even when
                // nothing was committed.
                this.mContexto.Database.Connection.Close();
            }
        
        }

        #endregion

        #region Metodos Abstractos

        /// <summary>
        /// Inserta un Padnom en el sistema.
        /// </summary>
        /// <param name="pObjeto">Obligatorio</param>
        /// <param name="pValidaciones">Obligatorio</param>
        /// <returns> El Padnom insertado.</returns>
        protected override SevenDatos.Padnom DoInsert(SevenDatos.Padnom pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            // Opening and beginning are inside the try here, so the catch blocks may see a
            // transaction that was never created. Nothing is added to pValidaciones; every failure
            // is thrown.
            DbTransaction oTransaction = null;
            try
            {
                UtilesConexion.OpenConnection(this.mContexto);
                UtilesConexion.BeginTransaction(this.mContexto, ref oTransaction);
                LoadAssemblyLock();
                this.mContexto.Database.UseTransaction(oTransaction);
                // Queued as added, then written by the lock engine inside the transaction.
                this.mContexto.Padnom.Add(pObjeto);
                try
                {
                    this.mAssemblyLock.SaveChanges(this.mContexto);
                }
                catch (PsigException ex)
                {
                    // Keeps the code and uses the Padnom-specific description.
                    throw new PsigException(SevenUtilidades.ConstantesPadnom.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                }
                oTransaction.Commit();
                return pObjeto;

            }
            catch (PsigException ex)
            {
                // Rollback is attempted only for a transaction that exists and still has a
                // connection.
                if (oTransaction != null && oTransaction.Connection != null)
                {
                    oTransaction.Rollback();
                }
                throw ex;
            }
            catch (Exception ex)
            {
                if (oTransaction != null && oTransaction.Connection != null)
                {
                    oTransaction.Rollback();
                }
                // Uses the same last-match-wins mapping as PadnomModificar;
                // InvalidOperationException and its subclasses end at 201.
                int oInt = 200;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    oInt = 121;
                }
                if (ex is System.ArgumentNullException)
                {
                    oInt = 204;
                }
                if (ex is NotSupportedException)
                {
                    oInt = 203;
                }
                if (ex is ObjectDisposedException)
                {
                    oInt = 202;
                }
                if (ex is InvalidOperationException)
                {
                    oInt = 201;
                }
                throw new PsigException(Constantes.GetDescripcion(oInt), ex, oInt);
            }
        }

        /// <summary>
        /// Routes only the "Entidad" key to PadnomModificar, with the change-log label. Any other
        /// key, including null, yields null and leaves the database untouched.
        /// </summary>
        protected override SevenDatos.Padnom DoUpdate(SevenDatos.Padnom pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            if (pContante == ConstantesComponentePadnom.Entidad)
            {
                return PadnomModificar(pObjeto, pValidaciones, pDiccionario, "Modificación Padnom");
            }
            return null;
        }

        /// <summary>
        /// Elimina un Padnom existente.
        /// </summary>
        /// <param name="pObjeto">Obligatorio</param>
        /// <param name="pValidaciones">Obligatorio</param>
        /// <returns>Padnom eliminado.</returns>
        protected override SevenDatos.Padnom DoDelete(SevenDatos.Padnom pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            // Same lock sequence as PadnomModificar, including the retry count from
            // IntentosBloqueoRegistro and the connection opened outside the try.
            DbTransaction oTransaction = null;
            SevenDatos.Padnom oPadnomViejo = null;
            UtilesConexion.OpenConnection(this.mContexto);
            UtilesConexion.BeginTransaction(this.mContexto, ref oTransaction);
            try
            {
                LoadAssemblyLock();
                this.mContexto.Database.UseTransaction(oTransaction);
                int? oIntentosBloqueo = null;
                ComponenteParametroGlobalEmpresaUsuario oComponenteParametroGloblEmpr = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                SevenDatos.ParametroGlobalEmpresaUsuario oParametrosGlobalEmpr = oComponenteParametroGloblEmpr.ParametroGetPorNombre(pObjeto.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (oParametrosGlobalEmpr != null)
                {
                    oIntentosBloqueo = Convert.ToInt32(oParametrosGlobalEmpr.Valor);
                }
                string[] oFilterParams = { "IdPadnom" };
                object[] oFilterVals = { pObjeto.IdPadnom };
                Padnom oPadnomABorrar;
                // Locks the stored row by IdPadnom into oPadnomABorrar. On a nonzero code
                // oPadnomViejo stays null, so null is returned alongside the validation entry.
                RetornoNegocio oRetorno = this.mAssemblyLock.EjecutarSentenciaLock(this.mContexto, oFilterParams, oFilterVals, out oPadnomABorrar, oIntentosBloqueo, "");
                if (oRetorno.Codigo == 0)
                {
                    // The caller's object is detached first so that attaching the stored object
                    // with the same key does not conflict in the context.
                    oPadnomViejo = pObjeto;
                    this.mContexto.Entry(oPadnomViejo).State = System.Data.Entity.EntityState.Detached;
                    this.mContexto.Padnom.Attach(oPadnomABorrar);
                    // EliminarPadnom saves pending changes and then marks the row deleted. This
                    // following SaveChanges is the one that performs the delete.
                    this.EliminarPadnom(this.mContexto, oPadnomABorrar);
                    try
                    {
                        this.mAssemblyLock.SaveChanges(this.mContexto);
                    }
                    catch (PsigException ex)
                    {
                        // Description 355 formatted with description 423, keeping the original
                        // code.
                        throw new PsigException(string.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(423)), ex, ex.Codigo);
                    }
                    oTransaction.Commit();
                }
                else
                {
                    Tuple<string, Exception> oValidacion =
                        new Tuple<string, Exception>(Constantes.GetDescripcion(oRetorno.Codigo), oRetorno.ExcepcionPsig);
                    pValidaciones.Add(oValidacion);
                }
                // The caller's pObjeto on success, null if the lock was not obtained.
                return oPadnomViejo;
            }
            catch (PsigException d)
            {
                oTransaction.Rollback();
                throw d;
            }
            catch (Exception d)
            {
                // Same type-to-code mapping as PadnomModificar.
                oTransaction.Rollback();
                int oInt = 200;
                if (d is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    oInt = 121;
                }
                if (d is System.ArgumentNullException)
                {
                    oInt = 204;
                }
                if (d is NotSupportedException)
                {
                    oInt = 203;
                }
                if (d is ObjectDisposedException)
                {
                    oInt = 202;
                }
                if (d is InvalidOperationException)
                {
                    oInt = 201;
                }
                throw new PsigException(Constantes.GetDescripcion(oInt), d, oInt);
            }
            finally
            {
                // Always closes the connection once the try is entered.
                this.mContexto.Database.Connection.Close();
            }
        }
        protected override List<SevenDatos.Padnom> DoDeleteList(List<SevenDatos.Padnom> pList, List<Tuple<string, Exception>> pValidaciones)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Funciones

        /// <summary>
        /// Devuelve un Padnom buscado por id.
        /// </summary>
        /// <param name="pIdPadnom">Obligatorio</param>
        /// <returns>Padnom</returns>
        public SevenDatos.Padnom PadnomGet(long pIdPadnom)
        {
            try
            {
                // The query runs inside the try because FirstOrDefault executes it. The result is
                // null for an unknown id. InvalidOperationException maps to 201 and any other
                // error to 200.
                return this.mContexto.Padnom.Where(m => m.IdPadnom == pIdPadnom).FirstOrDefault();
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(201),
                ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(200),
                ex, 200);
            }
        }

        /// <summary>
        /// Devuelve un Padnom buscado por Codigo e IdEmpresa.
        /// </summary>
        /// <param name="pCodigoPadnom">Obligatorio</param>
        /// <param name="pIdEmpresa">Obligatorio</param>
        /// <returns>Padnom</returns>
        public SevenDatos.Padnom PadnomGet(string pCodigoPadnom, long pIdEmpresa)
        {
            try
            {
                // Matches on both code and company id. It returns null if none match and the first
                // row returned if several do, and maps errors as in the id lookup.
                return this.mContexto.Padnom.Where(m => m.Codigo == pCodigoPadnom && m.IdEmpresa == pIdEmpresa).FirstOrDefault();
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(201),
                ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(200),
                ex, 200);
            }
        }

        /// <summary>
        /// Elimina un Padnom del sistema.
        /// </summary>
        /// <param name="pPadnom">Obligatorio</param>
        private void EliminarPadnom(SevenAuthEntities pContext, SevenDatos.Padnom pPadnom)
        {
            try
            {
                // Saves any pending changes through the lock engine first. A failure is rethrown
                // with descriptions 355 and 423 and the original code.
                this.mAssemblyLock.SaveChanges(this.mContexto);
            }
            catch (PsigException ex)
            {
                throw new PsigException(string.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(423)), ex, ex.Codigo);
            }
            // Removal only marks the row deleted; the caller's next save writes it.
            this.mContexto.Padnom.Remove(pPadnom);
        }

        /// <summary>
        /// Delegates directly to the base disposal.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

        #endregion

        #endregion

    }
}
