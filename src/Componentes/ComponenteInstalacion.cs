/*
 * Manages Instalacion rows through the DoInsert, DoUpdate and DoDelete hooks of
 * EntidadesBase<Instalacion>, and adds read queries over Instalacion and Empresa. Inserting an
 * installation creates its generic Empresa, links it through IdEmpresaGenerica and seeds its
 * ParametroGlobalEmpresaUsuario rows. The first installation also gets a system Empresa and a
 * Terminal with id 0, written with raw SQL chosen by the engine name in mFullClassNameMotorBD.
 * Update and delete first lock the row through mAssemblyLock. Every write runs in a transaction on
 * the context's own connection, committed at the end of the success path and rolled back in the
 * catch blocks.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;
using System.Linq;
using PsigInterfaces;
using UtilesEF;
using UtilesGenerales;
using UtilesGenerales.Encriptar;
using UtilesGenerales.Excepciones;
using GenericClases;
using SevenDatos;
using System.Security.AccessControl;
using System.Data.Entity;
using SevenUtilidades;
using UtilesLogEntidad;

namespace SevenAuthComponente
{
    /// <summary>
    /// mContexto, mConnectionString, mAssemblyLock, mFullClassNameMotorBD and Notificacion come
    /// from EntidadesBase&lt;Instalacion&gt; and are shared by every method here. The write methods
    /// all open, use and close that same context connection.
    /// </summary>
    public class ComponenteInstalacion : EntidadesBase<Instalacion>, IDisposable
    {
        CEncriptador mEncriptar;
		/// <summary>
		/// Es psig6?
		/// </summary>
		public readonly bool mEsPsig6;

        /// <summary>
        /// Hands the connection string to the base class and creates this instance's encryptor.
        /// </summary>
        public ComponenteInstalacion(string pConnectionString)
            : base(pConnectionString)
        {
            mEncriptar = new CEncriptador();
        }

        /// <summary>
        /// Reuses a context that the caller owns. The system connection string is stored separately
        /// because DoDelete and EliminarInstalacion build ComponenteParametroGlobalEmpresaUsuario
        /// and ComponenteEmpresa from mConnectionString rather than from the context.
        /// </summary>
        public ComponenteInstalacion(SevenAuthEntities pContext, string pConnectionStringSistema)
            : base(pContext)
        {
            mEncriptar = new CEncriptador();
            this.mConnectionString = pConnectionStringSistema;
        }

        /// <summary>
        /// Forwards the connection string and pFullClassNameLockMotor to the base class; each
        /// locked write later calls LoadAssemblyLock before using mAssemblyLock.
        /// </summary>
        public ComponenteInstalacion(string pConnectionString, string pTracerFullClassName,
            string pFullClassNameLockMotor)
            : base(pConnectionString, pFullClassNameLockMotor)
        {
            mEncriptar = new CEncriptador();
        }

        public ComponenteInstalacion(SevenAuthEntities pContext)
            : base(pContext)
        {
        }

		/// <summary>
		/// This is the only constructor that records mEsPsig6; otherwise it matches the base
		/// constructor that takes a connection string and a lock engine name.
		/// </summary>
		public ComponenteInstalacion(string pConnectionString, string pFullClassNameLockMotor, bool pEsPsig6) : base(pConnectionString, pFullClassNameLockMotor)
		{
			this.mEsPsig6 = pEsPsig6;
		}

        /// <summary>
        /// Returns the installation with the given id, or null when none matches.
        /// ArgumentNullException is reported with code 204 and any other failure with code 200, the
        /// same mapping most readers here use.
        /// </summary>
        public Instalacion InstalacionGet(long pIdInstalacion)
        {
            try
            {
                return mContexto.Instalacion.Where(i => i.IdInstalacion == pIdInstalacion).FirstOrDefault();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(200), e, 200);
            }
        }

        /// <summary>
        /// Builds a query for the companies of pInstalacion, leaving out its generic company and
        /// IdEmpresa 0, sorted by Descripcion. Example: installation 5 with IdEmpresaGenerica 12
        /// that owns companies 0, 12 and 13 yields only 13. The query is returned unexecuted, so
        /// the database is hit only when the caller enumerates it, after this try block has exited.
        /// DoDelete refuses to delete an installation while this query still has rows.
        /// </summary>
        public IQueryable<Empresa> EmpresaGetAllNoGenericas(Instalacion pInstalacion)
        {
            try
            {
                return mContexto.Empresa.Where(emp => emp.IdInstalacion == pInstalacion.IdInstalacion && emp.Instalacion.IdEmpresaGenerica != emp.IdEmpresa && emp.IdEmpresa != 0).OrderBy(e => e.Descripcion);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(200), e, 200);
            }
        }

        /// <summary>
        /// Matches installations that have at least one InstalacionUsuario row for pIdUsuario. Like
        /// the other IQueryable readers, the query runs only when it is enumerated.
        /// </summary>
        public IQueryable<Instalacion> InstalacionesUsuariosGet(long pIdUsuario)
        {
            try
            {
                return mContexto.Instalacion.Where(i => i.InstalacionUsuario.Where(x => x.IdUsuario == pIdUsuario).Count() > 0);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(200), e, 200);
            }
        }

        /// <summary>
        /// Returns all installations ordered by Descripcion. InstalacionAgregar counts this list to
        /// detect the first installation.
        /// </summary>
        public IQueryable<Instalacion> InstalacionGetAll()
        {
            try
            {
                return mContexto.Instalacion.OrderBy(i => i.Descripcion);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(200), e, 200);
            }
        }

		/// <summary>
		/// Materializes InstalacionGetAll into (IdInstalacion, Descripcion) pairs in description
		/// order; an empty table gives an empty list. Errors use description 350 with code 204 or
		/// 200, and a PsigException from the reader passes through unchanged.
		/// </summary>
		public List<Tuple<long, string>> InstalacionGetAllTupla()
		{
			try
			{
				var ret = new List<Tuple<long, string>>();
				foreach (Instalacion i in InstalacionGetAll().ToList())
				{
					ret.Add(new Tuple<long, string>(i.IdInstalacion, i.Descripcion));
				}
				return ret;
			}
			catch (ArgumentNullException ex)
			{
				throw new PsigException(Constantes.GetDescripcion(350), ex, 204);
			}
			catch (PsigException e)
			{
				throw e;
			}
			catch (Exception e)
			{
				throw new PsigException(Constantes.GetDescripcion(350), e, 200);
			}
		}

        /// <summary>
        /// Returns true when no installation uses pIdEmpresa as its IdEmpresaGenerica, that is,
        /// when the company is not any installation's generic company. Unlike the readers above,
        /// this method does not wrap errors.
        /// </summary>
        public bool IsNoGenerica(long pIdEmpresa)
        {
            return mContexto.Instalacion.Where(x => x.IdEmpresaGenerica == pIdEmpresa).FirstOrDefault() == null;
        }

        /// <summary>
        /// Because sortBy is a Func and not an expression, OrderBy binds to the LINQ-to-Objects
        /// overload. When the result is enumerated, every Instalacion row is loaded and then sorted
        /// in memory, so sortBy or the query can only fail at that point.
        /// </summary>
        public IEnumerable<Instalacion> InstalacionGetAll(Func<Instalacion, object> sortBy)
        {
            try
            {
                return mContexto.Instalacion.OrderBy(sortBy);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(200), e, 200);
            }
        }

        /// <summary>
        /// The base class calls this insert hook, and all the work is in InstalacionAgregar. A
        /// PsigException passes through unchanged; OptimisticConcurrencyException maps to code 121,
        /// ArgumentNullException to 204 and anything else to 200.
        /// </summary>
        protected override Instalacion DoInsert(Instalacion pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            try
            {
                return InstalacionAgregar(pObjeto, pValidaciones);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (OptimisticConcurrencyException e)
            {
                int cod = 121;
                throw new PsigException(Constantes.GetDescripcion(cod), e, cod);
            }
            catch (PsigException e)
            {
                throw e;
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(200), e, 200);
            }
        }

        /// <summary>
        /// Only the "ModificarInstalacion" operation is handled. Its fixed program label is what
        /// InstalacionModificar records with the audit entries in pDiccionario. Any other pContante
        /// value throws NotImplementedException.
        /// </summary>
        protected override Instalacion DoUpdate(Instalacion pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            switch (pContante)
            {
                case "ModificarInstalacion":
                    return InstalacionModificar(pObjeto, pValidaciones, pDiccionario, "Modificación de la Instalación");
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Deletes an installation together with its generic company, but only after locking its
        /// row and confirming it has no other companies and no users. The locked instance returned
        /// by mAssemblyLock replaces the caller's object in the context, and all changes run inside
        /// one transaction. When the lock fails the method returns null. Once the lock succeeds it
        /// returns pObjeto even if a refusal stopped the delete, so only the validation list tells
        /// whether the row was removed.
        /// </summary>
        protected override Instalacion DoDelete(Instalacion pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            DbTransaction tran = null;
            Instalacion instalacionDelete = null;
            // The connection is opened before the transaction begins because the transaction is
            // created on that connection. The finally block closes it whatever the outcome.
            UtilesConexion.OpenConnection(this.mContexto);
            UtilesConexion.BeginTransaction(this.mContexto, ref tran);
            try
            {
                // The lock helper must be loaded before EjecutarSentenciaLock runs below.
                // UseTransaction makes every later SaveChanges on the context run inside tran.
                LoadAssemblyLock();
                this.mContexto.Database.UseTransaction(tran);

                int? intentoBloqueoRegistro = null;
                ComponenteParametroGlobalEmpresaUsuario lComponenteParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(this.mConnectionString);
                // The attempt count comes from the "IntentosBloqueoRegistro" parameter of the
                // installation's generic company; when that parameter is missing, null is passed
                // to the lock call. A Valor that Convert.ToInt32 cannot convert throws, and the
                // generic catch reports it as code 200 after rolling back.
                ParametroGlobalEmpresaUsuario lParametroGlobal = lComponenteParametroGlobalEmpresaUsuario.ParametroGetPorNombre(pObjeto.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (lParametroGlobal != null)
                {
                    intentoBloqueoRegistro = Convert.ToInt32(lParametroGlobal.Valor);
                }
                // Key names and key values are parallel arrays: "IdInstalacion" pairs with
                // pObjeto.IdInstalacion to pick the row to lock.
                string[] pKeys = new[] { "IdInstalacion" };
                object[] lValue = new object[] { pObjeto.IdInstalacion };
                Instalacion lInstalacionBloqueada;
                RetornoNegocio lRetorno = this.mAssemblyLock.EjecutarSentenciaLock<Instalacion>(this.mContexto, pKeys, lValue, out lInstalacionBloqueada, intentoBloqueoRegistro);
                // A Codigo of 0 is the only result treated as a successful lock. Any other code
                // becomes a validation entry with that code's description and its ExcepcionPsig.
                if (lRetorno.Codigo == 0)
                {
                    instalacionDelete = pObjeto;
                    // The caller's instance is detached so that the locked instance, which carries
                    // the same key, can be attached without two tracked entities sharing one key.
                    this.mContexto.Entry(instalacionDelete).State = System.Data.Entity.EntityState.Detached;

                    this.mContexto.Instalacion.Attach(lInstalacionBloqueada);

                    try
                    {
                        // The refusal checks run in order: first any non-generic company
                        // (description 401), then any InstalacionUsuario row (description 400).
                        // The installation is removed only when both are empty.
                        if (this.EmpresaGetAllNoGenericas(lInstalacionBloqueada).Count() == 0)
                        {
                            if (lInstalacionBloqueada.InstalacionUsuario.Count == 0)
                            {
                                // EliminarInstalacion deletes the generic company and marks the
                                // installation as removed. SaveChanges then persists the removal,
                                // and the commit makes all of it permanent.
                                EliminarInstalacion(this.mContexto, lInstalacionBloqueada);
                                this.mAssemblyLock.SaveChanges(this.mContexto);
                                tran.Commit();
                            }
                            else
                            {
                                pValidaciones.Add(new Tuple<string, Exception>(string.Format(ConstantesInstalacion.GetDescripcion(7), Constantes.GetDescripcion(400)), null));
                            }
                        }
                        else
                        {
                            pValidaciones.Add(new Tuple<string, Exception>(string.Format(ConstantesInstalacion.GetDescripcion(7), Constantes.GetDescripcion(401)), null));
                        }
                    }
                    catch (PsigException ex)
                    {
                        // Errors from the checks or from the deletion are rewrapped with a
                        // formatted delete message that keeps the inner exception's code.
                        throw new PsigException(string.Format(Constantes.GetDescripcion(355), ConstantesInstalacion.GetDescripcion(438)), ex, ex.Codigo);
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(lRetorno.Codigo), lRetorno.ExcepcionPsig));
                }
                // instalacionDelete is still null here only when the lock failed.
                return instalacionDelete;
            }
            catch (ArgumentNullException ex)
            {
                // Each catch rolls back before rethrowing, and the finally block then closes the
                // connection.
                tran.Rollback();
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (OptimisticConcurrencyException e)
            {
                tran.Rollback();
                int cod = 121;
                throw new PsigException(Constantes.GetDescripcion(cod), e, cod);
            }
            catch (PsigException e)
            {
                tran.Rollback();
                throw e;
            }
            catch (Exception e)
            {
                tran.Rollback();
                throw new PsigException(Constantes.GetDescripcion(200), e, 200);
            }
            finally
            {
                this.mContexto.Database.Connection.Close();
            }
        }

        protected override List<Instalacion> DoDeleteList(List<Instalacion> pList, List<Tuple<string, Exception>> pValidaciones)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reads the entity's key from the ObjectContext state manager and formats it with
        /// UtilesEF.GetEntityKeys. GetObjectStateEntry throws InvalidOperationException when this
        /// context does not track pInstalacion.
        /// </summary>
        public string GetPkInstalacion(Instalacion pInstalacion)
        {
            var objectStateEntry = ((IObjectContextAdapter)this.mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pInstalacion);

            return UtilesEF.UtilesEF.GetEntityKeys(objectStateEntry);
        }

        /// <summary>
        /// Creates an XMLPM from this context, the generic company id of an installation and the
        /// connection string.
        /// </summary>
        public XMLPM GetInfoSys(long pIdEmpresaGenericaInstalacion)
        {
            return new XMLPM(mContexto, pIdEmpresaGenericaInstalacion, mConnectionString);
        }

        #region Metodos privados

        /// <summary>
        /// Updates an installation under a row lock with an optimistic version check. The method
        /// locks the row, attaches the locked instance and compares its VersionFila with the
        /// caller's copy. If they match, it copies the caller's values onto the locked entity with
        /// the version raised by one, records audit data, saves, updates the encrypted PM parameter
        /// and commits. A version mismatch adds description 9 to pValidaciones and leaves the row
        /// untouched.
        /// </summary>
        private Instalacion InstalacionModificar(Instalacion pInstalacion, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            DbTransaction lTran = null;
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref lTran);
            try
            {
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(lTran);

                int? intentoBloqueoRegistro = null;
                // The parameter component receives this context, the engine name and mEsPsig6, and
                // it shares this instance's Notificacion.
                ComponenteParametroGlobalEmpresaUsuario lComponenteParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(this.mContexto, this.mConnectionString,
                    this.mFullClassNameMotorBD, this.mEsPsig6);
				
                lComponenteParametroGlobalEmpresaUsuario.Notificacion = this.Notificacion;

                ParametroGlobalEmpresaUsuario lParametroGlobal = lComponenteParametroGlobalEmpresaUsuario.ParametroGetPorNombre(pInstalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (lParametroGlobal != null)
                {
                    intentoBloqueoRegistro = Convert.ToInt32(lParametroGlobal.Valor);
                }
                string[] pKeys = new[] { "IdInstalacion" };
                object[] lValue = new object[] { pInstalacion.IdInstalacion };
                Instalacion lInstalacionBloqueada;
                // Uses the same lock pattern as DoDelete: Codigo 0 means the row is locked and
                // lInstalacionBloqueada holds it.
                RetornoNegocio lRetorno = this.mAssemblyLock.EjecutarSentenciaLock<Instalacion>(this.mContexto, pKeys, lValue, out lInstalacionBloqueada, intentoBloqueoRegistro);
                if (lRetorno.Codigo == 0)
                {
                    mContexto.Instalacion.Attach(lInstalacionBloqueada);
                    if (lInstalacionBloqueada.EqualsVersionFila(pInstalacion))
                    {
                        // The version is raised on the caller's object before SetValues copies it,
                        // so the stored row and the returned object both carry the new value.
                        // Example: with both at VersionFila 4, the row is saved with 5 and
                        // pInstalacion now reads 5.
                        pInstalacion.VersionFila++;
                        // SetValues copies pInstalacion's property values onto the tracked locked
                        // entity, so SaveChanges writes them as changes to that row.
                        mContexto.Entry(lInstalacionBloqueada).CurrentValues.SetValues(pInstalacion);
                        // Audit entries for the update are added to pDiccionario under pPrograma
                        // after the new values are applied and before they are saved.
                        CargarDatosEntidadADiccionario(lInstalacionBloqueada, EntidadesBase<Instalacion>.Metodos.Update, pDiccionario, pPrograma, null);
                        try
                        {
                            this.mAssemblyLock.SaveChanges(this.mContexto);
                        }
                        catch (PsigException psigEx)
                        {
                            // A save failure is rewrapped with the installation-specific
                            // description for the same code.
                            throw new PsigException(ConstantesInstalacion.GetDescripcion(psigEx.Codigo), psigEx, psigEx.Codigo);
                        }

                        // The encrypted PM value is written after the installation is saved and
                        // before the commit, so both changes commit or roll back together.
                        lComponenteParametroGlobalEmpresaUsuario.ModificarParametroGlobalPMEncriptado(pInstalacion.IdEmpresaGenerica, "ModificarParametroGlobalEmpresaUsuario", pInstalacion.EncriptadoPM);

                        lTran.Commit();
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesInstalacion.GetDescripcion(9), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(lRetorno.Codigo), lRetorno.ExcepcionPsig));
                }
                // Returns the caller's object whether or not the update happened; pValidaciones
                // shows which.
                return pInstalacion;
            }
            catch (PsigException ex)
            {
                lTran.Rollback();
                throw ex;
            }
            catch (Exception e)
            {
                lTran.Rollback();
                // Maps the exception type to a code through a chain of independent checks. Each
                // match overwrites aux, so the last matching check wins, and unmatched types keep
                // 200.
                int aux = 200;
                if (e is OptimisticConcurrencyException)
                {
                    aux = 121;
                }
                if (e is ArgumentNullException)
                {
                    aux = 204;
                }
                if (e is NotSupportedException)
                {
                    aux = 203;
                }
                if (e is ObjectDisposedException)
                {
                    aux = 202;
                }
                if (e is InvalidOperationException)
                {
                    aux = 201;
                }
                throw new PsigException(Constantes.GetDescripcion(aux), e, aux);
            }
            finally
            {
                // Runs on every exit path from the method.
                this.mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Deletes the installation's generic company through a separate ComponenteEmpresa built
        /// from mConnectionString, then marks the installation for removal on this context.
        /// Validation errors from the company delete become a PsigException with code 706, which
        /// the catch rewraps while keeping that code. The installation's removal is saved only by
        /// the caller's later SaveChanges.
        /// </summary>
        private void EliminarInstalacion(SevenAuthEntities pContext, Instalacion pInstalacion)
        {
            try
            {
                ComponenteEmpresa lComponenteEmpresa = new ComponenteEmpresa(this.mConnectionString);
				lComponenteEmpresa.Notificacion = this.Notificacion;

                Empresa lEmpresa = lComponenteEmpresa.EmpresaGet(pInstalacion.IdEmpresaGenerica);

                List<Tuple<string, Exception>> validaciones = new List<Tuple<string, Exception>>();

                lComponenteEmpresa.Delete(lEmpresa, validaciones, "Eliminar Empresa desde delete instalación");

                if (UtilesGral.ExistenErroresDeValidacion(validaciones))
                {
                    throw new PsigException(UtilesGral.GetMensajeValidacion(validaciones), 706);
                }
                // Saves this context after the company delete and before the installation is
                // removed.
                this.mAssemblyLock.SaveChanges(this.mContexto);
            }
            catch (PsigException ex)
            {
                throw new PsigException(string.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(438)), ex, ex.Codigo);
            }

            // Reached only when the company delete succeeded, because every PsigException above is
            // rethrown.
            mContexto.Instalacion.Remove(pInstalacion);
        }

        /// <summary>
        /// Inserts an installation and everything it depends on inside one transaction, and refuses
        /// a description that already exists (description 8). The generic company and the
        /// installation are saved first, then linked through IdEmpresaGenerica. If this is the only
        /// installation, the system company and terminal with id 0 are seeded, followed by the
        /// generic company's parameters. Other exceptions are rolled back and reported with
        /// description 353 and a code derived from the exception type.
        /// </summary>
        private Instalacion InstalacionAgregar(Instalacion pInstalacion, List<Tuple<string, Exception>> pValidaciones)
        {
            DbTransaction lTran = null;
            UtilesConexion.OpenConnection(this.mContexto);
            UtilesConexion.BeginTransaction(this.mContexto, ref lTran);
            try
            {
                this.LoadAssemblyLock();
                // The engine class name must be loaded here because AltaEmpresaGenericaSistema,
                // AltaTerminalGenerica and AltaParametroGlobalEmpresaUsuario all choose their SQL
                // from it.
                this.LoadFullClassNameMotorBD();
                this.mContexto.Database.UseTransaction(lTran);
                // Descriptions are compared after trimming both sides, so "Norte " counts as a
                // duplicate of an existing "Norte".
                if (!InstalacionExiste(pInstalacion.Descripcion))
                {
                    Empresa lEmpresa = new Empresa();
                    // The generic company's name is built from the installation's: "Norte" gives
                    // "Empresa Genérica - Norte". The other fields get fixed starting values.
                    lEmpresa.Descripcion = "Empresa Genérica - " + pInstalacion.Descripcion;
                    lEmpresa.Cultura = "ES";
                    lEmpresa.Proveedor = null;
                    lEmpresa.CriterioAnteAusencia = true;
                    lEmpresa.CriterioAnteContradiccion = true;
                    lEmpresa.VersionFila = 0;
                    lEmpresa.TrabajaBD = false;
                    lEmpresa.DirectorioPsig = "Directorio Psig";
                    lEmpresa.OrigenODBC = null;
                    lEmpresa.TrabajaEnSeven = false;
                    lEmpresa.NombreBiblioteca = null;
                    lEmpresa.UltimaAccion = null;
                    lEmpresa.NombreContexto = null;
                    lEmpresa.UNCPsig = "Directorio Psig";
                    lEmpresa.IdInstalacion = pInstalacion.IdInstalacion;

                    mContexto.Empresa.Add(lEmpresa);
                    // IdEmpresaGenerica is first saved as -1 because the company's IdEmpresa is
                    // generated by the same SaveChanges. It is overwritten below once that id is
                    // known.
                    pInstalacion.IdEmpresaGenerica = -1;
                    mContexto.Instalacion.Add(pInstalacion);

                    try
                    {
                        this.mAssemblyLock.SaveChanges(this.mContexto);

                        // The installation is read again by its newly assigned id, its
                        // IdEmpresaGenerica is set to the generated company id, and it is saved a
                        // second time.
                        Instalacion lInstalacionSave = InstalacionGet(pInstalacion.IdInstalacion);
                        lInstalacionSave.IdEmpresaGenerica = lEmpresa.IdEmpresa;
                        this.mAssemblyLock.SaveChanges(this.mContexto);

                        // A count of 1 after the insert means this is the first installation. In
                        // that case the system company (IdEmpresa 0, linked to this installation)
                        // and a terminal with IdTerminal 0 under company 0 are created; later
                        // installations skip this step.
                        if (this.InstalacionGetAll().ToList().Count() == 1)
                        {
                            this.AltaEmpresaGenericaSistema(pInstalacion.IdInstalacion);
                            this.AltaTerminalGenerica(0);
                        }
                        // Seeds the parameters for the new generic company and passes along the
                        // installation's encrypted PM string.
                        this.AltaParametroGlobalEmpresaUsuario(lInstalacionSave.IdEmpresaGenerica, lInstalacionSave.EncriptadoPM);
                        this.mAssemblyLock.SaveChanges(this.mContexto);
                        // The commit follows the final save, so every insert above becomes
                        // permanent together.
                        lTran.Commit();
                    }
                    catch (PsigException ex)
                    {
                        // Rewraps the error with the installation-specific description for the
                        // same code; the outer catch then rolls back.
                        throw new PsigException(ConstantesInstalacion.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                    }
                }
                else
                {
                    // For a duplicate description nothing is inserted, and pInstalacion is
                    // returned as it came in.
                    pValidaciones.Add(new Tuple<string, Exception>(ConstantesInstalacion.GetDescripcion(8), null));
                }
                return pInstalacion;
            }
            catch (PsigException ex)
            {
                lTran.Rollback();
                throw ex;
            }
            catch (Exception e)
            {
                lTran.Rollback();
                int aux = 200;
                if (e is OptimisticConcurrencyException)
                {
                    aux = 121;
                }
                if (e is ArgumentNullException)
                {
                    aux = 204;
                }
                if (e is NotSupportedException)
                {
                    aux = 203;
                }
                if (e is ObjectDisposedException)
                {
                    aux = 202;
                }
                if (e is InvalidOperationException)
                {
                    aux = 201;
                }
                // Uses the same type-to-code chain as InstalacionModificar, but the message is
                // always description 353 formatted with 438, whatever the code.
                throw new PsigException(string.Format(Constantes.GetDescripcion(353), Constantes.GetDescripcion(438)), e, aux);
            }
            finally
            {
                this.mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Inserts the system Empresa with the fixed IdEmpresa 0 for pIdInstalacion, choosing the
        /// engine by a substring match on mFullClassNameMotorBD. SQL Server needs IDENTITY_INSERT
        /// switched on to store an explicit identity value, and switched off again afterwards.
        /// </summary>
        private void AltaEmpresaGenericaSistema(long pIdInstalacion)
        {
            if (mFullClassNameMotorBD.Contains("ManejadorMotor.SQLServer, ManejadorSQLServer"))
            {
                String sql = @"SET IDENTITY_INSERT [dbo].[Empresa] ON
INSERT INTO[dbo].[Empresa]
        ([IdEmpresa]
          ,[Descripcion]
          ,[Cultura]
          ,[Proveedor]
          ,[CriterioAnteAusencia]
          ,[CriterioAnteContradiccion]
          ,[VersionFila]
          ,[TrabajaBD]
          ,[DirectorioPsig]
          ,[DuracionPassword]
          ,[OrigenODBC]
          ,[TrabajaEnSeven]
          ,[NombreBiblioteca]
          ,[UltimaAccion]
          ,[UNCPsig]
          ,[IdInstalacion])
    VALUES
          (0, N'Empresa Genérica', N'ES', NULL, 1, 1, 0, 0, N'Directorio Psig', NULL, NULL, 0, NULL, NULL, N'Directorio Psig'," + pIdInstalacion + @")
SET IDENTITY_INSERT[dbo].[Empresa] OFF";
                ((System.Data.Entity.DbContext)this.mContexto).Database.ExecuteSqlCommand(sql);
            }
            else if (mFullClassNameMotorBD.Contains("ManejadorMotor.Postgres, ManejadorPostgres"))
            {
                // PostgreSQL accepts the explicit 0. setval then moves the IdEmpresa sequence to
                // the current maximum with is_called true, so the next generated id is that
                // maximum plus one; a maximum of 7 makes the next id 8. The case expression yields
                // null when the maximum is 0.
                String sql = @"INSERT INTO ""Empresa""
           (""IdEmpresa""
           , ""Descripcion""
           , ""Cultura""
           , ""Proveedor""
           , ""CriterioAnteAusencia""
           , ""CriterioAnteContradiccion""
           , ""VersionFila""
           , ""TrabajaBD""
           , ""DirectorioPsig""
           , ""DuracionPassword""
           , ""OrigenODBC""
           , ""TrabajaEnSeven""
           , ""NombreBiblioteca""
           , ""UltimaAccion""
           , ""UNCPsig""
           , ""IdInstalacion"")
     VALUES
           (0, N'Empresa Genérica', N'ES', NULL, true, true, 0, false, N'Directorio Psig', NULL, NULL, false, NULL, NULL, N'Directorio Psig', " + pIdInstalacion + @");

            SELECT setval('""Empresa_IdEmpresa_seq""', (select case when max(""IdEmpresa"") = 0 then null else max(""IdEmpresa"") end from ""Empresa""), true);";

                ((System.Data.Entity.DbContext)this.mContexto).Database.ExecuteSqlCommand(sql);
            }
            else if (mFullClassNameMotorBD.Contains("ManejadorMotor.MySQL, ManejadorMySQL"))
            {
                // In MySQL, inserting 0 into an AUTO_INCREMENT column normally produces the next
                // generated value. The NO_AUTO_VALUE_ON_ZERO session mode makes it store 0 as
                // given.
                String sql = @"SELECT @@SESSION.sql_mode;
SET session sql_mode='NO_AUTO_VALUE_ON_ZERO';

INSERT INTO Empresa
           (IdEmpresa
		   ,Descripcion
           ,Cultura
           ,Proveedor
           ,CriterioAnteAusencia
           ,CriterioAnteContradiccion
           ,VersionFila
           ,TrabajaBD
           ,DirectorioPsig
           ,DuracionPassword
           ,OrigenODBC
           ,TrabajaEnSeven
           ,NombreBiblioteca
           ,UltimaAccion
		   ,UNCPsig
		   ,IdInstalacion)
     VALUES
           (0, N'Empresa Genérica', N'ES', NULL, true, true, 0, false, N'Directorio Psig', NULL, NULL, false, NULL, NULL, N'Directorio Psig', " + pIdInstalacion + @");";

                ((System.Data.Entity.DbContext)this.mContexto).Database.ExecuteSqlCommand(sql);
            }
            else if (mFullClassNameMotorBD.Contains("ManejadorMotor.Informix, ManejadorInformix"))
            {
                // Informix and unrecognised engines throw NotImplementedException.
                // InstalacionAgregar catches it, rolls back and reports code 200.
                throw new NotImplementedException("Base de datos del sistema en Informix no soportado.");
            }
            else
            {
                throw new NotImplementedException("Motor desconocido");
            }
        }

        /// <summary>
        /// Seeds the default ParametroGlobalEmpresaUsuario rows for a generic company, each with
        /// IdUsuario 0, IdTerminal 0 and VersionFila 0, using engine-specific SQL with the company
        /// id concatenated into the text. The scripts cover IdParametroGlobal 1 to 15, 17 and 18.
        /// The encrypted value is stored afterwards through
        /// ComponenteParametroGlobalEmpresaUsuario.
        /// </summary>
        private void AltaParametroGlobalEmpresaUsuario(long pIdEmpresaGenericaInstalacion, string pXmlStringEncriptado)
        {
			if (mFullClassNameMotorBD.Contains("ManejadorMotor.SQLServer, ManejadorSQLServer"))
            {
                String sql = @"INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (1, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'mailGmail', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (2, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'25', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (3, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'True', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (4, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'True', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (5, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'6', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (6, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (7, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (8, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (9, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (10, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'5', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (11, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'10', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (12, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'30', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (13, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'5', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (14, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'ES', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (15, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0)
-- El 16 se inserta más abajo
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (17, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0)
INSERT [dbo].[ParametroGlobalEmpresaUsuario] ([IdParametroGlobal], [IdEmpresa], [IdUsuario], [IdTerminal], [Valor], [VersionFila]) VALUES (18, " + pIdEmpresaGenericaInstalacion + @", 0, 0, N'100', 0)";
                ((System.Data.Entity.DbContext)this.mContexto).Database.ExecuteSqlCommand(sql);
            }
            else if (mFullClassNameMotorBD.Contains("ManejadorMotor.Postgres, ManejadorPostgres"))
            {
                String sql = @"INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (1," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'mailGmail', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (2," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'25', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (3," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'True', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (4," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'True', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (5," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'6', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (6," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (7," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (8," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (9," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (10," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'5', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (11," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'10', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (12," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'30', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (13," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'5', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (14," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'ES', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (15," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0);
            -- El 16 se inserta más abajo
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (17," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0);
            INSERT into ""ParametroGlobalEmpresaUsuario""(""IdParametroGlobal"", ""IdEmpresa"", ""IdUsuario"", ""IdTerminal"", ""Valor"", ""VersionFila"") VALUES (18," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'100', 0)";
                ((System.Data.Entity.DbContext)this.mContexto).Database.ExecuteSqlCommand(sql);
            }
            else if (mFullClassNameMotorBD.Contains("ManejadorMotor.MySQL, ManejadorMySQL"))
            {
                String sql = @"INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (1," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'mailGmail', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (2," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'25', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (3," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'True', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (4," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'True', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (5," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'6', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (6," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (7," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (8," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (9," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (10," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'5', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (11," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'10', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (12," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'30', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (13," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'5', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (14," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'ES', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (15," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0);
-- El 16 se inserta más abajo
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (17," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'False', 0);
INSERT into ParametroGlobalEmpresaUsuario (IdParametroGlobal, IdEmpresa, IdUsuario, IdTerminal, Valor, VersionFila) VALUES (18," + pIdEmpresaGenericaInstalacion + @", 0, 0, N'100', 0)";
                ((System.Data.Entity.DbContext)this.mContexto).Database.ExecuteSqlCommand(sql);
            }
            else if (mFullClassNameMotorBD.Contains("ManejadorMotor.Informix, ManejadorInformix"))
            {
                throw new NotImplementedException("Base de datos del sistema en Informix no soportado.");
            }
            else
            {
                throw new NotImplementedException("Motor desconocido");
            }
            // Reached only after one of the supported engine scripts, because the other branches
            // throw. The component receives this context, the engine name and mEsPsig6, and the
            // encrypted string is stored under a fixed program label.
            ComponenteParametroGlobalEmpresaUsuario lComponenteParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(this.mContexto, this.mConnectionString, this.mFullClassNameMotorBD, this.mEsPsig6);
            lComponenteParametroGlobalEmpresaUsuario.Notificacion = this.Notificacion;
            lComponenteParametroGlobalEmpresaUsuario.InsertParametroGlobalPMEncriptado(pIdEmpresaGenericaInstalacion, "Agregar Parámemtro Global Empresa Usuario desde instalación", pXmlStringEncriptado);
        }

        /// <summary>
        /// Inserts the generic Terminal with the fixed IdTerminal 0 under the given company;
        /// InstalacionAgregar passes company 0, the system company. Storing the explicit 0 follows
        /// the same pattern as AltaEmpresaGenericaSistema: IDENTITY_INSERT on SQL Server and a
        /// setval on the Terminal sequence in PostgreSQL.
        /// </summary>
        private void AltaTerminalGenerica(long pIdEmpresaGenericaInstalacion)
        {
            if (mFullClassNameMotorBD.Contains("ManejadorMotor.SQLServer, ManejadorSQLServer"))
            {
                String sql = @"SET IDENTITY_INSERT [dbo].[Terminal] ON 
INSERT INTO [dbo].[Terminal]
           ([IdTerminal]
            ,[IdEmpresa]
            ,[Nombre]
            ,[Descripcion]
            , VersionFila)
     VALUES
           (0, " + pIdEmpresaGenericaInstalacion + @", 'Generico', 'Terminal genérica', 0)
SET IDENTITY_INSERT [dbo].[Terminal] off ";
                ((System.Data.Entity.DbContext)this.mContexto).Database.ExecuteSqlCommand(sql);
            }
            else if (mFullClassNameMotorBD.Contains("ManejadorMotor.Postgres, ManejadorPostgres"))
            {
                String sql = @"INSERT into ""Terminal""(""IdTerminal"", ""IdEmpresa"", ""Nombre"", ""Descripcion"", ""VersionFila"") VALUES(0, " + pIdEmpresaGenericaInstalacion + @", N'Generico', N'Terminal genérica', 0);

            SELECT setval('""Terminal_IdTerminal_seq""', (select case when max(""IdTerminal"") = 0 then null else max(""IdTerminal"") end from ""Terminal""), true);
";
                ((System.Data.Entity.DbContext)this.mContexto).Database.ExecuteSqlCommand(sql);
            }
            else if (mFullClassNameMotorBD.Contains("ManejadorMotor.MySQL, ManejadorMySQL"))
            {
                // Runs after AltaEmpresaGenericaSistema on the same open connection, so the
                // session sql_mode set there is still in effect.
                String sql = @"INSERT into Terminal(IdTerminal, IdEmpresa, Nombre, Descripcion, VersionFila) VALUES(0, " + pIdEmpresaGenericaInstalacion + @", N'Generico', N'Terminal genérica', 0);";
                ((System.Data.Entity.DbContext)this.mContexto).Database.ExecuteSqlCommand(sql);
            }
            else if (mFullClassNameMotorBD.Contains("ManejadorMotor.Informix, ManejadorInformix"))
            {
                throw new NotImplementedException("Base de datos del sistema en Informix no soportado.");
            }
            else
            {
                throw new NotImplementedException("Motor desconocido");
            }
        }

        /// <summary>
        /// Returns true when some installation's trimmed Descripcion equals the trimmed argument.
        /// Errors use description 352 with code 204 or 200.
        /// </summary>
        private bool InstalacionExiste(string pDescripcion)
        {
            try
            {
                return mContexto.Instalacion.Where(i => i.Descripcion.Trim() == pDescripcion.Trim()).FirstOrDefault() != null ? true : false;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 204);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(352), e, 200);
            }
        }
        #endregion

        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
