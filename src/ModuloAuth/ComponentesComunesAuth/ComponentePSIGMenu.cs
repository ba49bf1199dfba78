/*
 * Reads, orders, updates and deletes PSIG menu rows of type PSIGMenuUsuario through an Entity
 * Framework context inherited from EntidadesBase. Menu trees for a user and company are read
 * through a handler built by FactoryManejadores, while single rows, children and order values are
 * queried directly on mContexto. Update and delete run inside a database transaction: the
 * connection is opened, a transaction is started and enlisted with UseTransaction, the row is
 * locked through mAssemblyLock, and only then are changes saved and committed. Failures are
 * rethrown as PsigException carrying a numeric code whose text comes from Constantes or
 * ConstantesMenu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GenericClases;
using PsigInterfaces;
using SevenDatos;
using SevenUtilidades;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using EntidadesBases;
using UtilesEF;
using UtilesLogEntidad;
using ResultadoOp = System.Tuple<string, System.Exception>;
using System.Linq.Expressions;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Common;
using System.Data;

namespace SevenAuthComponente
{
    /// <summary>
    /// Component for PSIGMenuUsuario rows; the CRUD overrides are entered through the base class,
    /// and the ordering helpers compute Orden values that leave gaps so new items can be placed
    /// between siblings.
    /// </summary>
    public class ComponentePSIGMenu : EntidadesBase<PSIGMenuUsuario>, IDisposable
    {
        #region Constructores

        /// <summary>
        /// Lets the base class build the context from the connection string.
        /// </summary>
        public ComponentePSIGMenu(string pConnectionString) : base(pConnectionString) { }

        /// <summary>
        /// Reuses an existing context; the second string is kept in mConnectionString because the
        /// update and delete paths open ComponenteEmpresa and
        /// ComponenteParametroGlobalEmpresaUsuario with it.
        /// </summary>
        public ComponentePSIGMenu(SevenAuthEntities pContext, string pConnectionStringSistema)
            : base(pContext)
        {
            mConnectionString = pConnectionStringSistema;
        }

        #endregion

        #region Metodos Publicos

        /// <summary>
        /// Returns the menu list for one user, menu type and menu id, scoped to the company of the
        /// execution environment.
        /// </summary>
        public ListaPSIGMenu MenusGet(AmbienteDeEjecucion pAmbienteDeEjecucion, long pIdMenus, string pTipoMenu, long pIdUsuario)
        {
            try
            {
                // The handler is resolved by class name at run time and cast to
                // IManejadorPsigMenu; a failed cast or creation is caught below and reported as
                // code 200.
                var manejadorAccionesLogUsuario = (IManejadorPsigMenu)FactoryManejadores.GetManejador(pAmbienteDeEjecucion, UtilesGral.GetManejadorClass("ManejadorPsigMenuUsuario"), true);
                var idEmpresa = pAmbienteDeEjecucion.Empresa.IdEmpresa;
                // Unlike MenusGetAll, this overload also passes the menu id to the handler.
                var menus = manejadorAccionesLogUsuario.GetListaPSIGMenu(pIdUsuario, pTipoMenu, idEmpresa, pIdMenus);
                return menus;
            }
            catch (InvalidOperationException ex)
            {
                // Invalid operations map to code 201; every other exception, including a
                // PsigException from the handler, is rewrapped as code 200.
                throw new PsigException(Constantes.GetDescripcion(201), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex,
                                           200);
            }
        }

        /// <summary>
        /// Returns the first row matching both id and menu type, or null when the id is null or no
        /// row matches.
        /// </summary>
        public PSIGMenuUsuario MenuGet(long? pIdMenu, string pTipoMenu)
        {
            try
            {
                if (!(pIdMenu.HasValue))
                {
                    return null;
                }
                else
                {
                    return mContexto.PSIGMenuUsuario.Where(a => a.IdMenu == pIdMenu && a.TipoMenu == pTipoMenu).FirstOrDefault();
                }
                
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(201), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex,
                                           200);
            }
        }

        /// <summary>
        /// Lists the direct children of a menu: rows whose IdMenuPadre equals the given id and
        /// whose type matches.
        /// </summary>
        public List<PSIGMenuUsuario> MenuGetListaHijos(long? pIdMenu, string pTipoMenu)
        {
            try
            {
                return mContexto.PSIGMenuUsuario.Where(a => a.IdMenuPadre == pIdMenu && a.TipoMenu == pTipoMenu).ToList();
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(201), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex,
                                           200);
            }
        }
        /// <summary>
        /// Computes an Orden for an item placed before the first child of a menu; 0 means no id or
        /// no parent was found, -1 means the halved value is already taken by a sibling.
        /// </summary>
        public long OrdenPrimerHijo(long? pIdMenu, string pTipoMenu)
        {
            try
            {
                if (!pIdMenu.HasValue)
                {
                    return 0;
                }

                // Only positive orders count as candidates for the first child.
                var primerHijo = mContexto.PSIGMenuUsuario.Where(a => a.IdMenuPadre == pIdMenu && a.TipoMenu == pTipoMenu && a.Orden > 0).OrderBy(a => a.Orden).FirstOrDefault();
                if (primerHijo == null)
                {
                    var padre = mContexto.PSIGMenuUsuario.Where(a => a.IdMenu == pIdMenu && a.TipoMenu == pTipoMenu).FirstOrDefault();
                    if(padre==null)
                        return 0;
                    
                    // A menu with no children gets its own order plus 1000, e.g. parent at 7000
                    // gives 7000 + 1000 = 8000.
                    return padre.Orden + 1000;
                }

                var nuevoOrden = primerHijo.Orden;
                // Integer division: a first child at 4000 gives 2000, a child at 3 gives 1.
                nuevoOrden = nuevoOrden / 2;
                // The check uses the halved value under the same parent and type; the value
                // returned is that halved value divided by two again, so 4000 yields 1000 when
                // 2000 is free.
                if (!this.ExistePSIGMenuOrden(nuevoOrden, pTipoMenu, pIdMenu))
                    return nuevoOrden / 2;
                else
                    return -1;
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(201), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex,
                                           200);
            }
        }
        /// <summary>
        /// Computes an Orden for an item that follows pOrden among the children of pIdMenu of the
        /// given type.
        /// </summary>
        public long OrdenItemSiguiente(long? pIdMenu, string pTipoMenu, long? pOrden)
        {
            try
            {
                // Picks the sibling with the smallest order strictly greater than pOrden; e.g.
                // siblings at 2000 and 5000 with pOrden 2000 return 5000.
                var siguienteHermano = mContexto.PSIGMenuUsuario.Where(a => a.Orden > pOrden && a.TipoMenu == pTipoMenu && a.IdMenuPadre == pIdMenu).OrderBy(a => a.Orden).FirstOrDefault();
                if (siguienteHermano != null)
                    return siguienteHermano.Orden;

                // With no later sibling the result is pOrden + 1000, e.g. 5000 gives 6000; a null
                // pOrden fails here with InvalidOperationException, reported as code 201.
                return (pOrden.Value + 1000);
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(201), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex,
                                           200);
            }
        }

        /// <summary>
        /// Returns the full menu list of the given type for the user and the environment's company,
        /// without filtering by menu id.
        /// </summary>
        public ListaPSIGMenu MenusGetAll(AmbienteDeEjecucion pAmbienteDeEjecucion, long pIdUsuario, string ptipoMenu)
        {
            try
            {
                var manejadorAccionesLogUsuario = (IManejadorPsigMenu)FactoryManejadores.GetManejador(pAmbienteDeEjecucion, UtilesGral.GetManejadorClass("ManejadorPsigMenuUsuario"), true);
                var idEmpresa = pAmbienteDeEjecucion.Empresa.IdEmpresa;
                var menus = manejadorAccionesLogUsuario.GetListaPSIGMenu(pIdUsuario, ptipoMenu, idEmpresa);
                return menus;
            }
            catch (ArgumentNullException ex)
            {
                // Null arguments map to code 204; any other exception to 200.
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }

            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex,
                                          200);
            }
        }


        /// <summary>
        /// Builds plain PSIGMenuUsuario entities from the handler's list, always asking for the
        /// type "Menu".
        /// </summary>
        public List<PSIGMenuUsuario> MenusGetAllDB(AmbienteDeEjecucion pAmbienteDeEjecucion, long pIdUsuario)
        {
            try
            {
                var manejadorAccionesLogUsuario = (IManejadorPsigMenu)FactoryManejadores.GetManejador(pAmbienteDeEjecucion, UtilesGral.GetManejadorClass("ManejadorPsigMenuUsuario"), true);
                var tipoMenu = "Menu";
                var idEmpresa = pAmbienteDeEjecucion.Empresa.IdEmpresa;
                // ListaPSIGMenuItem is enumerated directly, so a null list surfaces as an
                // exception and is rewrapped below.
                var menus = manejadorAccionesLogUsuario.GetListaPSIGMenu(pIdUsuario, tipoMenu, idEmpresa).ListaPSIGMenuItem;

                var listReturn = new List<PSIGMenuUsuario>();

                foreach (var menu in menus)
                {
                    // Each entity is new and not attached to the context; only the fields set here
                    // are filled, the rest keep their defaults.
                    var dbMenu = new PSIGMenuUsuario();
                    dbMenu.TipoMenu = menu.TipoMenu;
                    dbMenu.IdMenu = menu.IdMenu;
                    dbMenu.IdEmpresa = menu.IdEmpresa;
                    dbMenu.IdMenuPadre = menu.IdMenuPadre;
                    dbMenu.Orden = menu.Orden;
                    dbMenu.Data = menu.Data;
                    dbMenu.Descripcion = menu.Descripcion;
                    dbMenu.PalabrasClaves = menu.PalabrasClaves;
                    // The action id is taken from the attached PsigAccion when there is one,
                    // otherwise left null.
                    if (menu.PsigAccion != null)
                        dbMenu.IdAccionSistema = menu.PsigAccion.IdAccion;
                    else
                        dbMenu.IdAccionSistema = null;

                    listReturn.Add(dbMenu);
                }

                return listReturn;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }

            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex,
                                          200);
            }
        }
        
        /// <summary>
        /// Updates one menu under a row lock and an optimistic row-version check; the returned
        /// object is pPsigMenu even when nothing was saved, so callers must inspect pValidaciones.
        /// </summary>
        private PSIGMenuUsuario MenusModificar(PSIGMenuUsuario pPsigMenu, List<ResultadoOp> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            DbTransaction transaction = null;
            // Opening and starting the transaction happen before the try, so a failure here is not
            // rolled back by the handlers below.
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaction);

            try
            {
                LoadAssemblyLock();
                // Enlists the context in the transaction begun above so the lock, the save and the
                // commit share it.
                mContexto.Database.UseTransaction(transaction);
                // Stays null unless the parameter IntentosBloqueoRegistro exists for the
                // installation's generic company; its text value is parsed with Convert.ToInt32,
                // which throws on non-numeric text.
                int? cantidadReintentosBloqueo = null;
                var nombreParametro = "IntentosBloqueoRegistro";

                var componenteEmpresa = new ComponenteEmpresa(mConnectionString);
                var empresa = componenteEmpresa.EmpresaGet(pPsigMenu.IdEmpresa);
                var componenteParametroGlobaEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                var parametroGlobalEmpresaUsuario = componenteParametroGlobaEmpresaUsuario.ParametroGetPorNombre(empresa.Instalacion.IdEmpresaGenerica, nombreParametro);
                if (parametroGlobalEmpresaUsuario != null)
                    cantidadReintentosBloqueo = Convert.ToInt32(parametroGlobalEmpresaUsuario.Valor);

                // The lock key is IdMenu plus TipoMenu, matched by position with the property
                // names on the next line.
                var pkDataBaseDbAux = new object[] { pPsigMenu.IdMenu, pPsigMenu.TipoMenu };
                var propiedadesAdicionales = new string[] { "IdMenu", "TipoMenu" };
                PSIGMenuUsuario dbExistente;
                // A Codigo of 0 means the lock succeeded and dbExistente holds the stored row.
                var retorno = mAssemblyLock.EjecutarSentenciaLock(mContexto, propiedadesAdicionales, pkDataBaseDbAux, out dbExistente, cantidadReintentosBloqueo, "");

                if (retorno.Codigo == 0)
                {
                    // The incoming object is detached so the stored row can be attached without a
                    // duplicate-key conflict in the context.
                    mContexto.Entry(pPsigMenu).State = System.Data.Entity.EntityState.Detached;
                    mContexto.PSIGMenuUsuario.Attach(dbExistente);

                    // Version check against the stored row; a mismatch means another change was
                    // saved first, and the update is reported instead of applied.
                    if (dbExistente.EqualsVersionFila(pPsigMenu))
                    {
                        // The version is raised on the incoming object before its values are
                        // copied, so the stored row receives the new version with the other
                        // fields.
                        pPsigMenu.VersionFila += 1;
                        mContexto.Entry(dbExistente).CurrentValues.SetValues(pPsigMenu);

                        // Records the changed values of the stored row in pDiccionario with the
                        // given program label, before the save.
                        this.CargarDatosEntidadADiccionario(dbExistente, Metodos.Update, pDiccionario, pPrograma, null);

                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException ex)
                        {
                            // Save failures keep their code but take the menu-specific description
                            // from ConstantesMenu.
                            throw new PsigException(SevenUtilidades.ConstantesMenu.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }
                        transaction.Commit();
                    }
                    else
                    {
                        // Version mismatch is returned as a validation using ConstantesMenu code
                        // 9, not as an exception.
                        pValidaciones.Add(new ResultadoOp(ConstantesMenu.GetDescripcion(9), null));
                    }
                }
                else
                {
                    // A failed lock is also returned as a validation, carrying the lock's code
                    // text and exception.
                    pValidaciones.Add(new ResultadoOp(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));
                }
                return pPsigMenu;
            }
            catch (PsigException ex)
            {
                // PsigExceptions are rethrown after rollback without changing their code.
                transaction.Rollback();
                throw ex;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // Maps the exception type to a PSIG code, starting from the default 200; each
                // later matching check replaces the previous value.
                int nroError = 200;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    nroError = 121;
                }
                if (ex is ArgumentNullException)
                {
                    nroError = 204;
                }
                if (ex is NotSupportedException)
                {
                    nroError = 203;
                }
                if (ex is ObjectDisposedException)
                {
                    nroError = 202;
                }
                if (ex is InvalidOperationException)
                {
                    nroError = 201;
                }

                throw new PsigException(Constantes.GetDescripcion(nroError), ex, nroError);
            }
            finally
            {
                // Closes the connection on every path, including success and validation outcomes.
                mContexto.Database.Connection.Close();
            }
        }
        #endregion

        #region CRUD

        /// <summary>
        /// Adds the object and saves it in its own transaction; it commits only when pValidaciones
        /// is empty, so validations already present on entry cause the saved insert to be rolled
        /// back.
        /// </summary>
        protected override PSIGMenuUsuario DoInsert(PSIGMenuUsuario pObjeto, List<ResultadoOp> pValidaciones, bool InsertActivacionSinLink = false)
        {
            DbTransaction transaction = null;
            try
            {
                UtilesConexion.OpenConnection(mContexto);
                UtilesConexion.BeginTransaction(mContexto, ref transaction);

                LoadAssemblyLock();
                mContexto.Database.UseTransaction(transaction);

                // The object is only marked Added here; the row is written by the save below.
                mContexto.PSIGMenuUsuario.Add(pObjeto);

                try
                {
                    mAssemblyLock.SaveChanges(mContexto);
                }
                catch (PsigException ex)
                {
                    throw new PsigException(SevenUtilidades.ConstantesMenu.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                }

                // Nothing in this method adds validations, so the decision depends on what the
                // caller passed in.
                if (pValidaciones.Count == 0)
                {
                    transaction.Commit();
                }
                else
                {
                    transaction.Rollback();
                }

                return pObjeto;
            }
            catch (PsigException ex)
            {
                // Rolls back only while the transaction still has a connection, i.e. it has not
                // already been committed or rolled back.
                if (transaction.Connection != null)
                {
                    transaction.Rollback();
                }
                throw ex;
            }
            catch (Exception ex)
            {
                if (transaction.Connection != null)
                {
                    transaction.Rollback();
                }

                int nroError = 200;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    nroError = 121;
                }
                if (ex is ArgumentNullException)
                {
                    nroError = 204;
                }
                if (ex is NotSupportedException)
                {
                    nroError = 203;
                }
                if (ex is ObjectDisposedException)
                {
                    nroError = 202;
                }
                if (ex is InvalidOperationException)
                {
                    nroError = 201;
                }

                throw new PsigException(Constantes.GetDescripcion(nroError), ex, nroError);
            }
        }

        /// <summary>
        /// Only the constant "Entidad" performs an update; any other value returns null and changes
        /// nothing.
        /// </summary>
        protected override PSIGMenuUsuario DoUpdate(PSIGMenuUsuario pObjeto, string pContante, List<ResultadoOp> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            if (pContante == "Entidad")
            {
                // The text passed here is the program label written into the change records by
                // MenusModificar.
                return MenusModificar(pObjeto, pValidaciones, pDiccionario, "Modifiación Psig Menú");
            }
            return null;
        }

        /// <summary>
        /// Deletes one menu under a row lock; returns the given object when the delete ran, or null
        /// with a validation entry when the lock failed.
        /// </summary>
        protected override PSIGMenuUsuario DoDelete(PSIGMenuUsuario pObjeto, List<ResultadoOp> pValidaciones)
        {
            DbTransaction transaction = null;
            PSIGMenuUsuario resultadoMetodo = null;

            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaction);

            try
            {
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(transaction);
                int? cantidadReintentosBloqueo = null;
                var nombreParametro = "IntentosBloqueoRegistro";

                var componenteEmpresa = new ComponenteEmpresa(mConnectionString);
                var empresa = componenteEmpresa.EmpresaGet(pObjeto.IdEmpresa);
                var componenteParametroGlobaEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                var parametroGlobalEmpresaUsuario = componenteParametroGlobaEmpresaUsuario.ParametroGetPorNombre(empresa.Instalacion.IdEmpresaGenerica, nombreParametro);
                if (parametroGlobalEmpresaUsuario != null)
                    cantidadReintentosBloqueo = Convert.ToInt32(parametroGlobalEmpresaUsuario.Valor);

                // Unlike the update and list-delete paths, the lock key here is IdMenu only.
                var pkDataBaseDbAux = new object[] { pObjeto.IdMenu };
                var propiedadesAdicionales = new string[] { "IdMenu" };
                PSIGMenuUsuario dbExistente;
                var retorno = mAssemblyLock.EjecutarSentenciaLock(mContexto, propiedadesAdicionales, pkDataBaseDbAux, out dbExistente, cantidadReintentosBloqueo, "");

                if (retorno.Codigo == 0)
                {
                    resultadoMetodo = pObjeto;
                    // Detaches the incoming object so the locked stored row can be attached and
                    // removed instead.
                    mContexto.Entry(resultadoMetodo).State = System.Data.Entity.EntityState.Detached;
                    mContexto.PSIGMenuUsuario.Attach(dbExistente);


                    // Marks the stored row for removal; the row is actually deleted by the save
                    // that follows.
                    EliminarPSIGMenu(mContexto, dbExistente);
                    
                    try
                    {
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex)
                    {
                        // The message is built by inserting text 406 into format 355, while the
                        // code of the original exception is kept.
                        throw new PsigException(String.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(406)), ex, ex.Codigo);
                    }

                    transaction.Commit();

                }
                else
                {
                    pValidaciones.Add(new ResultadoOp(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));
                }
                return resultadoMetodo;
            }
            catch (PsigException ex)
            {
                transaction.Rollback();
                throw ex;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                int nroError = 200;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    nroError = 121;
                }
                if (ex is ArgumentNullException)
                {
                    nroError = 204;
                }
                if (ex is NotSupportedException)
                {
                    nroError = 203;
                }
                if (ex is ObjectDisposedException)
                {
                    nroError = 202;
                }
                if (ex is InvalidOperationException)
                {
                    nroError = 201;
                }

                throw new PsigException(Constantes.GetDescripcion(nroError), ex, nroError);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }
        /// <summary>
        /// Deletes every item of the list in a single transaction; a null or empty list is returned
        /// at once without opening a connection.
        /// </summary>
        protected override List<PSIGMenuUsuario> DoDeleteList(List<PSIGMenuUsuario> pList, List<ResultadoOp> pValidaciones)
        {
            if (pList != null)
            {
                if (pList.Count > 0)
                {
                    DbTransaction transaction = null;
                    PSIGMenuUsuario dbAux = new PSIGMenuUsuario();

                    UtilesConexion.OpenConnection(mContexto);
                    UtilesConexion.BeginTransaction(mContexto, ref transaction);

                    try
                    {
                        LoadAssemblyLock();
                        mContexto.Database.UseTransaction(transaction);

                        // The retry count is read again for each item because each item can belong
                        // to a different company.
                        foreach (PSIGMenuUsuario item in pList)
                        {
                            int? cantidadReintentosBloqueo = null;
                            var nombreParametro = "IntentosBloqueoRegistro";

                            var componenteEmpresa = new ComponenteEmpresa(mConnectionString);
                            var empresa = componenteEmpresa.EmpresaGet(item.IdEmpresa);
                            var componenteParametroGlobaEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                            var parametroGlobalEmpresaUsuario = componenteParametroGlobaEmpresaUsuario.ParametroGetPorNombre(empresa.Instalacion.IdEmpresaGenerica, nombreParametro);
                            if (parametroGlobalEmpresaUsuario != null)
                                cantidadReintentosBloqueo = Convert.ToInt32(parametroGlobalEmpresaUsuario.Valor);


                            var pkDataBaseDbAux = new object[] { item.IdMenu, item.TipoMenu };
                            var propiedadesAdicionales = new string[] { "IdMenu", "TipoMenu" };
                            PSIGMenuUsuario dbExistente;
                            var retorno = mAssemblyLock.EjecutarSentenciaLock(mContexto, propiedadesAdicionales, pkDataBaseDbAux, out dbExistente, cantidadReintentosBloqueo, "");

                            if (retorno.Codigo == 0)
                            {
                                // Loads the tracked copy of the item by id and type and detaches
                                // it so the locked row can be attached in its place; if no row is
                                // found, the null entity makes this step throw.
                                dbAux = MenuGet(item.IdMenu, item.TipoMenu);
                                mContexto.Entry(dbAux).State = System.Data.Entity.EntityState.Detached;
                                mContexto.PSIGMenuUsuario.Attach(dbExistente);

                                this.EliminarPSIGMenu(mContexto, dbExistente);
                                
                                try
                                {
                                    // Saves after each item, so earlier deletions are already
                                    // written inside the transaction when later items are
                                    // processed.
                                    mAssemblyLock.SaveChanges(mContexto);
                                }
                                catch (PsigException ex)
                                {
                                    throw new PsigException(String.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(406)), ex, ex.Codigo);
                                }
                            }
                            else
                            {
                                // A failed lock only adds a validation and the loop continues.
                                pValidaciones.Add(new ResultadoOp(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));
                            }
                        }
                        // Commits after the loop even when some items produced validations, so the
                        // items whose lock succeeded stay deleted.
                        transaction.Commit();
                        // The input list is returned as given, whether or not every item was
                        // deleted.
                        return pList;
                    }
                    catch (PsigException ex)
                    {
                        transaction.Rollback();
                        throw ex;
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        int nroError = 200;
                        if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                        {
                            nroError = 121;
                        }
                        if (ex is ArgumentNullException)
                        {
                            nroError = 204;
                        }
                        if (ex is NotSupportedException)
                        {
                            nroError = 203;
                        }
                        if (ex is ObjectDisposedException)
                        {
                            nroError = 202;
                        }
                        if (ex is InvalidOperationException)
                        {
                            nroError = 201;
                        }

                        throw new PsigException(Constantes.GetDescripcion(nroError), ex, nroError);
                    }
                    finally
                    {
                        mContexto.Database.Connection.Close();
                    }
                }
            }
            return pList;
        }

        #endregion

        #region Otros

        /// <summary>
        /// Returns the highest positive IdMenu of any type; with no such row the null result makes
        /// the access throw, reported as code 200.
        /// </summary>
        public long MenuUltimoId()
        {
            try
            {
                var psigmenuUltimo = mContexto.PSIGMenuUsuario.Where(m => m.IdMenu > 0).OrderByDescending(m => m.IdMenu).FirstOrDefault();
                return psigmenuUltimo.IdMenu;
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(201), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex,
                                           200);
            }
        }

        /// <summary>
        /// Computes an Orden for a new item: with no menu id it goes after every item of the type,
        /// otherwise it goes after the given menu's order; 0 means the menu was not found or no
        /// free value was chosen.
        /// </summary>
        public long CalculoOrdenMenu(long? pidPSIGMenu, string pTipoMenu)
        {
            if (!pidPSIGMenu.HasValue)
            {
                long returnOrden = 0;
                // Top level case: e.g. the highest order of the type is 30000, so the result is
                // 40000; with no rows the result is 10000.
                var psigmenuUltimo = mContexto.PSIGMenuUsuario.Where(m => m.TipoMenu == pTipoMenu).OrderByDescending(m => m.Orden).FirstOrDefault();
                if (psigmenuUltimo == null)
                {
                    returnOrden = 10000;
                }
                else
                {
                    returnOrden = psigmenuUltimo.Orden + 10000;
                }
                return returnOrden;
            }
            
                var pSIGMenu = MenuGet(pidPSIGMenu, pTipoMenu);
                if (pSIGMenu != null)
                {
                    // Looks for the first child of the given menu whose order is above the menu's
                    // own order.
                    var menuHermano = mContexto.PSIGMenuUsuario.Where(m => m.Orden > pSIGMenu.Orden && m.TipoMenu == pSIGMenu.TipoMenu && m.IdMenuPadre == pSIGMenu.IdMenu).OrderBy(m => m.Orden).FirstOrDefault();
                    if (menuHermano != null)
                    {
                        // Midpoint by integer division, e.g. menu 5000 and child 9000 give 7000.
                        var valor = (pSIGMenu.Orden + menuHermano.Orden) / 2;
                        if ((menuHermano.Orden - pSIGMenu.Orden) > 1)
                        {
                            // When the midpoint is already used among the menu's children, no
                            // branch returns and the method ends with 0.
                            if (!ExistePSIGMenuOrden(valor, pSIGMenu.TipoMenu, pSIGMenu.IdMenu))
                            {
                                return valor;
                            }
                        }
                        else
                        {
                            // With no gap left, every later child's order is multiplied by 1000 in
                            // the tracked entities; this method does not save them, so they
                            // persist only through a later SaveChanges on this context.
                            var listaReordenamiento = mContexto.PSIGMenuUsuario.Where(m => m.Orden > pSIGMenu.Orden && m.TipoMenu == pSIGMenu.TipoMenu && m.IdMenuPadre == pSIGMenu.IdMenu).OrderBy(m => m.Orden).ToList();
                            foreach (var menuaux in listaReordenamiento)
                            {
                                menuaux.Orden = menuaux.Orden * 1000;
                            }
                            // Re-reads the first child after the scaling so the midpoint is taken
                            // from the new, wider gap.
                            menuHermano = mContexto.PSIGMenuUsuario.Where(m => m.Orden > pSIGMenu.Orden && m.TipoMenu == pSIGMenu.TipoMenu && m.IdMenuPadre == pSIGMenu.IdMenu).OrderBy(m => m.Orden).FirstOrDefault();
                            valor = (pSIGMenu.Orden + menuHermano.Orden) / 2;
                            return valor;
                        }
                    }
                    else
                    {
                        // With no child, takes the highest order of the same type above the menu,
                        // under any parent, and adds 10000; e.g. menu 5000 and highest 80000 give
                        // 90000.
                        menuHermano = mContexto.PSIGMenuUsuario.Where(m => m.Orden > pSIGMenu.Orden && m.TipoMenu == pSIGMenu.TipoMenu).OrderByDescending(m => m.Orden).FirstOrDefault();
                        if (menuHermano == null)
                        {
                            // When nothing of the type is above the menu, the result is the menu's
                            // own order plus 10000.
                            return pSIGMenu.Orden + 10000;
                        }
                        return menuHermano.Orden + 10000;
                    }
                }
            
            return 0;
        }

        /// <summary>
        /// True when any row has this IdMenu, whatever its menu type.
        /// </summary>
        public bool ExistePSIGMenu(long pidMenu)
        {
            if (mContexto.PSIGMenuUsuario.Where(m => m.IdMenu == pidMenu).FirstOrDefault() != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when the order is already used by a row of the same type under the same parent.
        /// </summary>
        public bool ExistePSIGMenuOrden(long pOrden, string pTipoMenu, long? pIdMenuPadre)
        {
            if (mContexto.PSIGMenuUsuario.Where(m => m.Orden == pOrden && m.TipoMenu == pTipoMenu && m.IdMenuPadre == pIdMenuPadre).FirstOrDefault() != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the key text of an entity through the ObjectContext state manager; the entity
        /// must be tracked by this context, otherwise GetObjectStateEntry throws.
        /// </summary>
        public string GetPkPsigMenu(PSIGMenuUsuario pPsigMenu)
        {
            return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pPsigMenu));
        }

        /// <summary>
        /// Checks the order across all rows, without restricting type or parent.
        /// </summary>
        private bool ExistePSIGMenuOrden(long pidMenuOrden)
        {
            if(mContexto.PSIGMenuUsuario.Where(m => m.Orden == pidMenuOrden).FirstOrDefault()!=null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Saves pending changes first and then marks the menu as Deleted in mContexto; the removal
        /// itself is written by the caller's next save.
        /// </summary>
        private void EliminarPSIGMenu(SevenAuthEntities pContext, PSIGMenuUsuario pMenu)
        {
            try
            {
                mAssemblyLock.SaveChanges(mContexto);
            }
            catch (PsigException ex)
            {
                // Save failures here use the same formatted message as the delete paths and keep
                // the original code.
                throw new PsigException(String.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(406)), ex, ex.Codigo);
            }
            mContexto.PSIGMenuUsuario.Remove(pMenu);
        }

        /// <summary>
        /// Only delegates to the base class.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }
        #endregion
    }
}
