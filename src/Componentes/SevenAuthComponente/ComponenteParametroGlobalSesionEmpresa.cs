/*
 * Stores and reads per-session copies of global parameter values, keyed by session, company and
 * parameter, in the ParametroGlobalSesionEmpresa set of the shared mContexto. When a session
 * starts, InsertarVariablesAlIniciarSesion resolves one value for each "LogicaPsig" parameter from
 * ParametroGlobalEmpresaUsuario using an eight-step precedence, then inserts one row per parameter
 * inside a single transaction. Other methods read those rows back, either as entities or as
 * name/value pairs, and delete them for one session or for sessions that no longer exist in
 * Sesion. The DoInsert, DoDeleteList and DoUpdate overrides do the database work and save through
 * mAssemblyLock. DoDeleteList and the update path open their own connection and transaction, and
 * they close the connection when they finish.
 */
using GenericClases;
using PsigInterfaces;
using SevenDatos;
using SevenUtilidades;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;

namespace SevenAuthComponente
{
    /// <summary>
    /// Data component for ParametroGlobalSesionEmpresa rows, built on EntidadesBase, which supplies
    /// mContexto, mConnectionString, mAssemblyLock, LoadAssemblyLock and the public
    /// Insert/DeleteList entry points used here.
    /// </summary>
    public class ComponenteParametroGlobalSesionEmpresa : EntidadesBase<ParametroGlobalSesionEmpresa>, IDisposable
    {
        #region COnstructor

        /// <summary>
        /// The connection string goes straight to the base class. This class keeps no state of its
        /// own, and mConnectionString is later reused to build sibling components.
        /// </summary>
        public ComponenteParametroGlobalSesionEmpresa(string pConnectionString) : base(pConnectionString)
        {
        }

        /// <summary>
        /// No resources of its own to release, so disposal is left entirely to the base class.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

        #endregion COnstructor

        #region Faltan interfaces

        /// <summary>
        /// Returns every row for the given session and company, or an empty sequence when none
        /// match. The result is an unexecuted query, so it runs against mContexto each time the
        /// caller enumerates it, and the context must still be alive at that point.
        /// </summary>
        public IEnumerable<ParametroGlobalSesionEmpresa> GetParametrosGlobalesDeSesion(long pIdSesion, long pIdEmpresa)
        {
            try
            {
                return mContexto.ParametroGlobalSesionEmpresa.Where(spg => spg.IdSesion == pIdSesion && spg.IdEmpresa == pIdEmpresa);
            }
            catch (ArgumentNullException ex)
            {
                // An ArgumentNullException raised while building the query is reported with the
                // incorrect-parameter code. Any other exception gets the application-model code
                // below.
                throw new PsigException(Constantes.GetDescripcion(356), ex, (int)CodigosErrorSeven.SEVEN_COD_PARAMETRO_INCORRECTO);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, (int)CodigosErrorSeven.SEVEN_COD_APPMODEL);
            }
        }

        /// <summary>
        /// Builds (parameter name, value) pairs for one session and company, in the order the rows
        /// come back.
        /// </summary>
        public List<Tuple<string, string>> GetParametrosGlobalesDelUsuario(long pIdSesion, long pIdEmpresa)
        {
            List<Tuple<string, string>> ret = new List<Tuple<string, string>>();
            // ToList runs the row query once up front, before the name lookups below issue their
            // own queries against the same context.
            var lstParamGlobalSesion = mContexto.ParametroGlobalSesionEmpresa.Where(spg => spg.IdSesion == pIdSesion && spg.IdEmpresa == pIdEmpresa).ToList();
            foreach (var unParamGlSesion in lstParamGlobalSesion)
            {
                // One extra query per row fetches the parameter name. First throws
                // InvalidOperationException if no ParametroGlobal has that id, and this method
                // does not catch it, so the raw exception reaches the caller.
                ret.Add(new Tuple<string, string>(mContexto.ParametroGlobal.Where(pg => pg.IdParametroGlobal == unParamGlSesion.IdParametroGlobal).First().Nombre, unParamGlSesion.Valor));
            }

            return ret;
        }

        #endregion Faltan interfaces

        #region Metodos extra a interface

