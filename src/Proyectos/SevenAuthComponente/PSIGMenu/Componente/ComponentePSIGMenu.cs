/*
 * Reads and maintains per-user menu entries (PSIGMenuUsuario) through an Entity Framework context
 * inherited from EntidadesBase. Read methods get an IManejadorPsigMenu from the factory and pass
 * -1 as company id, so results span companies. Update and delete share one sequence: open the
 * connection, begin a transaction, load the lock engine mAssemblyLock, re-read the row under lock
 * with a retry count from the global parameter IntentosBloqueoRegistro, apply the change, save
 * through the engine, commit, and close the connection in finally. Write failures roll back and
 * are rethrown as PsigException with a code chosen by exception type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UtilesGenerales;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using UtilesGenerales.Excepciones;
using System.Data.Entity.Core;
using UtilesEF;
using UtilesLogEntidad;
using GenericClases;
using SevenUtilidades;
using SevenDatos;
using PsigInterfaces;

namespace SevenAuthComponente
{
    /// <summary>
    /// Componente que gestiona los accesos a datos del componente PSIGMenuUsuario. 
    /// </summary>
    public class ComponentePSIGMenuUsuario : EntidadesBase<PSIGMenuUsuario>, IDisposable
    {
        /// <summary>
        /// Constructor que setea el connection string y carga el modelo al context. 
        /// </summary> 
        public ComponentePSIGMenuUsuario(string pConnectionString) : base(pConnectionString) { }

        #region Metodos de negocio

        /// <summary>
        /// Returns the menu list for a user and menu type, also passing pIdMenus to the
        /// four-argument GetListaPSIGMenu; note the user id comes last here but first in
        /// MenusGetAll.
        /// </summary>
        public ListaPSIGMenu MenusGet(AmbienteDeEjecucion pAmbienteDeEjecucion, 
            long pIdMenus, string pTipoMenu, long pIdUsuario)
        {
            try
            {
                // The handler class is resolved by name through UtilesGral.GetManejadorClass and
                // cast to IManejadorPsigMenu; if the factory returns another type the cast throws
                // InvalidCastException, which falls to the general catch below.
                IManejadorPsigMenu manejadorPsig =
                    (IManejadorPsigMenu)EntidadesBases.FactoryManejadores.GetManejador(
                    pAmbienteDeEjecucion, UtilesGral.GetManejadorClass("ManejadorPsigMenuUsuario"), true);
                //LO REEMPLACE POR -1 PORQUE SINO RECUPERA AUTORIZACIONES SOLO DE SU IDEMPRESA, CUANDO YO TENGO AUTORIZACIONES PARA OTRAS EMPRESAS
                long idempresa = -1; 
                // The handler's result is returned as is, with no filtering or copying in this
                // component.
                return manejadorPsig.GetListaPSIGMenu(pIdUsuario, pTipoMenu, idempresa, pIdMenus);
            }
            catch (System.InvalidOperationException vioExc)
            {
                // Only InvalidOperationException gets its own code here; every other exception,
                // including errors raised inside the handler, is wrapped with the general code
                // below.
                throw new PsigException(Constantes.GetDescripcion(Constantes.Codigos.CODIGO_EXCEPTION_INVALIDCASTEXCEPTION),
                vioExc,
                Constantes.Codigos.CODIGO_EXCEPTION_INVALIDCASTEXCEPTION);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Codigos.CODIGO_EXCEPTION_EXCEPTION),
                                              e,
                                              Constantes.Codigos.CODIGO_EXCEPTION_EXCEPTION);
            }
        }

        /// <summary>
        /// Same lookup as MenusGet without a menu id, so the three-argument overload is used; here
        /// ArgumentNullException rather than InvalidOperationException gets its own code.
        /// </summary>
        public ListaPSIGMenu MenusGetAll(AmbienteDeEjecucion pAmbienteDeEjecucion, long pIdUsuario, string pTipoMenu)
        {
            try
            {
                IManejadorPsigMenu manejadorPsig =
                    (IManejadorPsigMenu)EntidadesBases.FactoryManejadores.GetManejador(
                    pAmbienteDeEjecucion, UtilesGral.GetManejadorClass("ManejadorPsigMenuUsuario"), true);
                //LO REEMPLACE POR -1 PORQUE SINO RECUPERA AUTORIZACIONES SOLO DE SU IDEMPRESA, CUANDO YO TENGO AUTORIZACIONES PARA OTRAS EMPRESAS
                long idempresa = -1; 
                return manejadorPsig.GetListaPSIGMenu(pIdUsuario, pTipoMenu, idempresa);
            }
            catch (System.ArgumentNullException vioExc)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Codigos.CODIGO_EXCEPTION_ARGUMENTNULLEXCEPTION),
                vioExc,
                Constantes.Codigos.CODIGO_EXCEPTION_ARGUMENTNULLEXCEPTION);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Codigos.CODIGO_EXCEPTION_EXCEPTION),
                                              e,
                                              Constantes.Codigos.CODIGO_EXCEPTION_EXCEPTION);
            }
        }
        #endregion

        #region Metodos Manejadores del AssemblyAlta

        /// <summary>
        /// Builds a flat list of PSIGMenuUsuario from the handler's items for menu type "Menu"
        /// across all companies (-1); an empty item list gives an empty result, while a null list
        /// throws inside the foreach and is wrapped with the general code.
        /// </summary>
        public List<PSIGMenuUsuario> MenusGetAllDB(AmbienteDeEjecucion pAmbienteDeEjecucion, long pIdUsuario)
        {
            try
            {
                IManejadorPsigMenu manejadorPsig =
                    (IManejadorPsigMenu)EntidadesBases.FactoryManejadores.GetManejador(
                    pAmbienteDeEjecucion, UtilesGral.GetManejadorClass("ManejadorPsigMenuUsuario"), true);

                string tipoMenu = "Menu";
                long idUsuarioEmpresa = -1;
                // Only the ListaPSIGMenuItem collection of the returned list object is used.
                var menus = manejadorPsig.GetListaPSIGMenu(pIdUsuario, tipoMenu, idUsuarioEmpresa).ListaPSIGMenuItem;
                List<PSIGMenuUsuario> lista = new List<PSIGMenuUsuario>();
                // Each item is copied field by field into a new entity; these new objects are
                // never added to or attached to mContexto.
                foreach (var item in menus)
                {
                    PSIGMenuUsuario pPSIGMenuUsuario = new PSIGMenuUsuario();

                    pPSIGMenuUsuario.TipoMenu = item.TipoMenu;
                    pPSIGMenuUsuario.IdMenu = item.IdMenu;
                    pPSIGMenuUsuario.IdMenuPadre = item.IdMenuPadre;
                    pPSIGMenuUsuario.IdEmpresa = item.IdEmpresa;
                    pPSIGMenuUsuario.Orden = item.Orden;
                    pPSIGMenuUsuario.Data = item.Data;
                    pPSIGMenuUsuario.Descripcion = item.Descripcion;
                    pPSIGMenuUsuario.PalabrasClaves = item.PalabrasClaves;
                    // Items without an action map to a null IdAccionSistema instead of failing on
                    // item.PsigAccion.IdAccion.
                    if (item.PsigAccion != null)
                    {
                        pPSIGMenuUsuario.IdAccionSistema = item.PsigAccion.IdAccion;
                    }
                    else
                    {
                        pPSIGMenuUsuario.IdAccionSistema = null;
                    }

                    lista.Add(pPSIGMenuUsuario);
                }

                return lista;

            }
            catch (System.ArgumentNullException vioExc)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Codigos.CODIGO_EXCEPTION_ARGUMENTNULLEXCEPTION),
                vioExc,
                Constantes.Codigos.CODIGO_EXCEPTION_ARGUMENTNULLEXCEPTION);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Codigos.CODIGO_EXCEPTION_EXCEPTION),
                                              e,
                                              Constantes.Codigos.CODIGO_EXCEPTION_EXCEPTION);
            }
        }

        #endregion

        #region métodos protegidos que sobreescriben a los abstractos

        /// <summary>
        /// Updates one menu row under optimistic concurrency: the stored row is re-read with a
        /// lock, its VersionFila compared with the client copy, and the client values copied onto
        /// the tracked row only on a match. Lock failures and version mismatches are not thrown;
        /// they are appended to pValidaciones and the client object is returned.
        /// </summary>
        private PSIGMenuUsuario MenusModificar(PSIGMenuUsuario pPsigMenuUsuario, List<Tuple<string, Exception>> pValidaciones, 
            List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            System.Data.Common.DbTransaction transaccion = null;
            // The connection and transaction are opened before the try, so a failure here is not
            // rolled back, not wrapped as PsigException, and not followed by the finally below.
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaccion);
            try
            {
                LoadAssemblyLock();
                // Enlists the context in the transaction just begun, so the lock read, SaveChanges
                // and Commit below all run inside it.
                mContexto.Database.UseTransaction(transaccion);
                //SACO LOS PARAMETROS DEL USUARIO, SI NO HAY PARAMETROS, SERA NULL Y UTILIZARA LOS DE LA EMPRESA
                int? intentosBloqueoRegistro;
                intentosBloqueoRegistro = null;
                ComponenteEmpresa compEmpresa = new ComponenteEmpresa(mConnectionString);
                // The company is read through a separate ComponenteEmpresa built from
                // mConnectionString; if it returns null, the next line throws and is reported with
                // the general code.
                Empresa empresa = compEmpresa.EmpresaGet(pPsigMenuUsuario.IdEmpresa);
                ComponenteParametroGlobalEmpresaUsuario compParamGlobEmpUsu = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                // The retry setting is looked up for the installation's generic company
                // (empresa.Instalacion.IdEmpresaGenerica), not for the menu's own IdEmpresa.
                ParametroGlobalEmpresaUsuario parametros = compParamGlobEmpUsu.ParametroGetPorNombre(empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (parametros != null)
                {
                    // A non-numeric Valor makes Convert.ToInt32 throw FormatException, which is
                    // rolled back and reported with the general code.
                    intentosBloqueoRegistro = Convert.ToInt32(parametros.Valor);
                }
                //HACEMOS LA RELOAD LOCK PORQUE LA ENTIDAD VIENE DEL CLIENTE Y ESTA ES UNA COPIA...NO SE ESTA TRACKENADO POR EL CONTEXTO
                //(LA VERSIONFILA TAMBIEN VIENE EN PSIGMenuUsuario)
                string[] identityName = new string[] { "IdMenu" };
                // The lock is keyed by IdMenu alone; names and values are parallel arrays, e.g. {
                // "IdMenu" } with { 42 }.
                object[] identityValue = new object[] { pPsigMenuUsuario.IdMenu };
                PSIGMenuUsuario pReload;

                // Codigo 0 means the row was locked and loaded into pReload; any other code comes
                // back with its ExcepcionPsig instead of being thrown.
                var retorno = ((IGestorMotor)mAssemblyLock).EjecutarSentenciaLock<PSIGMenuUsuario>(mContexto, identityName, identityValue, 
                    out pReload, intentosBloqueoRegistro, "");
                if (retorno.Codigo == 0)
                {
                    // Attaching the freshly read copy makes the context track the stored values,
                    // so SetValues below turns the copied fields into an update of that row.
                    mContexto.PSIGMenuUsuario.Attach(pReload);
                    //VERSIONFILA ES UNA PROPIEDAD INDEPENDIENTE DEL BE, POR ESO PODEMOS TENER MUCHOS BE DE LA MISMA TABLA
                    if (pReload.EqualsVersionFila(pPsigMenuUsuario))
                    {
                        // The version is bumped on the client copy before SetValues so the new
                        // value travels with the other fields; e.g. both at 5 pass the check and 6
                        // is written.
                        pPsigMenuUsuario.VersionFila++;

                        //SOBREESCRIBIMOS VALORES EN LA ENTIDAD
                        mContexto.Entry(pReload).CurrentValues.SetValues(pPsigMenuUsuario);
                        // Logs the update into pDiccionario under pPrograma after the new values
                        // are set, so the recorded state is the one being saved.
                        CargarDatosEntidadADiccionario(pReload, Metodos.Update, pDiccionario, pPrograma, null);
                        //LANZAMOS EXCEPCION SI DETECTA INCONSISTENCIA EN INTEGRIDAD REFERENCIAL
                        try
                        {
                            ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                        }
                        catch (PsigException pex)
                        {
                            // Engine errors are rewrapped with the menu-specific text for the same
                            // code, keeping the original as inner exception; the outer
                            // PsigException catch then rolls back.
                            throw new PsigException(ConstantesMenu.GetDescripcion(pex.Codigo), pex, pex.Codigo);
                        }
                        // Commit is reached only on the matching-version path.
                        transaccion.Commit();
                    }
                    //SI DETECTO UNA CONCURRENCIA SALTA UN MENSAJE
                    else
                    {
                        // A version mismatch means the row changed since the client read it; the
                        // caller gets a validation message and nothing is saved.
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesMenu.GetDescripcion(
                            ConstantesMenu.Codigos.CODIGO_REGISTROMODIFICADOOTRAPERSONA), null));
                    }
                }
                else
                {
                    // Lock failure codes are translated with the general Constantes table, and the
                    // engine's exception is kept alongside the text.
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));
                }

                // Returned in every non-throwing case, so callers must inspect pValidaciones to
                // know whether the update took effect.
                return pPsigMenuUsuario;
            }
            catch (PsigException pexc)
            {
                // PsigExceptions, including the rewrapped SaveChanges error, are rolled back and
                // rethrown as they are, without a new code.
                transaccion.Rollback();
                throw pexc;
            }
            catch (Exception e)
            {
                transaccion.Rollback();
                // The type checks run in order and a later match overwrites an earlier one; since
                // ObjectDisposedException derives from InvalidOperationException, it ends with
                // CODIGO_EXCEPTION_INVALIDCASTEXCEPTION, and anything unmatched keeps the general
                // code.
                int intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_EXCEPTION;
                if (e is OptimisticConcurrencyException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_CONCURRENCYEXCEPTION_EXCEPTION;
                }
                if (e is System.ArgumentNullException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_ARGUMENTNULLEXCEPTION;
                }
                if (e is System.NotSupportedException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_NOTSUPPORTEDEXCEPTION;
                }
                if (e is System.ObjectDisposedException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_OBJECTDISPOSEDEXCEPTION;
                }
                if (e is System.InvalidOperationException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_INVALIDCASTEXCEPTION;
                }
                throw new PsigException(Constantes.GetDescripcion(intCodigo), e, intCodigo);
            }
            finally
            {
                // Closes the context connection on every exit after the try begins: committed,
                // left on a validation branch, or rolled back.
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Adds a new menu row inside its own transaction and returns the same object after commit;
        /// pValidaciones and InsertActivacionSinLink are not read here, and unlike update and
        /// delete there is no finally closing the connection.
        /// </summary>
        protected override PSIGMenuUsuario DoInsert(PSIGMenuUsuario pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            System.Data.Common.DbTransaction transaccion = null;
            try
            {
                UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
                UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref transaccion);
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(transaccion);
                // Add only marks the object as Added; the insert is issued by the engine's
                // SaveChanges inside the transaction.
                mContexto.PSIGMenuUsuario.Add(pObjeto);
                try
                {
                    ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                }
                catch (PsigException pex)
                {
                    // Same rewrap as in MenusModificar: menu-specific text for the engine's code,
                    // original kept as inner exception.
                    throw new PsigException(ConstantesMenu.GetDescripcion(pex.Codigo), pex, pex.Codigo);
                }
                transaccion.Commit();
                return pObjeto;
            }
            catch (PsigException pexc)
            {
                // Rollback is skipped when the transaction reports no connection, as with a
                // transaction already committed or rolled back.
                if (transaccion.Connection != null)
                {
                    transaccion.Rollback();
                }
                throw pexc;
            }
            catch (Exception e)
            {
                if (transaccion.Connection != null)
                {
                    transaccion.Rollback();
                }
                // Same last-match-wins mapping from exception type to code as in MenusModificar.
                int intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_EXCEPTION;
                if (e is OptimisticConcurrencyException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_CONCURRENCYEXCEPTION_EXCEPTION;
                }
                if (e is System.ArgumentNullException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_ARGUMENTNULLEXCEPTION;
                }
                if (e is System.NotSupportedException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_NOTSUPPORTEDEXCEPTION;
                }
                if (e is System.ObjectDisposedException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_OBJECTDISPOSEDEXCEPTION;
                }
                if (e is System.InvalidOperationException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_INVALIDCASTEXCEPTION;
                }
                throw new PsigException(
                    Constantes.GetDescripcion(intCodigo), e, intCodigo);
            }
        }

        /// <summary>
        /// Only the string "Entidad" reaches MenusModificar; ConstantesPSIGMenu.Entidad and
        /// ConstantesPSIGMenuUsuario.Entidad both hold it, and any other value returns null without
        /// touching the database.
        /// </summary>
        protected override PSIGMenuUsuario DoUpdate(PSIGMenuUsuario pObjeto, string pContante,
            List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            if (pContante == ConstantesPSIGMenu.Entidad)
            {
                // This fixed program label is what CargarDatosEntidadADiccionario records for the
                // change.
                return this.MenusModificar(pObjeto, pValidaciones, pDiccionario, "Modificación Menú Usuario");
            }
            return null;
        }

        /// <summary>
        /// Deletes one menu row: locks and reloads it by IdMenu, removes the reloaded copy and
        /// saves in a transaction. Returns the client object on success and null when the lock
        /// fails, with the reason in pValidaciones; unlike the update there is no VersionFila
        /// comparison.
        /// </summary>
        protected override PSIGMenuUsuario DoDelete(PSIGMenuUsuario pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            System.Data.Common.DbTransaction transaccion = null;
            PSIGMenuUsuario tupla = null;
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref transaccion);
            try
            {
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(transaccion);
                //SACO LOS PARAMETROS DEL USUARIO, SI NO HAY PARAMETROS, SERA NULL Y UTILIZARA LOS DE LA EMPRESA
                int? intentosBloqueoRegistro;
                intentosBloqueoRegistro = null;
                ComponenteEmpresa compEmpresa = new ComponenteEmpresa(mConnectionString);
                Empresa empresa = compEmpresa.EmpresaGet(pObjeto.IdEmpresa);
                ComponenteParametroGlobalEmpresaUsuario compParamGlobEmpUsu = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                ParametroGlobalEmpresaUsuario parametros = compParamGlobEmpUsu.ParametroGetPorNombre(empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (parametros != null)
                {
                    intentosBloqueoRegistro = Convert.ToInt32(parametros.Valor);
                }
                //HACEMOS LA RELOAD LOCK PORQUE LA ENTIDAD VIENE DEL CLIENTE Y ESTA ES UNA COPIA...NO SE ESTA TRACKENADO POR EL CONTEXTO
                //(LA VERSIONFILA TAMBIEN VIENE EN PSIGMenuUsuario)
                string[] identityName = new string[] { "IdMenu" };
                object[] identityValue = new object[] { pObjeto.IdMenu };
                PSIGMenuUsuario pReload;

                var retorno = ((IGestorMotor)mAssemblyLock).EjecutarSentenciaLock<PSIGMenuUsuario>(mContexto, identityName, identityValue, 
                    out pReload, intentosBloqueoRegistro, "");
                if (retorno.Codigo == 0)
                {
                    //CARGAMOS EL OBJETO A DEVOLVER EN OPERACIONES BASE
                    tupla = pObjeto;

                    //NOTIFICAMOS EL CAMBIO DE ESTADO
                    mContexto.Entry(tupla).State = System.Data.Entity.EntityState.Detached;
                    // The client copy is detached before the reloaded row is attached, so only
                    // pReload is tracked under that key; the context does not allow two tracked
                    // entities with the same key.
                    mContexto.PSIGMenuUsuario.Attach(pReload);
                    // Saves pending changes and then marks pReload for removal; the SaveChanges
                    // just below is the one that writes the delete.
                    EliminarPSIGMenuUsuario(mContexto, pReload);
                    //LANZAMOS EXCEPCION SI DETECTA INCONSISTENCIA EN INTEGRIDAD REFERENCIAL
                    try
                    {
                        ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                    }
                    catch (PsigException pex)
                    {
                        // The can't-delete message template gets the program description inserted
                        // by string.Format; the engine's code and exception are kept.
                        throw new PsigException(string.Format(Constantes.GetDescripcion(Constantes.Codigos.CODIGO_NOSEPUEDEBORRAR),
                            Constantes.GetDescripcion(ConstantesMenu.Codigos.CODIGO_PROGRAMA)),
                            pex, pex.Codigo);
                    }

                    transaccion.Commit();
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));
                }
                // Null here means the lock was not obtained and nothing was deleted.
                return tupla;
            }
            catch (PsigException pexc)
            {
                transaccion.Rollback();
                throw pexc;
            }
            catch (Exception e)
            {
                transaccion.Rollback();
                // Same last-match-wins mapping from exception type to code as in MenusModificar.
                int intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_EXCEPTION;
                if (e is OptimisticConcurrencyException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_CONCURRENCYEXCEPTION_EXCEPTION;
                }
                if (e is System.ArgumentNullException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_ARGUMENTNULLEXCEPTION;
                }
                if (e is System.NotSupportedException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_NOTSUPPORTEDEXCEPTION;
                }
                if (e is System.ObjectDisposedException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_OBJECTDISPOSEDEXCEPTION;
                }
                if (e is System.InvalidOperationException)
                {
                    intCodigo = Constantes.Codigos.CODIGO_EXCEPTION_INVALIDCASTEXCEPTION;
                }
                throw new PsigException(Constantes.GetDescripcion(intCodigo), e, intCodigo);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }
        #endregion

        #region Metodos EntityManager



        /// <summary>
        /// Recuperamos una entidad del tipo PSIGMenuUsuario, a partir de la pk IdMenu
        /// </summary>
        /// <param name="pIdMenuUsuario">Id del menú</param>
        /// <returns>Devuelve un objeto del tipo PSIGMenuUsuario ó null</returns>
        public PSIGMenuUsuario MenuGet(long pIdMenuUsuario)
        {
            try
            {
                // Returns the first row with that IdMenu, or null when none exists; the query runs
                // on this component's own context rather than through the handler.
                return mContexto.PSIGMenuUsuario.Where(psigMenuUsuario => psigMenuUsuario.IdMenu == pIdMenuUsuario).FirstOrDefault();
            }
            catch (InvalidOperationException vioExc)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Codigos.CODIGO_EXCEPTION_INVALIDCASTEXCEPTION),
                vioExc,
                Constantes.Codigos.CODIGO_EXCEPTION_INVALIDCASTEXCEPTION);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Codigos.CODIGO_EXCEPTION_EXCEPTION),
                                              e,
                                              Constantes.Codigos.CODIGO_EXCEPTION_EXCEPTION);
            }
        }


        /// <summary>
        /// Devuelve las claves de la entidad PSIGMenuUsuario
        /// </summary>
        /// <param name="pPsigMenuUsuario">Entidad de la que se obtienen las claves</param>
        /// <returns>Claves de la entidad</returns>
        public string GetPkPsigMenuUsuario(PSIGMenuUsuario pPsigMenuUsuario)
        {
            // Reads the key through the ObjectStateManager, so the entity must be tracked by
            // mContexto; GetObjectStateEntry throws InvalidOperationException for an untracked
            // one.
            return UtilesEF.UtilesEF.GetEntityKeys
                (((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pPsigMenuUsuario));
        }

        #endregion
        /// <summary>
        /// Saves whatever changes are already pending on pContext, rewrapping a failure with the
        /// can't-delete message, and only then marks pMenuUsuario as Deleted; the removal itself is
        /// written by the caller's next SaveChanges.
        /// </summary>
        private void EliminarPSIGMenuUsuario(SevenAuthEntities pContext, PSIGMenuUsuario pMenuUsuario)
        {
            //LANZAMOS EXCEPCION SI DETECTA INCONSISTENCIA EN INTEGRIDAD REFERENCIAL
            try
            {
                ((IGestorMotor)mAssemblyLock).SaveChanges(pContext);
            }
            catch (PsigException pex)
            {
                throw new PsigException(string.Format(Constantes.GetDescripcion(Constantes.Codigos.CODIGO_NOSEPUEDEBORRAR),
                    Constantes.GetDescripcion(ConstantesMenu.Codigos.CODIGO_PROGRAMA)),
                    pex, pex.Codigo);
            }
            pContext.PSIGMenuUsuario.Remove(pMenuUsuario);
        }

        /// <summary>
        /// Only delegates to EntidadesBase.Dispose; this class declares no fields of its own.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
