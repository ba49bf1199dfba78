/*
 * Manages Menu rows through an Entity Framework context: lookups by id or by code and company,
 * insertion, and update and deletion under a row lock taken through the lock engine loaded by
 * LoadAssemblyLock. Update and delete follow one sequence: open the connection, begin a
 * transaction and bind the context to it, read the company's IntentosBloqueoRegistro parameter as
 * the lock retry count, lock and fetch the stored row, change it, save through the lock engine,
 * and commit. Lock and version conflicts are added to the caller's validation list. Other failures
 * roll back and surface as PsigException with a numeric code. The parameter lookup uses
 * mConnectionString, which the context-based constructor sets explicitly.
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
    /// Componente de Menus.
    /// </summary>
    public class ComponenteMenu : EntidadesBase<SevenDatos.Menu>, IDisposable
    {
        /// <summary>
        /// Set only by the three-argument constructor; the other constructors leave it false.
        /// </summary>
        private readonly bool mEsPsig6;

        #region Metodos

        #region Constructor

        /// <summary>
        /// Builds the component from a connection string alone, leaving the context setup to the
        /// base class.
        /// </summary>
        public ComponenteMenu(string pConnectionString)
            : base(pConnectionString)
        {
        }

        /// <summary>
        /// Reuses a caller's context. The separate system connection string is kept in
        /// mConnectionString because update and delete open a
        /// ComponenteParametroGlobalEmpresaUsuario on it to read the lock retry count.
        /// </summary>
        public ComponenteMenu(SevenDatos.SevenAuthEntities pContext, string pConnectionStringSistema)
            : base(pContext)
        {
            mConnectionString = pConnectionStringSistema;
        }

        /// <summary>
        /// Also hands the lock engine's full class name to the base, together with the connection
        /// string.
        /// </summary>
        public ComponenteMenu(string pConnectionString, string pFullClassNameLockMotor, bool pEsPsig6)
            : base(pConnectionString, pFullClassNameLockMotor)
        {
            mEsPsig6 = pEsPsig6;
        }

        #endregion

        #region Metodos Menu

        /// <summary>
        /// Modifica un Menu existente.
        /// </summary>
        /// <param name="pMenu">Obligatorio</param>
        /// <param name="pValidaciones">Obligatorio</param>
        /// <param name="pDiccionario">Obligatorio</param>
        /// <param name="pPrograma">Obligatorio</param>
        /// <returns></returns>
        private SevenDatos.Menu MenusModificar(SevenDatos.Menu pMenu, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            // The connection is opened and the transaction begun before the try, so a failure in
            // either escapes without the rollback or the connection close below.
            DbTransaction oTransaction = null;
            UtilesConexion.OpenConnection(this.mContexto);
            UtilesConexion.BeginTransaction(this.mContexto, ref oTransaction);
            try
            {
                // Loads mAssemblyLock, which the locked fetch and the save below both go through.
                // The context is then bound to the open transaction so those statements run inside
                // it.
                LoadAssemblyLock();
                this.mContexto.Database.UseTransaction(oTransaction);
                // The retry count stays null when the company has no IntentosBloqueoRegistro
                // parameter. The lookup needs pMenu.Empresa.Instalacion loaded. A non-numeric
                // Valor makes Convert.ToInt32 throw FormatException, which the general catch turns
                // into code 200.
                int? oIntentosBloqueo = null;
                ComponenteParametroGlobalEmpresaUsuario oComponenteParametroGloblEmpr  = new ComponenteParametroGlobalEmpresaUsuario (mConnectionString);
                SevenDatos.ParametroGlobalEmpresaUsuario oParametrosGlobalEmpr = oComponenteParametroGloblEmpr.ParametroGetPorNombre(pMenu.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (oParametrosGlobalEmpr != null)
                {
                    oIntentosBloqueo = Convert.ToInt32(oParametrosGlobalEmpr.Valor);
                }
                Menu oMenuViejo;
                string[] oFilterParams = { "IdMenu" };
                object[] oFilterVals = { pMenu.IdMenu };
                // Locks and reads the stored row whose IdMenu equals pMenu.IdMenu. A Codigo of 0
                // means the row was locked and returned in oMenuViejo; any other code becomes a
                // validation entry instead of an exception.
                RetornoNegocio oRetorno = this.mAssemblyLock.EjecutarSentenciaLock(this.mContexto, oFilterParams, oFilterVals, out oMenuViejo, oIntentosBloqueo, "");
                if (oRetorno.Codigo == 0)
                {
                    // The stored row is attached so that SetValues below marks the changed columns
                    // of a tracked entity for update.
                    this.mContexto.Menu.Attach(oMenuViejo);
                    // Optimistic check: the edit is applied only when the caller's VersionFila
                    // matches the locked row's. Example: stored 4 and pMenu 4 saves the row with
                    // 5; stored 5 and pMenu 4 adds message 9 and saves nothing.
                    if (oMenuViejo.EqualsVersionFila(pMenu))
                    {
                        pMenu.VersionFila++;
                        // The increment happens before SetValues, so the new version is copied
                        // onto the tracked row together with the other values.
                        this.mContexto.Entry(oMenuViejo).CurrentValues.SetValues(pMenu);
                        // Records the change in pDiccionario from the tracked row after it has
                        // taken the new values, labelled with pPrograma.
                        this.CargarDatosEntidadADiccionario(oMenuViejo, Metodos.Update, pDiccionario, pPrograma, null);
                        try
                        {
                            this.mAssemblyLock.SaveChanges(this.mContexto);
                        }
                        catch (PsigException ex)
                        {
                            // Keeps the save error's code but replaces the text with the
                            // menu-specific description for that code.
                            throw new PsigException(ConstantesMenu.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }
                        oTransaction.Commit();
                    }
                    else
                    {

                        Tuple<string, Exception> oValidacion = new Tuple<string, Exception>(ConstantesMenu.GetDescripcion(9), null);
                        pValidaciones.Add(oValidacion);
                    }
                }
                else
                {
                    Tuple<string, Exception> oValidacion =
                        new Tuple<string, Exception>(Constantes.GetDescripcion(oRetorno.Codigo), oRetorno.ExcepcionPsig);
                    pValidaciones.Add(oValidacion);
                }
                // Returned on every path that does not throw, including lock and version failures,
                // so callers must check pValidaciones to know whether anything was saved.
                return pMenu;
            }
            catch (PsigException d)
            {
                // Errors already in PsigException form are rethrown as they are after the
                // transaction is undone.
                oTransaction.Rollback();
                throw d;
            }
            catch (Exception d)
            {
                oTransaction.Rollback();
                // Later checks overwrite earlier ones, so the last matching type wins.
                // ArgumentNullException gives 204, NotSupportedException 203 and
                // OptimisticConcurrencyException 121. ObjectDisposedException derives from
                // InvalidOperationException, so it ends at 201, not 202. Anything else, such as a
                // FormatException, stays at 200.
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
                // Closes the connection on every outcome once the try is entered, including the
                // validation paths that never commit.
                this.mContexto.Database.Connection.Close();
            }
        
        }

        #endregion

        #region Metodos Abstractos

        /// <summary>
        /// Inserta un Menu en el sistema.
        /// </summary>
        /// <param name="pObjeto">Obligatorio</param>
        /// <param name="pValidaciones">Obligatorio</param>
        /// <returns> El Menu insertado.</returns>
        protected override SevenDatos.Menu DoInsert(SevenDatos.Menu pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            // Here opening and beginning happen inside the try, so the catch blocks must handle a
            // transaction that was never created. Every failure is thrown, and pValidaciones is
            // never written.
            DbTransaction oTransaction = null;
            try
            {
                UtilesConexion.OpenConnection(this.mContexto);
                UtilesConexion.BeginTransaction(this.mContexto, ref oTransaction);
                LoadAssemblyLock();
                this.mContexto.Database.UseTransaction(oTransaction);
                // Marks pObjeto as added. It is written by the lock engine's SaveChanges inside
                // the bound transaction.
                this.mContexto.Menu.Add(pObjeto);
                try
                {
                    this.mAssemblyLock.SaveChanges(this.mContexto);
                }
                catch (PsigException ex)
                {
                    // Same code, with the menu-specific description.
                    throw new PsigException(SevenUtilidades.ConstantesMenu.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                }
                oTransaction.Commit();
                return pObjeto;

            }
            catch (PsigException ex)
            {
                // Rolls back only when a transaction was begun and still has a connection.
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
                // Same type-to-code mapping as in MenusModificar: the last matching type wins, and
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
        /// Only the "Entidad" key routes to MenusModificar, with the program label used in the
        /// change log. Any other key, including null, returns null without touching the database.
        /// </summary>
        protected override SevenDatos.Menu DoUpdate(SevenDatos.Menu pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            if (pContante == ConstantesComponenteMenu.Entidad)
            {
                return MenusModificar(pObjeto, pValidaciones, pDiccionario, "Modificación Menú");
            }
            return null;
        }

        /// <summary>
        /// Elimina un Menu existente.
        /// </summary>
        /// <param name="pObjeto">Obligatorio</param>
        /// <param name="pValidaciones">Obligatorio</param>
        /// <returns>Menu eliminado.</returns>
        protected override SevenDatos.Menu DoDelete(SevenDatos.Menu pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            // Uses the same locking sequence as MenusModificar, including the retry count read
            // from IntentosBloqueoRegistro and the connection opened before the try.
            DbTransaction oTransaction = null;
            SevenDatos.Menu oMenuViejo = null;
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
                string[] oFilterParams = { "IdMenu" };
                object[] oFilterVals = { pObjeto.IdMenu };
                Menu oMenuABorrar;
                // Locks and fetches the stored row by IdMenu into oMenuABorrar. A nonzero code
                // leaves oMenuViejo null, so the method returns null after adding the validation
                // entry.
                RetornoNegocio oRetorno = this.mAssemblyLock.EjecutarSentenciaLock(this.mContexto, oFilterParams, oFilterVals, out oMenuABorrar, oIntentosBloqueo, "");
                if (oRetorno.Codigo == 0)
                {
                    // The caller's instance is detached before the stored one is attached, because
                    // the context cannot track two objects with the same key.
                    oMenuViejo = pObjeto;
                    this.mContexto.Entry(oMenuViejo).State = System.Data.Entity.EntityState.Detached;
                    this.mContexto.Menu.Attach(oMenuABorrar);
                    // EliminarMenu first saves pending changes and then marks the row deleted. The
                    // SaveChanges just below is what writes the delete.
                    this.EliminarMenu(this.mContexto, oMenuABorrar);
                    try
                    {
                        this.mAssemblyLock.SaveChanges(this.mContexto);
                    }
                    catch (PsigException ex)
                    {
                        // The message is description 355 formatted with description 421; the save
                        // error's code is kept.
                        throw new PsigException(string.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(421)), ex, ex.Codigo);
                    }
                    oTransaction.Commit();
                }
                else
                {
                    Tuple<string, Exception> oValidacion =
                        new Tuple<string, Exception>(Constantes.GetDescripcion(oRetorno.Codigo), oRetorno.ExcepcionPsig);
                    pValidaciones.Add(oValidacion);
                }
                // pObjeto after a committed delete, null when the lock failed.
                return oMenuViejo;
            }
            catch (PsigException d)
            {
                oTransaction.Rollback();
                throw d;
            }
            catch (Exception d)
            {
                // Same type-to-code mapping as in MenusModificar.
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
                // Connection closed on every outcome, as in MenusModificar.
                this.mContexto.Database.Connection.Close();
            }
        }
        protected override List<SevenDatos.Menu> DoDeleteList(List<SevenDatos.Menu> pList, List<Tuple<string, Exception>> pValidaciones)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Funciones

        /// <summary>
        /// Devuelve un Menu buscado por id.
        /// </summary>
        /// <param name="pIdMenu">Obligatorio</param>
        /// <returns>Menu</returns>
        public SevenDatos.Menu MenuGet(long pIdMenu)
        {
            try
            {
                // FirstOrDefault runs the query inside the try and yields null when no menu has
                // that id. Query errors map to 201 for InvalidOperationException and to 200
                // otherwise.
                return this.mContexto.Menu.Where(m => m.IdMenu == pIdMenu).FirstOrDefault();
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
        /// Devuelve una Menu buscada por Codigo e IdEmpresa.
        /// </summary>
        /// <param name="pCodigoMenu">Obligatorio</param>
        /// <param name="pIdEmpresa">Obligatorio</param>
        /// <returns>Menu</returns>
        public SevenDatos.Menu MenuGet(string pCodigoMenu, long pIdEmpresa)
        {
            try
            {
                // Both the code and the company id must match. The result is null when none does
                // and the first row returned when several do, with the same error mapping as the
                // id lookup.
                return this.mContexto.Menu.Where(m => m.Codigo == pCodigoMenu && m.IdEmpresa == pIdEmpresa).FirstOrDefault();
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
        /// Elimina un Menu del sistema.
        /// </summary>
        /// <param name="pMenu">Obligatorio</param>
        private void EliminarMenu(SevenAuthEntities pContext, SevenDatos.Menu pMenu)
        {
            try
            {
                // Pending changes are saved through the lock engine before pMenu is marked for
                // removal. A save failure reports descriptions 355 and 421 with the original code.
                this.mAssemblyLock.SaveChanges(this.mContexto);
            }
            catch (PsigException ex)
            {
                throw new PsigException(string.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(421)), ex, ex.Codigo);
            }
            // Only marks the row as deleted; the caller must save again for the delete to reach
            // the database.
            this.mContexto.Menu.Remove(pMenu);
        }

        /// <summary>
        /// Adds nothing to the base disposal.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

        #endregion

        #endregion

  

    }
}