        /// <summary>
        /// Deletes session parameter rows whose IdSesion no longer appears in Sesion, across all
        /// companies. pPrograma is forwarded to DeleteList.
        /// </summary>
        public void EliminarVariablesGlobalesObsoletas(string pPrograma)
        {
            List<Tuple<string, Exception>> listaValidaciones = new List<Tuple<string, Exception>>();
            // Every current session id is loaded into memory. The Contains on the next line is
            // then translated into an IN-list filter on the database side.
            var ListaSesionesActivas = mContexto.Sesion.Select(se => se.IdSesion).ToList();
            var queryverP = mContexto.ParametroGlobalSesionEmpresa.Where(sv => !ListaSesionesActivas.Contains(sv.IdSesion)).ToList();
            // If no rows are orphaned, DoDeleteList returns without opening a connection.
            DeleteList(queryverP, listaValidaciones, pPrograma);
        }

        /// <summary>
        /// Deletes all parameter rows of one session within one company, for example when that
        /// session ends. The same empty-list short-circuit in DoDeleteList applies.
        /// </summary>
        public void EliminarVariablesGlobalesDeSesionEmpresa(string pPrograma, long pIdSesion, long pIdEmrpesa)
        {
            List<Tuple<string, Exception>> listaValidaciones = new List<Tuple<string, Exception>>();
            var queryverP = mContexto.ParametroGlobalSesionEmpresa.Where(pgs => pgs.IdSesion == pIdSesion && pgs.IdEmpresa == pIdEmrpesa).ToList();
            DeleteList(queryverP, listaValidaciones, pPrograma);
        }

