/*
 * Reads and writes AccionSistema rows through the inherited Entity Framework context mContexto.
 * The read methods filter by id, by concept or controller plus action name, or by type flag, and
 * several join Defscom rows to list actions in their configured position. Insert, update and
 * delete each follow the same sequence: open the context's connection, begin a DbTransaction, load
 * mAssemblyLock and enlist the context in the transaction, then save and commit or roll back.
 * Update and delete first take a row lock through mAssemblyLock. When a business rule blocks the
 * change they add a message to pValidaciones instead of throwing, and any other failure is
 * rethrown as a PsigException carrying a numeric code.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using GenericClases;
using SevenDatos;
using UtilesGenerales;
using UtilesGenerales.Excepciones;

namespace SevenAuthComponente
{
	/// <summary>
	/// Supplies the base class's insert, update and delete hooks for AccionSistema, plus query
	/// helpers that callers either enumerate themselves or receive as materialized lists.
	/// </summary>
	public class ComponenteAccionSistema : EntidadesBase<AccionSistema>, IDisposable
	{
		/// <summary>
		/// Only the constructor that takes a lock engine class name sets this flag; the other
		/// constructors leave it false.
		/// </summary>
		private readonly bool mEsPsig6;

		//Publics
		public ComponenteAccionSistema(string pConnectionString)
			: base(pConnectionString)
		{
		}

		/// <summary>
		/// Reuses a context the caller already owns. The second string is stored as the system
		/// connection string rather than being passed to the base.
		/// </summary>
		public ComponenteAccionSistema(SevenAuthEntities pContext, string pConnectionStringSistema)
			: base(pContext)
		{
            mConnectionString = pConnectionStringSistema;
		}

		/// <summary>
		/// The lock engine class name goes to the base, which is where mAssemblyLock is later
		/// loaded from in LoadAssemblyLock.
		/// </summary>
		public ComponenteAccionSistema(string pConnectionString, string pFullClassNameLockMotor, bool pEsPsig6)
			: base(pConnectionString, pFullClassNameLockMotor)
		{
			mEsPsig6 = pEsPsig6;
		}

		/// <summary>
		/// Returns the first row with this key, or null when none exists.
		/// </summary>
		public AccionSistema AccionSistemaGet(long pIdAccionSistema)
		{
			try
			{
				return mContexto.AccionSistema.Where(a => a.IdAccionSistema == pIdAccionSistema).FirstOrDefault();
			}
			catch (InvalidOperationException ex)
			{
				// An InvalidOperationException maps to the ExcepcionValorRequerido code; every
				// other failure maps to ExcepcionLogica.
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionValorRequerido), ex, (int)Constantes.ParametrosExceptions.ExcepcionValorRequerido);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionLogica), ex, (int)Constantes.ParametrosExceptions.ExcepcionLogica);
			}
		}

		/// <summary>
		/// Both values must match exactly. The method returns the first matching row, or null.
		/// </summary>
		public AccionSistema AccionSistemaGet(string pConcepto, string pAccionPsig)
		{
			try
			{
				return mContexto.AccionSistema.Where(r => r.Concepto == pConcepto && r.AccionPsig == pAccionPsig).FirstOrDefault();
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula), ex, (int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionLogica), ex, (int)Constantes.ParametrosExceptions.ExcepcionLogica);
			}
		}

		/// <summary>
		/// The query is deferred: it runs when the caller enumerates it, which happens outside this
		/// try block. General actions come back sorted by Concepto and then by AccionPsig.
		/// </summary>
		public IQueryable<AccionSistema> AccionSistemaGetAccionGral()
		{
			try
			{
				return mContexto.AccionSistema.Where(a => a.AccionGeneral == true).OrderBy(a => a.Concepto).ThenBy(a => a.AccionPsig);
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula), ex, (int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionLogica), ex, (int)Constantes.ParametrosExceptions.ExcepcionLogica);
			}
		}

		/// <summary>
		/// Looks a row up by its controller and action pair, the same pair that
		/// AccionSistemaExiste(string, string) tests.
		/// </summary>
		public AccionSistema AccionSistemaGetControladorAccionPsig(string pControladorPsig, string pAccionPsig)
		{
			try
			{
				return mContexto.AccionSistema.Where(r => r.ControladorPsig == pControladorPsig && r.AccionPsig == pAccionPsig).FirstOrDefault();
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula), ex, (int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionLogica), ex, (int)Constantes.ParametrosExceptions.ExcepcionLogica);
			}
		}

		/// <summary>
		/// Returns a deferred query over every row with this action name, which can span several
		/// controllers.
		/// </summary>
		public IQueryable<AccionSistema> AccionSistemaGetAccionPsig(string pAccionPsig)
		{
			try
			{
				return mContexto.AccionSistema.Where(r=>r.AccionPsig==pAccionPsig);
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula), ex, (int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionLogica), ex, (int)Constantes.ParametrosExceptions.ExcepcionLogica);
			}
		}

		/// <summary>
		/// Without a filter this returns all rows. With a filter it keeps rows whose Concepto,
		/// ControladorPsig or AccionPsig contains the text. Either way the rows are ordered by the
		/// uppercased controller and then the uppercased action.
		/// </summary>
		public IQueryable<AccionSistema> AccionSistemaGetAll(string pFiltroBusqueda = null)
		{
			try
			{
				if (pFiltroBusqueda == null)
				{
					return mContexto.AccionSistema.OrderBy(a => a.ControladorPsig.ToUpper()).ThenBy(a => a.AccionPsig.ToUpper());
				}
				else
				{
					// The filter and the columns are both lowercased, which makes the match
					// case-insensitive. For example, "Alta" becomes "alta" and matches a Concepto
					// of "ALTA cliente".
					string filtroBusqueda = pFiltroBusqueda.ToLower();
					return mContexto.AccionSistema.Where(a => a.Concepto.ToLower().Contains(filtroBusqueda) ||
																   a.ControladorPsig.ToLower().Contains(filtroBusqueda) ||
																   a.AccionPsig.ToLower().Contains(filtroBusqueda)
																   ).OrderBy(a => a.ControladorPsig.ToUpper()).ThenBy(a => a.AccionPsig.ToUpper());
				}
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula), ex, (int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionLogica), ex, (int)Constantes.ParametrosExceptions.ExcepcionLogica);
			}
		}

		/// <summary>
		/// The action type is matched as an exact string, accents included. Each recognised type
		/// filters on its own boolean flag, and pFiltroBusqueda plays no part in the query.
		/// </summary>
		public IQueryable<AccionSistema> AccionSistemaGetPorTipoAccion(string pTipoAccion = null, string pFiltroBusqueda = null)
		{
			try
			{
				IQueryable<AccionSistema> IQI_AccionsGral = null;
				// A null or unrecognised pTipoAccion matches no case, so the method returns null
				// rather than an empty query.
				switch (pTipoAccion)
				{
					case "Acción línea":
						IQI_AccionsGral = mContexto.AccionSistema.Where(a => a.AccionLinea == true).OrderBy(a => a.ControladorPsig.ToUpper()).ThenBy(a => a.AccionPsig.ToUpper());
						break;
					case "Acción marca":
						IQI_AccionsGral = mContexto.AccionSistema.Where(a => a.AccionMarca == true).OrderBy(a => a.ControladorPsig.ToUpper()).ThenBy(a => a.AccionPsig.ToUpper());
						break;
					case "Acción general":
						IQI_AccionsGral = mContexto.AccionSistema.Where(a => a.AccionGeneral == true).OrderBy(a => a.ControladorPsig.ToUpper()).ThenBy(a => a.AccionPsig.ToUpper());
						break;
					case "Acción toolbar":
						IQI_AccionsGral = mContexto.AccionSistema.Where(a => a.AccionToolBar == true).OrderBy(a => a.ControladorPsig.ToUpper()).ThenBy(a => a.AccionPsig.ToUpper());
						break;
					case "Acción menú":
						IQI_AccionsGral = mContexto.AccionSistema.Where(a => a.AccionMenu == true).OrderBy(a => a.ControladorPsig.ToUpper()).ThenBy(a => a.AccionPsig.ToUpper());
						break;
				}
				// Callers must handle null here, as well as a deferred query that runs later.
				return IQI_AccionsGral;
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula), ex, (int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionLogica), ex, (int)Constantes.ParametrosExceptions.ExcepcionLogica);
			}
		}
		/// <summary>
		/// Same type mapping as AccionSistemaGetPorTipoAccion, but restricted to one EntidadBase.
		/// Results are sorted by Concepto and then by AccionPsig instead of by controller.
		/// </summary>
		public IQueryable<AccionSistema> AccionSistemaGetPorTipoAccionEntidadBase(string pTipoAccion = null, string pEntidadBase = null, string pFiltroBusqueda = null)
		{
			try
			{
				IQueryable<AccionSistema> IQI_AccionsGral = null;
				switch (pTipoAccion)
				{
					case "Acción línea":
						IQI_AccionsGral = mContexto.AccionSistema.Where(a => a.AccionLinea == true && a.EntidadBase == pEntidadBase)
												.OrderBy(a => a.Concepto)
												.ThenBy(a => a.AccionPsig);
						break;
					case "Acción marca":
						IQI_AccionsGral = mContexto.AccionSistema.Where(a => a.AccionMarca == true && a.EntidadBase == pEntidadBase)
												.OrderBy(a => a.Concepto)
												.ThenBy(a => a.AccionPsig);
						break;
					case "Acción general":
						IQI_AccionsGral = mContexto.AccionSistema.Where(a => a.AccionGeneral == true && a.EntidadBase == pEntidadBase)
												.OrderBy(a => a.Concepto)
												.ThenBy(a => a.AccionPsig);
						break;
					case "Acción toolbar":
						IQI_AccionsGral = mContexto.AccionSistema.Where(a => a.AccionToolBar == true && a.EntidadBase == pEntidadBase)
												.OrderBy(a => a.Concepto)
												.ThenBy(a => a.AccionPsig);
						break;
					case "Acción menú":
						// The menu case filters only on AccionMenu and does not compare
						// EntidadBase.
						IQI_AccionsGral = mContexto.AccionSistema.Where(a => a.AccionMenu == true)
												.OrderBy(a => a.Concepto)
												.ThenBy(a => a.AccionPsig);
						break;
					// A null or unknown type returns every non-menu action of the given entity.
					// So, unlike the method above, this one never returns null.
					default:
						IQI_AccionsGral = mContexto.AccionSistema.Where(a => a.EntidadBase == pEntidadBase && a.AccionMenu == false)
												.OrderBy(a => a.Concepto)
												.ThenBy(a => a.AccionPsig);
						break;
				}
				return IQI_AccionsGral;
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula), ex, (int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionLogica), ex, (int)Constantes.ParametrosExceptions.ExcepcionLogica);
			}
		}

		/// <summary>
		/// Runs the same lookup as AccionSistemaGet(long) and reports only whether a row came back.
		/// </summary>
		public bool AccionSistemaExiste(long pIdAccionSistema)
		{
			try
			{
				// FirstOrDefault yields null when no row has this key, which turns into false
				// below.
				var AccionSistema = mContexto.AccionSistema.Where(a => a.IdAccionSistema == pIdAccionSistema).FirstOrDefault();
				return AccionSistema != null ? true : false;
			}
			catch (InvalidOperationException ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionValorRequerido), ex, (int)Constantes.ParametrosExceptions.ExcepcionValorRequerido);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionLogica), ex, (int)Constantes.ParametrosExceptions.ExcepcionLogica);
			}
		}

		/// <summary>
		/// True when at least one row has this controller and action pair.
		/// </summary>
		public bool AccionSistemaExiste(string pControladorPsig, string pAccionPsig)
		{
			try
			{
				var AccionSistema = mContexto.AccionSistema.Where(r => r.ControladorPsig == pControladorPsig && r.AccionPsig == pAccionPsig).FirstOrDefault();
				return AccionSistema != null ? true : false;
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula), ex, (int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionLogica), ex, (int)Constantes.ParametrosExceptions.ExcepcionLogica);
			}
		}

        //Private
        private AccionSistema AccionSistemaModificar(AccionSistema pAccionSistema, List<Tuple<string, Exception>> pValidaciones, List<UtilesLogEntidad.ModificacionesEntidades> pDiccionario)
        {
            // The connection is opened and the transaction begun before the try block, so a
            // failure in either of them skips the rollback and the finally block.
            DbTransaction DbTran = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref DbTran);
            try
            {
                // LoadAssemblyLock must run before the first use of mAssemblyLock below.
                LoadAssemblyLock();
                // Enlisting the context in DbTran makes the lock statement and SaveChanges share
                // one transaction, so the lock stays held until Commit or Rollback.
                mContexto.Database.UseTransaction(DbTran);
                // The column names and the values are paired by position for the lock statement.
                string[] ListaCampos = { "IdAccionSistema" };
				object[] ValoresCampos = { pAccionSistema.IdAccionSistema };
                AccionSistema LOCK_AccionSistema;
                // Locks the stored row and returns it through the out parameter. Retorno.Codigo is
                // 0 on success; otherwise it holds an error code together with ExcepcionPsig.
                RetornoNegocio Retorno = mAssemblyLock.EjecutarSentenciaLock(mContexto, ListaCampos, ValoresCampos, out LOCK_AccionSistema);
                if (Retorno.Codigo == 0)
                {
                    // Attaching the locked copy lets the context track it, so the SetValues
                    // changes below are saved as an update.
                    mContexto.AccionSistema.Attach(LOCK_AccionSistema);
                    // Optimistic concurrency check. The edit applies only when the caller's
                    // VersionFila still matches the stored row.
                    if (LOCK_AccionSistema.EqualsVersionFila(pAccionSistema))
                    {
                        // The version is raised on the caller's object so that SetValues copies
                        // the new number too. For example, if both sides hold 3, the row is saved
                        // with 4 and the returned object also carries 4.
                        pAccionSistema.VersionFila++;
                        mContexto.Entry(LOCK_AccionSistema).CurrentValues.SetValues(pAccionSistema);
                        // Records the changed values in pDiccionario under the given description
                        // before saving.
                        base.CargarDatosEntidadADiccionario(LOCK_AccionSistema, Metodos.Update, pDiccionario, "Modificación Acción Sistema");
						try
						{
							mAssemblyLock.SaveChanges(mContexto);
						}
						catch (PsigException ex)
						{
							// Keeps the original code but swaps in the AccionSistema-specific
							// description for that code.
							throw new PsigException(SevenUtilidades.ConstantesAccionSistema.GetDescripcion(ex.Codigo), ex, ex.Codigo);
						}
						// The commit happens only after a successful save. The version-mismatch
						// and lock-failure branches reach the finally block without committing.
						DbTran.Commit();
                    }
                    else //ha actualizado la entidad
                    {
                        // Another writer changed the row since the caller read it. The conflict is
                        // reported as a validation message, not as an exception.
                        pValidaciones.Add(new Tuple<string, Exception>(SevenUtilidades.ConstantesAccionSistema.GetDescripcion((int)SevenUtilidades.ConstantesAccionSistema.ParametrosExceptions.EntidadActualizada), null));
                    }
                }
                else
                {
                    // The lock failed. Its code's description and any exception go back through
                    // pValidaciones.
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(Retorno.Codigo), Retorno.ExcepcionPsig));
                }
                // The input object is returned on every path that does not throw, so callers have
                // to inspect pValidaciones to know whether the update was applied.
                return pAccionSistema;
            }
            catch (PsigException Ex)
            {
                // PsigExceptions are already coded, so they are rethrown after the rollback
                // without being wrapped again.
                DbTran.Rollback();
                throw Ex;
            }
            catch (Exception Ex)
            {
                DbTran.Rollback();
                // Each matching type check overwrites Codigo, so when an exception matches several
                // checks the last one decides the code.
                int Codigo = (int)Constantes.ParametrosExceptions.ExcepcionLogica;
                if (Ex is System.Data.Entity.Core.OptimisticConcurrencyException) { Codigo = (int)Constantes.ParametrosExceptions.EliminacionErronea; }
                if (Ex is ArgumentNullException) { Codigo = (int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula; }
                if (Ex is NotSupportedException) { Codigo = (int)Constantes.ParametrosExceptions.SuccionNoSoportada; }
                if (Ex is ObjectDisposedException) { Codigo = (int)Constantes.ParametrosExceptions.ObjetoEliminado; }
                if (Ex is InvalidOperationException) { Codigo = (int)Constantes.ParametrosExceptions.ExcepcionValorRequerido; }
                throw new PsigException(Constantes.GetDescripcion(Codigo), Ex, Codigo);
            }
            finally
            {
                // Closes the connection on every exit, including after a commit and after a
                // rethrow.
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Inserts without a row lock, since there is no existing row to lock. The same transaction
        /// sequence as the other writes is used.
        /// </summary>
        protected override AccionSistema DoInsert(AccionSistema pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
			DbTransaction DbTran=null;
			try
			{
				UtilesConexion.OpenConnection(mContexto);
				UtilesConexion.BeginTransaction(mContexto, ref DbTran);
				LoadAssemblyLock();
				mContexto.Database.UseTransaction(DbTran);
				// Add marks the entity as Added, and the SaveChanges below issues the INSERT
				// inside DbTran.
				mContexto.AccionSistema.Add(pObjeto);
				try
				{
					mAssemblyLock.SaveChanges(mContexto);
				}
				catch (PsigException ex)
				{
					// A save failure keeps its code but gets the AccionSistema-specific
					// description.
					throw new PsigException(SevenUtilidades.ConstantesAccionSistema.GetDescripcion(ex.Codigo), ex, ex.Codigo);
				}
				DbTran.Commit();
				// Returns the same instance that was passed in, now tracked by the context and
				// saved.
				return pObjeto;
			}
			catch (PsigException Ex)
			{
				// Checks the transaction's Connection before rolling back, so a transaction with
				// no connection is not rolled back.
				if (DbTran.Connection != null) { DbTran.Rollback(); }
				throw Ex;
			}
			catch (Exception Ex)
			{
				if (DbTran.Connection != null) { DbTran.Rollback(); }
				// Uses the same type-to-code mapping as the update and delete methods, with the
				// last matching check winning.
				int Codigo = (int)Constantes.ParametrosExceptions.ExcepcionLogica;
				if (Ex is System.Data.Entity.Core.OptimisticConcurrencyException) { Codigo = (int)Constantes.ParametrosExceptions.EliminacionErronea; }
				if (Ex is ArgumentNullException) { Codigo = (int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula; }
				if (Ex is NotSupportedException) { Codigo = (int)Constantes.ParametrosExceptions.SuccionNoSoportada; }
				if (Ex is ObjectDisposedException) { Codigo = (int)Constantes.ParametrosExceptions.ObjetoEliminado; }
				if (Ex is InvalidOperationException) { Codigo = (int)Constantes.ParametrosExceptions.ExcepcionValorRequerido; }
				throw new PsigException(Constantes.GetDescripcion(Codigo), Ex, Codigo);
			}
        }

		/// <summary>
		/// Walks the first pPosicion company groups and deletes each company's explotación
		/// semaphore, passing the company's TrabajaEnSeven flag. pPosicion is an exclusive bound,
		/// so 2 covers groups 0 and 1, and it must not exceed the list's count.
		/// </summary>
		private void BorrarSemaforos(List<Tuple<string, Exception>> pValidaciones, List<IGrouping<Empresa, RolEmpresaAccionSistema>> pRolEmpresaAccionSistemas, int pPosicion, SevenAuthEntities pContexto, string pConnectionStringSistema)
		{
			for (int i = 0; i < pPosicion; i++)
			{
				Empresa EM_Empresa = pRolEmpresaAccionSistemas[i].Key;
				ManejoSemaforo.BorrarSemaforoExplotacion(EM_Empresa, pContexto, mAssemblyLock, pValidaciones, true, null, EM_Empresa.TrabajaEnSeven, pConnectionStringSistema);
			}
		}

        /// <summary>
        /// Only the "Entidad" constant routes to AccionSistemaModificar. Any other value returns
        /// null without touching the database.
        /// </summary>
        protected override AccionSistema DoUpdate(AccionSistema pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<UtilesLogEntidad.ModificacionesEntidades> pDiccionario)
        {
            if (pContante == "Entidad")
            {
                return AccionSistemaModificar(pObjeto, pValidaciones, pDiccionario);
            }
            return null;
        }

		/// <summary>
		/// Deletes only after taking the row lock and confirming that nothing else refers to the
		/// action. Each blocking reference adds its own validation message and leaves the row in
		/// place.
		/// </summary>
		protected override AccionSistema DoDelete(AccionSistema pObjeto, List<Tuple<string, Exception>> pValidaciones)
		{
			DbTransaction DbTran = null;
            // Remains null if the lock fails, and is set to the caller's object once the lock
            // succeeds.
            AccionSistema AccionSistemaEliminada = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref DbTran);
            try
            {
                AccionSistema LOCK_AccionSistema;
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(DbTran);
                string[] ListaCampos = { "IdAccionSistema" };
                object[] ValoresCampos = { pObjeto.IdAccionSistema };
                // Locks the row by its key, the same way AccionSistemaModificar does, and returns
                // the stored copy.
                RetornoNegocio Retorno = mAssemblyLock.EjecutarSentenciaLock(mContexto, ListaCampos, ValoresCampos, out LOCK_AccionSistema);
                if (Retorno.Codigo == 0)
                {
                    AccionSistemaEliminada = pObjeto;
                    // The caller's object is detached first, because the context cannot track two
                    // instances with the same key when the locked copy is attached next.
                    mContexto.Entry(AccionSistemaEliminada).State = EntityState.Detached;
                    mContexto.AccionSistema.Attach(LOCK_AccionSistema);
                    // The checks run in this order: role and company assignments, Defscom entries,
                    // the menu flag together with user menu entries, and finally explotado and log
                    // permissions. The first one that fails decides the message.
                    if (LOCK_AccionSistema.RolEmpresaAccionSistema.Count == 0)
                    {
                        if (LOCK_AccionSistema.Defscom.Count == 0)
                        {
                            var MenusUsuario = mContexto.PSIGMenuUsuario.Where(x => x.IdAccionSistema == LOCK_AccionSistema.IdAccionSistema).FirstOrDefault();
                            // Menu actions are never deleted here, even when no user menu refers
                            // to them.
                            if (!LOCK_AccionSistema.AccionMenu && MenusUsuario == null)
                            {
                                var PermisosActualizacion = mContexto.PermisoAccionSistemaExplotado.Where(y => y.IdAccionSistema == LOCK_AccionSistema.IdAccionSistema).FirstOrDefault();
                                var PermisosLog = mContexto.PermisoAccionSistemaLog.Where(z => z.IdAccionSistema == LOCK_AccionSistema.IdAccionSistema).FirstOrDefault();
                                if (PermisosActualizacion == null && PermisosLog == null)
                                {
                                    // Marks the locked row for removal. The SaveChanges right
                                    // after this call is what sends the DELETE inside DbTran.
                                    EliminarAccionSistema(mContexto, LOCK_AccionSistema);
									try
									{
										mAssemblyLock.SaveChanges(mContexto);
									}
									catch (PsigException ex)
									{
										// A save failure is reported with the deletion-error text,
										// formatted with the database description, and the
										// original code.
										throw new PsigException(string.Format(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.EliminacionErronea), Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.BD)), ex, ex.Codigo);
									}
									// The commit is reached only when every reference check passed
									// and the save succeeded.
									DbTran.Commit();
                                }
                                else
                                {
                                    pValidaciones.Add(new Tuple<string, Exception>(SevenUtilidades.ConstantesAccionSistema.GetDescripcion((int)SevenUtilidades.ConstantesAccionSistema.ParametrosExceptions.AccionSistemaPermisos), null));
                                }
                            }
                            else
                            {
                                pValidaciones.Add(new Tuple<string, Exception>(SevenUtilidades.ConstantesAccionSistema.GetDescripcion((int)SevenUtilidades.ConstantesAccionSistema.ParametrosExceptions.AccionSistemaUsadaMenu), null));
                            }
                        }
                        else
                        {
                            pValidaciones.Add(new Tuple<string, Exception>(SevenUtilidades.ConstantesAccionSistema.GetDescripcion((int)SevenUtilidades.ConstantesAccionSistema.ParametrosExceptions.AccionSistemaUsadaDefscom), null));
                        }
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(SevenUtilidades.ConstantesAccionSistema.GetDescripcion((int)SevenUtilidades.ConstantesAccionSistema.ParametrosExceptions.AccionSistemaUsadaRolEmpresa), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(Retorno.Codigo), Retorno.ExcepcionPsig));
                }
                // Returns the caller's object whenever the lock succeeded, even if a reference
                // check blocked the delete. Whether the row was removed is known only from
                // pValidaciones.
                return AccionSistemaEliminada;
            }
            catch (PsigException Ex)
            {
                // Coded exceptions are rethrown after the rollback, as in AccionSistemaModificar.
                DbTran.Rollback();
                throw Ex;
            }
            catch (Exception Ex)
            {
                DbTran.Rollback();
                int Codigo = (int)Constantes.ParametrosExceptions.ExcepcionLogica;
                if (Ex is System.Data.Entity.Core.OptimisticConcurrencyException) { Codigo = (int)Constantes.ParametrosExceptions.EliminacionErronea; }
                if (Ex is ArgumentNullException) { Codigo = (int)Constantes.ParametrosExceptions.ReferenciaCompuestaNula; }
                if (Ex is NotSupportedException) { Codigo = (int)Constantes.ParametrosExceptions.SuccionNoSoportada; }
                if (Ex is ObjectDisposedException) { Codigo = (int)Constantes.ParametrosExceptions.ObjetoEliminado; }
                if (Ex is InvalidOperationException) { Codigo = (int)Constantes.ParametrosExceptions.ExcepcionValorRequerido; }
                throw new PsigException(Constantes.GetDescripcion(Codigo), Ex, Codigo);
            }
            finally
            {
                // Closes the connection on every exit, after both the commit and the rollback
                // paths.
                mContexto.Database.Connection.Close();
            }
		}

		/// <summary>
		/// Saves any pending changes and then marks pAccion as deleted. The removal reaches the
		/// database only through the SaveChanges that the caller runs afterwards, as DoDelete does.
		/// </summary>
		private void EliminarAccionSistema(SevenAuthEntities pContext, AccionSistema pAccion)
		{
			try
			{
				mAssemblyLock.SaveChanges(mContexto);
			}
			catch (PsigException ex)
			{
				throw new PsigException(string.Format(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.EliminacionErronea), Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.BD)), ex, ex.Codigo);
			}
			// Remove needs pAccion to be tracked by mContexto, which is why DoDelete attaches the
			// locked copy before calling this method.
			mContexto.AccionSistema.Remove(pAccion);
		}

		//View
		public List<Tuple<Defscom, AccionSistema>> GetListaDefscomAccionSistemaMarca(string pDefscom)
		{
			// The cross join filtered on equal IdAccionSistema acts as an inner join. A Defscom
			// row qualifies when its AccionMarca position is above 0 and the joined action has its
			// AccionMarca flag set, and rows are ordered by that position. ToList runs the query
			// here.
			var mix = mContexto.Defscom
								.SelectMany(d => mContexto.AccionSistema, (d, a) => new { d, a })
								.Where(d => d.d.Codigo == pDefscom
									&& d.d.IdAccionSistema == d.a.IdAccionSistema
									&& d.d.AccionMarca > 0
									&& d.a.AccionMarca == true)
								.OrderBy(c => c.d.AccionMarca)
								.Select(tabla => tabla).ToList();


			// Both lists are projected from the same materialized list, so index i in each refers
			// to the same joined row.
			List<AccionSistema> ListaAccionSistema = mix.Select(tabla => tabla.a).ToList();
			List<Defscom> ListaDefscom = mix.Select(tabla => tabla.d).ToList();


			List<Tuple<Defscom, AccionSistema>> ListaTuplas = new List<Tuple<Defscom, AccionSistema>>();
			// Pairs each Defscom with its action by index. An empty join yields an empty list.
			for (int i = 0; i < mix.Count(); i++)
			{
				ListaTuplas.Add(new Tuple<Defscom, AccionSistema>(ListaDefscom[i], ListaAccionSistema[i]));
			}
			return ListaTuplas;
		}

		/// <summary>
		/// Uses the same join and filters as the line variant below, but returns only the actions,
		/// and no ordering is applied.
		/// </summary>
		public List<AccionSistema> GetListaAccionSistemaLinea(string pDefscom)
		{
			return mContexto.Defscom
												 .SelectMany(
													d => mContexto.AccionSistema, (d, a) => new { d, a })
																						   .Where(d => d.d.Codigo == pDefscom
																							&& d.d.IdAccionSistema == d.a.IdAccionSistema
																							&& d.d.AccionLinea > 0
																							&& d.a.AccionLinea == true)
																							.Select(tabla => tabla.a).ToList();
		}

		/// <summary>
		/// Line actions of one Defscom code, ordered by the Defscom row's AccionLinea position. For
		/// example, positions 2 and 1 come back as the position-1 pair followed by the position-2
		/// pair.
		/// </summary>
		public List<Tuple<Defscom, AccionSistema>> GetListaDefscomAccionSistemaLinea(string pDefscom)
		{
			var mix = mContexto.Defscom
								.SelectMany(d => mContexto.AccionSistema, (d, a) => new { d, a })
								.Where(d => d.d.Codigo == pDefscom
									&& d.d.IdAccionSistema == d.a.IdAccionSistema
									&& d.d.AccionLinea > 0
									&& d.a.AccionLinea == true)
								.OrderBy(c => c.d.AccionLinea)
								.Select(tabla => tabla).ToList();


			// Both lists come from the same materialized list, so their indexes line up.
			List<AccionSistema> ListaAccionSistema = mix.Select(tabla => tabla.a).ToList();
			List<Defscom> ListaDefscom = mix.Select(tabla => tabla.d).ToList();


			List<Tuple<Defscom, AccionSistema>> ListaTuplas = new List<Tuple<Defscom, AccionSistema>>();
			for (int i = 0; i < mix.Count(); i++)
			{
				ListaTuplas.Add(new Tuple<Defscom, AccionSistema>(ListaDefscom[i], ListaAccionSistema[i]));
			}
			return ListaTuplas;
		}

		/// <summary>
		/// All menu actions, ordered by Concepto, then ControladorPsig, then AccionPsig.
		/// </summary>
		public List<AccionSistema> GetListaAccionSistemaParaMenu()
		{
			var ACC = mContexto.AccionSistema.Where(a => a.AccionMenu == true).OrderBy(a => a.Concepto).ThenBy(a => a.ControladorPsig).ThenBy(a => a.AccionPsig);
			// Wrapping each row in an anonymous object and unwrapping it again returns the same
			// entities in the same order.
			var R = from a in ACC select new { a };
			return R.Select(tabla => tabla.a).ToList();
		}

		/// <summary>
		/// General actions of one Defscom code, ordered by the Defscom row's AccionGeneral
		/// position.
		/// </summary>
		public List<Tuple<Defscom, AccionSistema>> GetListaDefscomAccionSistemaGeneral(string pDefscom)
		{
			var mix = mContexto.Defscom
								.SelectMany(d => mContexto.AccionSistema, (d, a) => new { d, a })
								.Where(d => d.d.Codigo == pDefscom
									&& d.d.IdAccionSistema == d.a.IdAccionSistema
									&& d.d.AccionGeneral > 0
									&& d.a.AccionGeneral == true)
								.OrderBy(c => c.d.AccionGeneral)
								.Select(tabla => tabla).ToList();


			// The parallel projections keep the join order, so the pairing below matches each
			// Defscom with its own action.
			List<AccionSistema> ListaAccionSistema = mix.Select(tabla => tabla.a).ToList();
			List<Defscom> ListaDefscom = mix.Select(tabla => tabla.d).ToList();


			List<Tuple<Defscom, AccionSistema>> ListaTuplas = new List<Tuple<Defscom, AccionSistema>>();
			for (int i = 0; i < mix.Count(); i++)
			{
				ListaTuplas.Add(new Tuple<Defscom, AccionSistema>(ListaDefscom[i], ListaAccionSistema[i]));
			}
			return ListaTuplas;
		}

		/// <summary>
		/// Toolbar actions of one Defscom code, ordered by the Defscom row's AccionToolBar
		/// position.
		/// </summary>
		public List<Tuple<Defscom, AccionSistema>> GetListaDefscomAccionSistemaToolBar(string pDefscom)
		{
			var mix = mContexto.Defscom
								.SelectMany(d => mContexto.AccionSistema, (d, a) => new { d, a })
								.Where(d => d.d.Codigo == pDefscom
									&& d.d.IdAccionSistema == d.a.IdAccionSistema
									&& d.d.AccionToolBar > 0
									&& d.a.AccionToolBar == true)
								.OrderBy(c => c.d.AccionToolBar)
								.Select(tabla => tabla).ToList();


			// As in the other Defscom helpers, both projections come from the same materialized
			// list.
			List<AccionSistema> ListaAccionSistema = mix.Select(tabla => tabla.a).ToList();
			List<Defscom> ListaDefscom = mix.Select(tabla => tabla.d).ToList();


			List<Tuple<Defscom, AccionSistema>> ListaTuplas = new List<Tuple<Defscom, AccionSistema>>();
			for (int i = 0; i < mix.Count(); i++)
			{
				ListaTuplas.Add(new Tuple<Defscom, AccionSistema>(ListaDefscom[i], ListaAccionSistema[i]));
			}
			return ListaTuplas;
		}

		/// <summary>
		/// Finds the Defscom entry that links one Defscom code to one action, or returns null.
		/// </summary>
		public Defscom DefscomGet(string pCodigoDefscom, long pIdAccionSistema)
		{
			try
			{
				return mContexto.Defscom.Where(df => df.Codigo == pCodigoDefscom && df.IdAccionSistema == pIdAccionSistema).FirstOrDefault();
			}
			catch (InvalidOperationException ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionValorRequerido), ex, (int)Constantes.ParametrosExceptions.ExcepcionValorRequerido);
			}
			catch (Exception ex)
			{
				throw new PsigException(Constantes.GetDescripcion((int)Constantes.ParametrosExceptions.ExcepcionLogica), ex, (int)Constantes.ParametrosExceptions.ExcepcionLogica);
			}
		}

		/// <summary>
		/// Reads the key from the context's ObjectStateManager, so pAccionSistema must be tracked
		/// by this context. GetObjectStateEntry throws InvalidOperationException for an entity that
		/// is not tracked.
		/// </summary>
		public string GetPkAccionSistema(AccionSistema pAccionSistema)
		{
			string keys = UtilesEF.UtilesEF.GetEntityKeys(((System.Data.Entity.Infrastructure.IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pAccionSistema));
			return keys;
		}
	
		/// <summary>
		/// Adds nothing to the base cleanup.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
		}
	}
}
