/*
 * Reads and writes Defscom rows through the SevenAuthEntities context held in mContexto, and turns
 * failures into PsigException codes whose descriptions come from Constantes. Reads either query
 * the context directly or go through an IManejadorDefscom obtained from FactoryManejadores. Update
 * and delete follow one sequence: open the connection, begin a transaction, load the lock
 * assembly, attach the transaction to the context, lock the row through mAssemblyLock, swap the
 * caller's entity for the locked one, save through mAssemblyLock and commit. Lock refusals and
 * version mismatches are reported by adding to pValidaciones instead of by throwing. DoInsert,
 * DoUpdate, DoDelete and DoDeleteList are the overrides of EntidadesBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;
using SevenDatos;
using UtilesEF;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;
using Constantes = UtilesGenerales.Constantes;
using GenericClases;
using EntidadesBases;
using PsigInterfaces;

namespace SevenAuthComponente
{
    /// <summary>
    /// Component for Defscom rows. All database access goes through mContexto, and write operations
    /// also need mAssemblyLock, which LoadAssemblyLock must load before use.
    /// </summary>
    public class ComponenteDefsCom : EntidadesBase<Defscom>, IDisposable
    {
        #region "Atributos"
        /// <summary>
        /// Set only by the three-argument constructor; the other constructors leave it false.
        /// </summary>
        private readonly bool mEsPsig6;
        #endregion
        #region "Constructores"

        public ComponenteDefsCom(String pConnectionString)
            : base(pConnectionString) { }

        /// <summary>
        /// Uses an existing context instead of opening one, and stores the separate system
        /// connection string in the inherited mConnectionString field.
        /// </summary>
        public ComponenteDefsCom(SevenAuthEntities pContext, String pConnectionStringSistema)
            : base(pContext)
        {
            mConnectionString = pConnectionStringSistema;
        }

        /// <summary>
        /// Also passes the full class name of the lock engine to the base, alongside pEsPsig6.
        /// </summary>
        public ComponenteDefsCom(String pConnectionString, String pFullClassNameLockMotor, bool pEsPsig6)
            : base(pConnectionString, pFullClassNameLockMotor)
        {
            mEsPsig6 = pEsPsig6;
        }

        #endregion

        #region "Metodos"

        /// <summary>
        /// Obtiene la clase con los Datos del DefsCom padre y sus respectivos hijos para ser mostrada en un EntidadGrilla.
        /// </summary>
        /// <param name="pAmbienteDeEjecucion">Ambiente de Ejecucion</param>
        /// <param name="pIdDefsCom">Id del registro en la empresa del cliente</param>
        /// <param name="pIdUsuario">Id del usuario que ejecuta la operación</param>
        public ListaDefsCom DefscomGet(AmbienteDeEjecucion pAmbienteDeEjecucion, long pIdDefsCom, long pIdUsuario)
        {
            #region "Seccion: Manejador de Defscom"
            try
            {
                // The handler class name is resolved from the key ManejadorDefscom and
                // instantiated by the factory for this execution environment. The list returned is
                // for the environment's current company, not for any company chosen by the caller.
                var mManejadorDefsCom = (IManejadorDefscom)FactoryManejadores.GetManejador(pAmbienteDeEjecucion, UtilesGral.GetManejadorClass("ManejadorDefscom"), true);
                long idEmpresaActual = pAmbienteDeEjecucion.Empresa.IdEmpresa;
                return mManejadorDefsCom.GetListaDefsCom(pIdUsuario, idEmpresaActual, pIdDefsCom);
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException is caught before the general handler, so it maps to
                // code 201; any other exception becomes 200.
                throw new PsigException(Constantes.GetDescripcion(201), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
            #endregion
        }

        /// <summary>Trae todos los registros de la tabla Defscom ordenados
        /// por codigo y EntidadBase</summary>
        public IQueryable<Defscom> DefsComGetAll()
        {
            try
            {
                // The query is deferred and runs only when the caller enumerates it, so database
                // errors raised at that point are not translated by these catch blocks.
                return mContexto.Defscom
                               .OrderBy(d => d.Codigo)
                               .ThenBy(d => d.EntidadBase);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        public IQueryable<Defscom> DefsComGet(string pCodigo)
        {
            try
            {
                // Same deferred query as DefsComGetAll restricted to one Codigo, so the catch
                // blocks only cover building it.
                return mContexto.Defscom.Where(defscom => defscom.Codigo == pCodigo)
                                        .OrderBy(d => d.Codigo)
                                        .ThenBy(d => d.EntidadBase);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Metodo que arma una lista de DefsComItem con los registros
        /// de DefsCom que tienen el mismo codigo que el registro indicado en IdDefsCom</summary>
        /// <param name="pIdUsuario"></param>
        /// <param name="pIdEmpresaSeleccionada"></param>
        /// <param name="pIdDefsCom">Id del registro base cuyo codigo se busca</param>
        public ListaDefsCom GetListaDefsCom(long pIdUsuario,
                                                   long pIdEmpresaSeleccionada,
                                                   long pIdDefsCom)
        {
            try
            {
                var lista = new ListaDefsCom();
                // Looks up the anchor row only to learn its Codigo. If the id does not exist, the
                // method returns null, not an empty list.
                var registroBase = mContexto.Defscom.Where(a => (a.IdDefscom == pIdDefsCom)).FirstOrDefault();

                if (registroBase != null)
                {
                    lista.ListaDefscomItem = new List<DefsComItem>();
                    // Loads every row sharing that Codigo, the anchor included; for example, three
                    // rows with the anchor's code give three items.
                    var defsclist = mContexto.Defscom.Where(a => (a.Codigo == registroBase.Codigo)).ToList();
                    foreach (var a in defsclist)
                    {


                        var defscomItem = new DefsComItem
                            {
                                AccionGeneral = a.AccionGeneral,
                                AccionLinea = a.AccionLinea,
                                AccionMarca = a.AccionMarca,
                                AccionPorDefecto = a.AccionPorDefecto,
                                AccionToolBar = a.AccionToolBar,
                                Codigo = a.Codigo,
                                EntidadBase = a.EntidadBase,
                                IconoEnLinea = a.IconoEnLinea,
                                IdAccionSistema = a.IdAccionSistema,
                                IdDefsCom = a.IdDefscom

                            };

                        // Rows with no related AccionSistema get an empty NombreAccionSistema,
                        // never null.
                        AccionSistema as1 = a.AccionSistema;
                        if (as1 != null)
                        {
                            defscomItem.NombreAccionSistema = as1.Descripcion;
                        }
                        else
                        {
                            defscomItem.NombreAccionSistema = string.Empty;
                        }
                        lista.ListaDefscomItem.Add(defscomItem);

                    }

                    return lista;
                }

                return null;
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(201), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }


        public List<Defscom> DefsComGetAllDB(AmbienteDeEjecucion pAmbienteDeEjecucion, long pIdUsuario)
        {
            try
            {
                // Resolves the same handler as DefscomGet, but calls its two-argument
                // GetListaDefsCom with -1 as the second value.
                var mManejadorLog = (IManejadorDefscom)FactoryManejadores.GetManejador(
                    pAmbienteDeEjecucion, UtilesGral.GetManejadorClass("ManejadorDefscom"), true);

                var listaDefsItemCom = mManejadorLog.GetListaDefsCom(pIdUsuario, -1).ListaDefscomItem;
                var lista = new List<Defscom>();
                // Each item becomes a new Defscom that is never added to the context. IdDefscom
                // and IconoEnLinea are not copied, so they keep the defaults of a new instance.
                foreach (var item in listaDefsItemCom)
                {
                    var defsCom = new Defscom();
                    defsCom.IdAccionSistema = item.IdAccionSistema;
                    defsCom.Codigo = item.Codigo;
                    defsCom.EntidadBase = item.EntidadBase;
                    defsCom.AccionLinea = item.AccionLinea;
                    defsCom.AccionMarca = item.AccionMarca;
                    defsCom.AccionGeneral = item.AccionGeneral;
                    defsCom.AccionPorDefecto = item.AccionPorDefecto;
                    defsCom.AccionToolBar = item.AccionToolBar;
                    lista.Add(defsCom);
                }
                return lista;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }
        #endregion

        #region Metodos privados

        /// <summary>
        /// Updates one Defscom under a row lock with a version check. The connection is opened and
        /// the transaction begun before the try block, so failures there are not caught by the
        /// handlers below. On a version mismatch a validation message is added and nothing is saved
        /// or committed. The caller's object is returned in every case that does not throw.
        /// </summary>
        private Defscom DefsComModificar(Defscom pDefsCom, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            DbTransaction lTrans = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref lTrans);
            try
            {
                // The lock assembly must be loaded before mAssemblyLock is used. The context must
                // also join lTrans, so that the lock and the save run in the same transaction.
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(lTrans);
                String[] lNombresFiltros = new String[1] { "IdDefscom" };
                object[] lValorFiltros = new object[1] { pDefsCom.IdDefscom };
                Defscom lDefscomLock;
                // Locks the row matching IdDefscom and returns it in lDefscomLock. A Codigo of 0
                // means the lock was obtained; any other value is reported through pValidaciones
                // with its description.
                var result = mAssemblyLock.EjecutarSentenciaLock(mContexto, lNombresFiltros, lValorFiltros, out lDefscomLock);
                if (result.Codigo == 0)
                {
                    // The caller's entity is detached first, so that attaching the locked copy
                    // with the same key does not clash in the context's change tracker.
                    mContexto.Entry(pDefsCom).State = EntityState.Detached;

                    mContexto.Defscom.Attach(lDefscomLock);
                    if (lDefscomLock.EqualsVersionFila(pDefsCom))
                    {
                        // The incoming version is bumped and all its values are copied onto the
                        // locked entity, so the saved row carries the next version. For example, a
                        // row at version 4 with a caller copy at 4 is saved as 5.
                        pDefsCom.VersionFila++;
                        mContexto.Entry(lDefscomLock).CurrentValues.SetValues(pDefsCom);
                        // The change is recorded in pDiccionario before saving, using the locked
                        // entity that now holds the new values.
                        CargarDatosEntidadADiccionario(lDefscomLock, Metodos.Update, pDiccionario, "Modificación Defscom");
                        mAssemblyLock.SaveChanges(mContexto);
                        lTrans.Commit();
                    }
                    else
                        pValidaciones.Add(new Tuple<string, Exception>(SevenUtilidades.ConstantesMenu.GetDescripcion(9), null));
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(result.Codigo),
                                                                   result.ExcepcionPsig));
                }
                return pDefsCom;
            }

            catch (PsigException ex)
            {
                lTrans.Rollback();
                throw ex;
            }

            catch (Exception ex)
            {
                lTrans.Rollback();
                // The checks run in order, and a later match overwrites an earlier one.
                // ObjectDisposedException derives from InvalidOperationException, so it ends as
                // 201, not 202. Exception types not listed stay at 200.
                var codigoError = 200;
                if (ex is OptimisticConcurrencyException) { codigoError = 121; }
                if (ex is ArgumentNullException) { codigoError = 204; }
                if (ex is NotSupportedException) { codigoError = 203; }
                if (ex is ObjectDisposedException) { codigoError = 202; }
                if (ex is InvalidOperationException) { codigoError = 201; }

                throw new PsigException(Constantes.GetDescripcion(codigoError), ex, codigoError);
            }
            finally
            {
                // Runs on every path, including the version-mismatch path that neither commits nor
                // rolls back.
                mContexto.Database.Connection.Close();
            }
        }

        #endregion

        #region "Funciones Abstractas Implementadas"
        /// <summary>
        /// Adds the entity and saves it inside a new transaction; unlike update and delete, no row
        /// lock is taken. The commit depends only on pValidaciones being empty, and nothing in this
        /// method adds to it, so a list that arrives non-empty makes the insert roll back.
        /// </summary>
        protected override Defscom DoInsert(Defscom pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            DbTransaction lTrans = null;

            try
            {
                UtilesConexion.OpenConnection(mContexto);
                UtilesConexion.BeginTransaction(mContexto, ref lTrans);
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(lTrans);

                mContexto.Defscom.Add(pObjeto);

                // se llama al SaveChanges de Psig
                try
                {
                    mAssemblyLock.SaveChanges(mContexto);
                }
                catch (PsigException ex)
                {
                    // A PsigException from the save is rethrown with its description looked up in
                    // ConstantesMenu under the same code.
                    throw new PsigException(SevenUtilidades.ConstantesMenu.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                }

                if (pValidaciones.Count == 0)
                {
                    lTrans.Commit();
                }
                else
                {
                    lTrans.Rollback();
                }
                return pObjeto;
            }

            catch (PsigException ex)
            {
                // A completed transaction has a null Connection, so this check skips the rollback
                // when the failure came after Commit or Rollback had already run.
                if (lTrans.Connection != null)
                {
                    lTrans.Rollback();
                }
                throw ex;
            }

            catch (Exception ex)
            {
                if (lTrans.Connection != null)
                {
                    lTrans.Rollback();
                }
                var codigoError = 200;
                if (ex is OptimisticConcurrencyException) { codigoError = 121; }
                if (ex is ArgumentNullException) { codigoError = 204; }
                if (ex is NotSupportedException) { codigoError = 203; }
                if (ex is ObjectDisposedException) { codigoError = 202; }
                if (ex is InvalidOperationException) { codigoError = 201; }

                throw new PsigException(Constantes.GetDescripcion(codigoError), ex, codigoError);
            }

        }

        /// <summary>
        /// Only the ConstantesDefsCom.Entidad key performs an update; any other pContante returns
        /// null without touching the database.
        /// </summary>
        protected override Defscom DoUpdate(Defscom pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            Defscom db = null;

            switch (pContante)
            {
                case ConstantesDefsCom.Entidad:
                    db = DefsComModificar(pObjeto, pValidaciones, pDiccionario);
                    break;
            }
            return db;
        }

        /// <summary>
        /// Deletes one row using the same lock sequence as DefsComModificar, but with no version
        /// check. Returns the caller's object when the lock succeeds and null when it is refused.
        /// </summary>
        protected override Defscom DoDelete(Defscom pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            DbTransaction lTrans = null;
            Defscom lDefscom = null;

            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref lTrans);
            try
            {
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(lTrans);
                String[] lNombresFiltros = new String[1] { "IdDefscom" };
                object[] lValorFiltros = new object[1] { pObjeto.IdDefscom };
                Defscom lDefscomLock;
                var result = mAssemblyLock.EjecutarSentenciaLock(mContexto, lNombresFiltros, lValorFiltros, out lDefscomLock);
                if (result.Codigo == 0)
                {
                    lDefscom = pObjeto;
                    mContexto.Entry(lDefscom).State = EntityState.Detached;
                    mContexto.Defscom.Attach(lDefscomLock);
                    // EliminarDefsCom only marks the locked entity for removal, after saving any
                    // pending changes. The save below is what issues the delete.
                    EliminarDefsCom(mContexto, lDefscomLock);
                    try
                    {
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex)
                    {
                        // Save failures become PsigExceptions that keep the original code, with a
                        // message built by formatting description 355 with description 439.
                        throw new PsigException(String.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(439)), ex, ex.Codigo);
                    }
                    lTrans.Commit();
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(result.Codigo),
                                                                   result.ExcepcionPsig));
                }
                return lDefscom;
            }
            catch (PsigException ex)
            {
                lTrans.Rollback();
                throw ex;
            }
            catch (Exception ex)
            {
                lTrans.Rollback();
                var codigoError = 200;
                if (ex is OptimisticConcurrencyException) { codigoError = 121; }
                if (ex is ArgumentNullException) { codigoError = 204; }
                if (ex is NotSupportedException) { codigoError = 203; }
                if (ex is ObjectDisposedException) { codigoError = 202; }
                if (ex is InvalidOperationException) { codigoError = 201; }

                throw new PsigException(Constantes.GetDescripcion(codigoError), ex, codigoError);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }

        }

        /// <summary>
        /// Deletes a list of rows in one transaction. A null or empty list is returned unchanged
        /// without opening a connection. Rows whose lock is refused are recorded in pValidaciones,
        /// while the rest are still deleted and committed; the input list is returned either way.
        /// </summary>
        protected override List<Defscom> DoDeleteList(List<Defscom> pList, List<Tuple<string, Exception>> pValidaciones)
        {
            if (pList != null && pList.Count > 0)
            {

                DbTransaction lTrans = null;

                Defscom lDefscom = new Defscom();
                UtilesConexion.OpenConnection(mContexto);
                UtilesConexion.BeginTransaction(mContexto, ref lTrans);
                try
                {
                    LoadAssemblyLock();
                    mContexto.Database.UseTransaction(lTrans);
                    foreach (var itemDefsCom in pList)
                    {
                        String[] lNombresFiltros = new String[1] { "IdDefscom" };
                        object[] lValorFiltros = new object[1] { itemDefsCom.IdDefscom };
                        Defscom lDefscomLock;
                        var result = mAssemblyLock.EjecutarSentenciaLock(mContexto, lNombresFiltros, lValorFiltros, out lDefscomLock);
                        if (result.Codigo == 0)// Entidad sin acciones abiertas por el usuario
                        {
                            // The tracked instance is fetched by id and detached before the locked
                            // copy is attached. If no row has that id, the null entity makes Entry
                            // throw, which maps to 204 and rolls back the whole batch.
                            lDefscom = DefsComGet(itemDefsCom.IdDefscom);
                            mContexto.Entry(lDefscom).State = EntityState.Detached;
                            mContexto.Defscom.Attach(lDefscomLock);
                            // Each call saves the removals marked for earlier items before marking
                            // this one, so deletions reach the database one by one within the same
                            // transaction.
                            EliminarDefsCom(mContexto, lDefscomLock);
                        }
                        else
                        {
                            pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(result.Codigo),
                                                                            result.ExcepcionPsig));
                        }
                    }

                    try
                    {
                        // Flushes the last marked removal before the commit.
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex)
                    {
                        throw new PsigException(String.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(439)), ex, ex.Codigo);
                    }

                    lTrans.Commit();
                    return pList;
                }
                catch (PsigException ex)
                {
                    lTrans.Rollback();
                    throw ex;
                }
                catch (Exception ex)
                {
                    lTrans.Rollback();
                    var codigoError = 200;
                    if (ex is OptimisticConcurrencyException) { codigoError = 121; }
                    if (ex is ArgumentNullException) { codigoError = 204; }
                    if (ex is NotSupportedException) { codigoError = 203; }
                    if (ex is ObjectDisposedException) { codigoError = 202; }
                    if (ex is InvalidOperationException) { codigoError = 201; }

                    throw new PsigException(Constantes.GetDescripcion(codigoError), ex, codigoError);
                }
                finally
                {
                    mContexto.Database.Connection.Close();
                }

            }
            return pList;
        }

        #endregion

        #region "Metodos de Busqueda"

        /// <summary>
        /// Busca devuelve el registro de esta entidad con los parametros especificados
        /// </summary>
        /// <param name="pIdDefscom"></param>        
        /// <returns></returns>
        public Defscom DefsComGet(Nullable<long> pIdDefscom)
        {
            try
            {
                // A null id returns null at once, without running a query.
                if (!pIdDefscom.HasValue)
                {
                    return null;
                }
                // Returns the first match, or null when no row has that id.
                return mContexto.Defscom.Where(a =>
                              (a.IdDefscom == pIdDefscom)).FirstOrDefault();
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(201), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        public Defscom DefsComGet(long pIdAccionSistema, string pCodigo)
        {
            try
            {
                // Matches on both the action id and the code, and returns the first row found, or
                // null when none match.
                var defsCom = mContexto.Defscom.Where(defsCom1 =>
                                                      defsCom1.IdAccionSistema == pIdAccionSistema &&
                                                      defsCom1.Codigo == pCodigo).FirstOrDefault();
                return defsCom;
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(201), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>Metodo para determinar si existe el DefsCom</summary>
        /// <param name="pIdDefsCom">Id Defscom</param>
        /// <returns>True si existe el objeto, false en caso contrario</returns>
        public bool ExisteDefsCom(long pIdDefsCom)
        {
            // There is no try/catch here, so EF exceptions reach the caller untranslated.
            return mContexto.Defscom.Where(m => m.IdDefscom == pIdDefsCom).FirstOrDefault() != null;
        }
        /// <summary>Metodo para determinar si existe el DefsCom</summary>
        /// <param name="codigo">codigo Defscom</param>
        /// <returns>True si existe el objeto, false en caso contrario</returns>
        public bool ExisteDefsCom(string codigo)
        {
            return mContexto.Defscom.Where(m => m.Codigo == codigo).FirstOrDefault() != null;
        }

        #endregion

        /// <summary>Metodo auxiliar para eliminar un DefsCom</summary>
        /// <param name="pContext">Contexto</param>
        /// <param name="pDefsCom">Entidad DefsCom a eliminar</param>
        private void EliminarDefsCom(SevenAuthEntities pContext, Defscom pDefsCom)
        {
            try
            {
                // Saves pending changes through mAssemblyLock before marking pDefsCom for removal.
                // The removal itself stays pending until the caller saves again.
                mAssemblyLock.SaveChanges(mContexto);
            }
            catch (PsigException ex)
            {
                throw new PsigException(String.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(439)), ex, ex.Codigo);
            }
            mContexto.Defscom.Remove(pDefsCom);
        }

        public string GetPkDefsCom(Defscom pDefsCom)
        {
            // Builds the key text from the context's ObjectStateManager entry, so pDefsCom must be
            // tracked by mContexto. An untracked entity makes GetObjectStateEntry throw
            // InvalidOperationException.
            return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pDefsCom));
        }

        #region "Dispose"
        /// <summary>
        /// Implementa la funcion que libera los objetos de C#
        /// </summary>
        public override void Dispose()
        {
            // Adds nothing beyond the base disposal.
            base.Dispose();
        }
        #endregion
    }

}