        /// <summary>
        /// Resolves the effective value of each "LogicaPsig" parameter for a user, company and
        /// terminal. It walks eight result sets from most to least specific and keeps the first
        /// value seen for each IdParametroGlobal. The first four sets are for the specific terminal
        /// and the last four are for all terminals (IdTerminal 0). Within each half the order is:
        /// this user in this company, this user in the installation's generic company, user 0 in
        /// this company, then user 0 in the generic company.
        /// </summary>
        private List<SesionParametro> GetParametrosSesionDelUsuario(long pIdUsuario, long pIdEmpresa, string pNombreTerminal)
        {
            //Genericos
            long IdEmpresaInstalacion = mContexto.Empresa.Where(emp => emp.IdEmpresa == pIdEmpresa).First().Instalacion.IdEmpresaGenerica;
            // An unknown terminal name leaves idTerminal at 0. The terminal-specific queries then
            // match the same rows as the all-terminals queries, so the second half adds nothing
            // new.
            long idTerminal = 0;
            var terminal = mContexto.Terminal.Where(ter => ter.Nombre == pNombreTerminal).FirstOrDefault();
            if (terminal != null)
            {
                idTerminal = terminal.IdTerminal;
            }

            //Solo lo que son parametros de tipo logica psig
            var queryPEUsrTerminal = mContexto.ParametroGlobalEmpresaUsuario.Where(pg => (pg.ParametroGlobal.Clasificacion == "LogicaPsig") && (pg.IdTerminal == idTerminal) && (pg.IdUsuario == pIdUsuario) && (pg.IdEmpresa == pIdEmpresa)).ToList();
            // IdEmpresaInstalacion is the installation's generic company. It acts as a fallback
            // for companies that do not set a parameter themselves. The Empresa lookup's First
            // throws if pIdEmpresa does not exist.
            var queryPEUsrEmpGenTerminal = mContexto.ParametroGlobalEmpresaUsuario.Where(pg => (pg.ParametroGlobal.Clasificacion == "LogicaPsig") && (pg.IdTerminal == idTerminal) && (pg.IdUsuario == pIdUsuario) && (pg.IdEmpresa == IdEmpresaInstalacion)).ToList();
            var queryPEUsrGenTerminal = mContexto.ParametroGlobalEmpresaUsuario.Where(pg => (pg.ParametroGlobal.Clasificacion == "LogicaPsig") && (pg.IdTerminal == idTerminal) && (pg.IdUsuario == 0) && (pg.IdEmpresa == pIdEmpresa)).ToList();
            var queryPEUsrEmpGenGenTerminal = mContexto.ParametroGlobalEmpresaUsuario.Where(pg => (pg.ParametroGlobal.Clasificacion == "LogicaPsig") && (pg.IdTerminal == idTerminal) && (pg.IdUsuario == 0) && (pg.IdEmpresa == IdEmpresaInstalacion)).ToList();

            // All eight queries run and are materialized before the merge starts. Each returns
            // only rows whose ParametroGlobal is classified "LogicaPsig".
            var queryPEUsrTodosTerminales = mContexto.ParametroGlobalEmpresaUsuario.Where(pg => (pg.ParametroGlobal.Clasificacion == "LogicaPsig") && (pg.IdTerminal == 0) && (pg.IdUsuario == pIdUsuario) && (pg.IdEmpresa == pIdEmpresa)).ToList();
            var queryPEUsrEmpGenTodosTerminales = mContexto.ParametroGlobalEmpresaUsuario.Where(pg => (pg.ParametroGlobal.Clasificacion == "LogicaPsig") && (pg.IdTerminal == 0) && (pg.IdUsuario == pIdUsuario) && (pg.IdEmpresa == IdEmpresaInstalacion)).ToList();
            var queryPEUsrGenTodosTerminales = mContexto.ParametroGlobalEmpresaUsuario.Where(pg => (pg.ParametroGlobal.Clasificacion == "LogicaPsig") && (pg.IdTerminal == 0) && (pg.IdUsuario == 0) && (pg.IdEmpresa == pIdEmpresa)).ToList();
            var queryPEUsrEmpGenGenTodosTerminales = mContexto.ParametroGlobalEmpresaUsuario.Where(pg => (pg.ParametroGlobal.Clasificacion == "LogicaPsig") && (pg.IdTerminal == 0) && (pg.IdUsuario == 0) && (pg.IdEmpresa == IdEmpresaInstalacion)).ToList();



            // listaret holds the winning value per parameter. The Exists checks below scan it
            // linearly, so each later set only fills parameters not already present.
            List<SesionParametro> listaret = new List<SesionParametro>();

            #region Usuario-Empresa-Terminal

            // The most specific set is copied in whole, with no duplicate check, so it always
            // wins. Example: if parameter 7 is "A" here and "B" for user 0 on all terminals,
            // listaret keeps "A".
            foreach (var unParam in queryPEUsrTerminal)
            {
                listaret.Add(new SesionParametro
                {
                    IdParametro = unParam.IdParametroGlobal,
                    NombreParam = mContexto.ParametroGlobal.Where(pg => (pg.IdParametroGlobal == unParam.IdParametroGlobal)).First().Nombre,
                    Valor = unParam.Valor
                });
            }

            // Same user and terminal, but set on the generic company. It is used only when the
            // company itself has no user-level value for the parameter.
            foreach (var unParam in queryPEUsrEmpGenTerminal)
            {
                if (!listaret.Exists(sv => sv.IdParametro == unParam.IdParametroGlobal))
                {
                    listaret.Add(new SesionParametro
                    {
                        IdParametro = unParam.IdParametroGlobal,
                        NombreParam = mContexto.ParametroGlobal.Where(pg => (pg.IdParametroGlobal == unParam.IdParametroGlobal)).First().Nombre,
                        Valor = unParam.Valor
                    });
                }
            }

            // Terminal-wide default in this company (IdUsuario 0). A user-level value from either
            // company outranks it.
            foreach (var unParam in queryPEUsrGenTerminal)
            {
                if (!listaret.Exists(sv => sv.IdParametro == unParam.IdParametroGlobal))
                {
                    listaret.Add(new SesionParametro
                    {
                        IdParametro = unParam.IdParametroGlobal,
                        NombreParam = mContexto.ParametroGlobal.Where(pg => (pg.IdParametroGlobal == unParam.IdParametroGlobal)).First().Nombre,
                        Valor = unParam.Valor
                    });
                }
            }

            // Last fallback for the specific terminal: a terminal-wide default taken from the
            // generic company.
            foreach (var unParam in queryPEUsrEmpGenGenTerminal)
            {
                if (!listaret.Exists(sv => sv.IdParametro == unParam.IdParametroGlobal))
                {
                    listaret.Add(new SesionParametro
                    {
                        IdParametro = unParam.IdParametroGlobal,
                        NombreParam = mContexto.ParametroGlobal.Where(pg => (pg.IdParametroGlobal == unParam.IdParametroGlobal)).First().Nombre,
                        Valor = unParam.Valor
                    });
                }
            }

            #endregion Usuario-Empresa-Terminal

            #region Usuario-Empresa-Todos Terminales

            // From here on, only parameters that are still missing are filled, using values set
            // for all terminals (IdTerminal 0). The user-then-company order matches the terminal
            // block.
            foreach (var unParam in queryPEUsrTodosTerminales)
            {
                if (!listaret.Exists(sv => sv.IdParametro == unParam.IdParametroGlobal))
                {
                    listaret.Add(new SesionParametro
                    {
                        IdParametro = unParam.IdParametroGlobal,
                        NombreParam = mContexto.ParametroGlobal.Where(pg => (pg.IdParametroGlobal == unParam.IdParametroGlobal)).First().Nombre,
                        Valor = unParam.Valor
                    });
                }
            }

            // All terminals, this user, generic company.
            foreach (var unParam in queryPEUsrEmpGenTodosTerminales)
            {
                if (!listaret.Exists(sv => sv.IdParametro == unParam.IdParametroGlobal))
                {
                    listaret.Add(new SesionParametro
                    {
                        IdParametro = unParam.IdParametroGlobal,
                        NombreParam = mContexto.ParametroGlobal.Where(pg => (pg.IdParametroGlobal == unParam.IdParametroGlobal)).First().Nombre,
                        Valor = unParam.Valor
                    });
                }
            }

            // All terminals, default user 0, this company.
            foreach (var unParam in queryPEUsrGenTodosTerminales)
            {
                if (!listaret.Exists(sv => sv.IdParametro == unParam.IdParametroGlobal))
                {
                    listaret.Add(new SesionParametro
                    {
                        IdParametro = unParam.IdParametroGlobal,
                        NombreParam = mContexto.ParametroGlobal.Where(pg => (pg.IdParametroGlobal == unParam.IdParametroGlobal)).First().Nombre,
                        Valor = unParam.Valor
                    });
                }
            }

            // Least specific level: all terminals, default user, generic company. Parameters
            // absent at every level are simply left out of the result.
            foreach (var unParam in queryPEUsrEmpGenGenTodosTerminales)
            {
                if (!listaret.Exists(sv => sv.IdParametro == unParam.IdParametroGlobal))
                {
                    listaret.Add(new SesionParametro
                    {
                        IdParametro = unParam.IdParametroGlobal,
                        NombreParam = mContexto.ParametroGlobal.Where(pg => (pg.IdParametroGlobal == unParam.IdParametroGlobal)).First().Nombre,
                        Valor = unParam.Valor
                    });
                }
            }

            #endregion Usuario-Empresa-Todos Terminales

            // Each parameter id appears at most once, except duplicates that come from the first
            // set. Every NombreParam was read with First, which throws if a parameter row is
            // missing.
            return listaret;
        }

        /// <summary>
        /// Copies the resolved parameters into session rows for pIdSesion and pIdEmpresa inside one
        /// transaction. Either every row is committed or, on the first validation error or
        /// exception, none are.
        /// </summary>
        public void InsertarVariablesAlIniciarSesion(string pPrograma, long pIdSesion, long pIdUsuario, long pIdEmpresa, string pNombreTerminal)
        {
            DbTransaction transaction = null;
            #region Saveear en concatenado

            try
            {
                // The lock helper is loaded and the transaction is attached to the context before
                // any query. This way, both the precedence queries and the inserts run on the same
                // connection and transaction.
                LoadAssemblyLock();
                UtilesConexion.OpenConnection(mContexto);
                UtilesConexion.BeginTransaction(mContexto, ref transaction);
                mContexto.Database.UseTransaction(transaction);

                // Exceptions from the resolution step, such as a missing company or parameter
                // name, land in the generic catch below and are reported with the
                // application-model code.
                var ListaParametrosDelUsuario = GetParametrosSesionDelUsuario(pIdUsuario, pIdEmpresa, pNombreTerminal);
                foreach (var unParametro in ListaParametrosDelUsuario)
                {
                    ParametroGlobalSesionEmpresa pgs = new ParametroGlobalSesionEmpresa();
                    pgs.IdParametroGlobal = unParametro.IdParametro;
                    pgs.IdEmpresa = pIdEmpresa;
                    pgs.IdSesion = pIdSesion;
                    pgs.Valor = unParametro.Valor;
                    // A fresh validation list per row means each check looks only at the errors
                    // from that row's insert.
                    List<Tuple<string, Exception>> listaValidaciones = new List<Tuple<string, Exception>>();
                    Insert(pgs, listaValidaciones, pPrograma);
                    if (UtilesGral.ExistenErroresDeValidacion(listaValidaciones))
                    {
                        // Validation errors roll back any rows already inserted and return
                        // quietly. The caller gets no exception and no indication of the failure
                        // from this method.
                        transaction.Rollback();
                        return;
                    }
                }
                // Commit happens only after every parameter inserted cleanly. If the user has no
                // LogicaPsig parameters, an empty transaction is committed.
                transaction.Commit();
            }
            catch (ArgumentNullException aex)
            {
                // Each catch rolls back first, then rethrows as PsigException with a code matched
                // to the exception type.
                transaction.Rollback();
                throw new PsigException(Constantes.GetDescripcion((int)CodigosErrorSeven.SEVEN_COD_PARAMETRO_INCORRECTO), aex, (int)CodigosErrorSeven.SEVEN_COD_PARAMETRO_INCORRECTO);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException cfex)
            {
                transaction.Rollback();
                int codigo = (int)CodigosErrorSeven.SEVEN_COD_OPTIMISTICCONCURRENCY;
                throw new PsigException(Constantes.GetDescripcion(codigo), cfex, codigo);
            }
            catch (PsigException ex)
            {
                transaction.Rollback();
                // PsigExceptions raised deeper (for example by DoInsert) keep their own code and
                // message.
                throw ex;
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                throw new PsigException(Constantes.GetDescripcion((int)CodigosErrorSeven.SEVEN_COD_APPMODEL), ex, (int)CodigosErrorSeven.SEVEN_COD_APPMODEL);
            }
            finally
            {
                // The connection is closed on every exit path, including the early return after a
                // rollback.
                mContexto.Database.Connection.Close();
            }
            #endregion Saveear en concatenado
        }

        /// <summary>
        /// Private holder for one resolved parameter while precedence is applied. Only IdParametro
        /// and Valor are copied into the stored rows.
        /// </summary>
        private class SesionParametro
        {
            public long IdParametro { get; set; }
            public string NombreParam { get; set; }
            public string Valor { get; set; }
        }

        #endregion Metodos extra a interface

        #region Metodos Base
        /// <summary>
        /// Removes the given rows in its own transaction and saves once for the whole batch. A null
        /// or empty list is returned unchanged, without touching the database.
        /// </summary>
        protected override List<ParametroGlobalSesionEmpresa> DoDeleteList(List<ParametroGlobalSesionEmpresa> pListObjects, List<Tuple<string, Exception>> pValidaciones)
        {
            if (pListObjects != null && pListObjects.Count > 0)
            {
                DbTransaction transaction = null;
                UtilesConexion.OpenConnection(mContexto);
                UtilesConexion.BeginTransaction(mContexto, ref transaction);
                try
                {
                    LoadAssemblyLock();
                    mContexto.Database.UseTransaction(transaction);
                    foreach (ParametroGlobalSesionEmpresa s in pListObjects)
                    {
                        mContexto.ParametroGlobalSesionEmpresa.Remove(s);
                    }
                    // One SaveChanges through the lock helper deletes all rows together. If it
                    // fails, none of the removals persist, because of the rollback below.
                    mAssemblyLock.SaveChanges(mContexto);
                    transaction.Commit();
                    return pListObjects;
                }
                catch (Exception oEx)
                {
                    transaction.Rollback();
                    // The type tests run in order and the last match wins. For example,
                    // ObjectDisposedException derives from InvalidOperationException, so it ends
                    // up with the invalid-operation code.
                    if (oEx is PsigException) throw oEx;
                    int nCodeError = (int)CodigosErrorSeven.SEVEN_COD_APPMODEL;
                    if (oEx is System.Data.Entity.Core.OptimisticConcurrencyException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_OPTIMISTICCONCURRENCY;
                    if (oEx is ArgumentNullException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_PARAMETRO_INCORRECTO;
                    if (oEx is NotSupportedException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_SET_INCORRECTO;
                    if (oEx is ObjectDisposedException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_OBJETO_NULL;
                    if (oEx is InvalidOperationException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_OPERACION_INVALIDA;
                    // The message is the delete-operation template, filled with text entry 400.
                    // The error code is the one chosen above.
                    throw new PsigException(string.Format(Constantes.GetDescripcion((int)CodigosErrorSeven.SEVEN_COD_OP_DELETE), Constantes.GetDescripcion(400)), oEx, nCodeError);
                }
                finally
                {
                    // The connection is closed even after a successful commit, so later calls must
                    // reopen it.
                    mContexto.Database.Connection.Close();
                }
            }
            return pListObjects;
        }

        /// <summary>
        /// Adds and saves a single row. It opens no transaction of its own, so inside
        /// InsertarVariablesAlIniciarSesion the save joins the transaction that method attached to
        /// the context.
        /// </summary>
        protected override ParametroGlobalSesionEmpresa DoInsert(ParametroGlobalSesionEmpresa pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            try
            {
                LoadAssemblyLock();
                mContexto.ParametroGlobalSesionEmpresa.Add(pObjeto);
                mAssemblyLock.SaveChanges(mContexto);
                return pObjeto;
            }
            catch (PsigException patex)
            {
                // PsigExceptions pass through unchanged. Other exceptions are mapped to a Seven
                // code using the same last-match-wins order as DoDeleteList.
                throw patex;
            }
            catch (Exception oEx)
            {
                var nCodeError = (int)CodigosErrorSeven.SEVEN_COD_APPMODEL;
                if (oEx is System.Data.Entity.Core.OptimisticConcurrencyException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_OPTIMISTICCONCURRENCY;
                if (oEx is ArgumentNullException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_PARAMETRO_INCORRECTO;
                if (oEx is NotSupportedException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_SET_INCORRECTO;
                if (oEx is ObjectDisposedException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_OBJETO_NULL;
                if (oEx is InvalidOperationException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_OPERACION_INVALIDA;
                throw new PsigException(string.Format(Constantes.GetDescripcion((int)CodigosErrorSeven.SEVEN_COD_OP_INSERT), Constantes.GetDescripcion(400)), oEx, nCodeError);
            }
        }

        /// <summary>
        /// Only updates addressed with ConstantesComponenteSesionVariableGlobal.Entidad are
        /// handled. Any other constant returns null and nothing changes.
        /// </summary>
        protected override ParametroGlobalSesionEmpresa DoUpdate(ParametroGlobalSesionEmpresa pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            if (pContante == ConstantesComponenteSesionVariableGlobal.Entidad)
                return ParametroGlobalModificar(pObjeto, pValidaciones, pDiccionario, "Modificación Parámetro Global Sesión Empresa");
            return null;
        }

        /// <summary>
        /// Updates one row under a record lock with an optimistic version check. It returns the
        /// incoming object on every non-exception path, so callers must read pValidaciones to tell
        /// whether the change was saved.
        /// </summary>
        private ParametroGlobalSesionEmpresa ParametroGlobalModificar(ParametroGlobalSesionEmpresa pParametroGlobalSesionEmpresa, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, String pPrograma)
        {
            DbTransaction transaction = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaction);
            try
            {
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(transaction);

                #region Saveear en concatenado

                // null here lets EjecutarSentenciaLock apply its own default for lock attempts
                // when no company setting exists.
                int? CantRegistrosBloqueo = null;

                //Obtengo el parametro de IntentosBloqueoRegistro de la Empresa a usar (La genérica de la Empresa)
                ComponenteEmpresa compEmpresa = new ComponenteEmpresa(mConnectionString);
                Empresa empresa = compEmpresa.EmpresaGet(pParametroGlobalSesionEmpresa.IdEmpresa);

                ComponenteParametroGlobalEmpresaUsuario compentePEU = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                // The attempt count comes from IntentosBloqueoRegistro on the installation's
                // generic company, not on the row's own company. A non-numeric value makes
                // Convert.ToInt32 throw, which ends in the generic catch.
                ParametroGlobalEmpresaUsuario parametroEmpresa = compentePEU.ParametroGetPorNombre(empresa.Instalacion.IdEmpresaGenerica, SevenUtilidades.Constantes.ParametroGlobalEmpresaUsuario.ParametroGlobalEmpresa.IntentosBloqueoRegistro);
                if (parametroEmpresa != null)
                    CantRegistrosBloqueo = Convert.ToInt32(parametroEmpresa.Valor);

                // The key names and values must stay in the same order, because they are paired by
                // position to locate and lock the row.
                string[] nombrePk = { "IdSesion", "IdEmpresa", "IdParametroGlobal" };
                object[] valorPk = { pParametroGlobalSesionEmpresa.IdSesion, pParametroGlobalSesionEmpresa.IdEmpresa, pParametroGlobalSesionEmpresa.IdParametroGlobal };
                ParametroGlobalSesionEmpresa entidad;
                RetornoNegocio ret = mAssemblyLock.EjecutarSentenciaLock<ParametroGlobalSesionEmpresa>(mContexto, nombrePk, valorPk, out entidad, CantRegistrosBloqueo);

                // Code 0 means the lock was obtained and entidad holds the current database row.
                // Any other code is recorded as a validation error, with no exception and no
                // commit.
                if (ret.Codigo == 0)
                {
                    // The locked row is attached so that the SetValues below is tracked as a
                    // modification of an existing entity.
                    mContexto.ParametroGlobalSesionEmpresa.Attach(entidad);
                    
                    if (entidad.EqualsVersionFila(pParametroGlobalSesionEmpresa))
                    {
                        // The incoming version is bumped before it is copied over. Example: if
                        // both carry version 3, the incoming object becomes 4, and 4 is what gets
                        // saved and what the caller sees.
                        pParametroGlobalSesionEmpresa.VersionFila++;
                        mContexto.Entry(entidad).CurrentValues.SetValues(pParametroGlobalSesionEmpresa);
                        // Records the change in pDiccionario under pPrograma for the caller's
                        // change log.
                        CargarDatosEntidadADiccionario(entidad, EntidadesBase<ParametroGlobalSesionEmpresa>.Metodos.Update, pDiccionario, pPrograma);
                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException pEx)
                        {
                            // Save failures are rethrown with this entity's own message for the
                            // same code. The outer PsigException catch then rolls back.
                            throw new PsigException(ConstantesParametroGlobalSesionEmpresa.GetDescripcion(pEx.Codigo), pEx, pEx.Codigo);
                        }
                        transaction.Commit();
                    }
                    else
                    {//Versionfila desactualizada.
                        // A version mismatch means the row changed since the caller read it. A
                        // validation message is added, and the transaction is left uncommitted and
                        // ends when the connection closes.
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesParametroGlobalSesionEmpresa.GetDescripcion(9), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(ret.Codigo), ret.ExcepcionPsig));
                }


                return pParametroGlobalSesionEmpresa;
                #endregion Saveear en concatenado
            }
            catch (PsigException pex)
            {
                transaction.Rollback();
                throw pex;
            }
            catch (Exception oEx)
            {
                // Unexpected exceptions roll back and get a Seven code through the same ordered
                // type tests used in the other overrides.
                transaction.Rollback();
                int nCodeError = (int)CodigosErrorSeven.SEVEN_COD_APPMODEL;
                if (oEx is System.Data.Entity.Core.OptimisticConcurrencyException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_OPTIMISTICCONCURRENCY;
                if (oEx is ArgumentNullException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_PARAMETRO_INCORRECTO;
                if (oEx is NotSupportedException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_SET_INCORRECTO;
                if (oEx is ObjectDisposedException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_OBJETO_NULL;
                if (oEx is InvalidOperationException) nCodeError = (int)CodigosErrorSeven.SEVEN_COD_OPERACION_INVALIDA;
                throw new PsigException(Constantes.GetDescripcion(nCodeError), oEx, nCodeError);
            }
            finally
            {
                // Closing here ends the connection opened at the top of the method, whatever the
                // outcome.
                mContexto.Database.Connection.Close();
            }
        }

        #endregion Metodos Base

        /// <summary>
        /// Holds the constant that DoUpdate compares against to route an update to
        /// ParametroGlobalModificar.
        /// </summary>
        public class ConstantesComponenteSesionVariableGlobal : ConstantesComponente
        {
            public const string Entidad = "Entidad";
        }
    }
}
