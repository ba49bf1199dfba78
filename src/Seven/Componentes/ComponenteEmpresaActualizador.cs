/*
 * Reads, inserts, updates and deletes EmpresaActualizador rows through an Entity Framework context
 * inherited from EntidadesBase, and reaches asynchronous process queues through handlers built by
 * FactoryManejadores. The base class drives the protected DoInsert, DoUpdate and DoDelete hooks.
 * DoUpdate always begins its own transaction, while DoDelete joins one already open on the
 * context. Both read the installation's IntentosBloqueoRegistro parameter and lock the target row
 * through mAssemblyLock before changing it. LoadAssemblyLock runs before mAssemblyLock is used on
 * each write path. Unexpected failures become PsigException with a CodigosError code, while a
 * failed lock or a version mismatch is appended to the caller's validation list instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UtilesEF;
using System.Data.Common;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using System.Data.Entity;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;
using UtilesLogEntidad;
using SevenDatos;
using SevenUtilidades;
using GenericClases;
using PsigInterfaces;
using EntidadesBases;
using System.Data.Entity.Infrastructure;

namespace SevenAuthComponente
{
    /// <summary>
    /// Clase ComponenteEmpresaActualizador. Es el Componente donde estan todas las funciones de EmpresaActualizador
    /// </summary>
    public class ComponenteEmpresaActualizador : EntidadesBase<EmpresaActualizador>,IDisposable
    {
        /// <summary>
        /// Set only by the two constructors that take pEsPsig6; the other constructors leave it at
        /// false.
        /// </summary>
        readonly bool mEsPsig6;

        /// <summary>
        /// Constructor de la clase donde pasan como parametro el connectionstring y si se esta llamando de Psig6
        /// </summary>
        /// <param name="pConnectionString">El setting de la cadena de conexion</param>
        /// <param name="pEsPsig6">Parametro que indica si se llamo desde psig6</param>
        public ComponenteEmpresaActualizador(string pConnectionString, bool pEsPsig6) : 
            base(pConnectionString)
        {
            this.mEsPsig6 = pEsPsig6;
        }

        /// <summary>
        /// Leaves mEsPsig6 at its default of false.
        /// </summary>
        public ComponenteEmpresaActualizador(string pConnectionString)
            : base(pConnectionString)
        {}

        /// <summary>
        /// Constructor de la clase donde mLogPath en ese caso tiene que tener la ruta debido a su context.
        /// </summary>
        /// <param name="pContext"> El contexto viene de afuera (diseño singleton) </param>
        public ComponenteEmpresaActualizador(SevenAuthEntities pContext, string pConnectionStringSistema, string pFullClassNameLockMotor)
            : base(pContext, pConnectionStringSistema, pFullClassNameLockMotor)
        {}


        /// <summary>
        /// Constructor de la clase donde pasan como parametro el connectionstring y si se esta llamando de Psig6
        /// </summary>
        /// <param name="pConnectionString">El setting de la cadena de conexion</param>
        /// <param name="pEsPsig6">Parametro que indica si se llamo desde psig6</param>
        public ComponenteEmpresaActualizador(string pConnectionString, string pTracerFullClassName, string pFullClassNameLockMotor, bool pEsPsig6) :
            base(pConnectionString, pFullClassNameLockMotor)
        {
            this.mEsPsig6 = pEsPsig6;
        }

        #region Metodos Genericos
        /// <summary>
        /// Delegates to EmpresaActualizadorAgregar. A PsigException passes through, and any other
        /// exception is wrapped with the save-error description and SQL_ERROR.
        /// </summary>
        protected override EmpresaActualizador DoInsert(EmpresaActualizador pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            try
            {
                return EmpresaActualizadorAgregar(pObjeto, pValidaciones);
            }
            catch (PsigException e)
            {
                throw e;
            }
            catch (Exception e1)
            {
                throw new PsigException(Constantes.GetDescripcion(ConstantesComponentes.ErrorAlGuardarDatos), e1,
                   (int)CodigosError.SQL_ERROR);
            }
        }

        /// <summary>
        /// Only ConstantesComponenteEmpresaActualizador.Entidad performs an update, and it records
        /// a fixed program text with the change. Any other pContante returns null without touching
        /// the database, so a null result means nothing was done.
        /// </summary>
        protected override EmpresaActualizador DoUpdate(EmpresaActualizador pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            switch (pContante)
            {
                case ConstantesComponenteEmpresaActualizador.Entidad:
                    return this.EmpresaActualizadorModificar(pObjeto, pValidaciones, pDiccionario, "Modificación de Proceso Asincrónico de la Empresa");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Deletes the row with pObjeto.IdEmpresaActualizador after locking it, but only when
        /// pObjeto.EstadoLogico is false. When the lock fails it returns null and adds a
        /// validation. When EstadoLogico is true it returns pObjeto unchanged and adds a
        /// validation. On a successful delete it returns pObjeto.
        /// </summary>
        protected override EmpresaActualizador DoDelete(EmpresaActualizador pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            DbTransaction mTransaccion = null;
            EmpresaActualizador lObjetoEliminar = null;
            // The connection is opened before checking for a transaction, because both the check
            // and BeginTransaction work on this connection.
            UtilesConexion.OpenConnection(mContexto);
            Boolean lCommitTransaccion = false;
            // If the context already has a transaction, this method joins it, neither committing
            // it nor closing the connection. lCommitTransaccion records which case applies and
            // governs the commit, rollback and finally steps below.
            if (!UtilesConexion.InTransaction(mContexto))
            {
                UtilesConexion.BeginTransaction(mContexto, ref mTransaccion);
                lCommitTransaccion = true;
            }
            else
            {
                lCommitTransaccion = false;
            }
            try
            {
                LoadAssemblyLock(); 
                if (lCommitTransaccion)
                {
                    // Only a transaction begun here has to be handed to the context. A joined one
                    // is the context's current transaction, as the rollback in the catch block
                    // shows.
                    mContexto.Database.UseTransaction(mTransaccion);
                }
                // The lock retry count comes from the IntentosBloqueoRegistro parameter of the
                // installation's generic company. When that parameter does not exist, null is
                // passed on to EjecutarSentenciaLock.
                int? lIntentosBloqueoRegistro;
                lIntentosBloqueoRegistro = null;
                // The parameter lookup uses a separate component built from the connection string,
                // not from mContexto.
                ComponenteParametroGlobalEmpresaUsuario lComponente = new ComponenteParametroGlobalEmpresaUsuario(this.mConnectionString);
                ParametroGlobalEmpresaUsuario lParametro =
                    lComponente.ParametroGetPorNombre(pObjeto.ActualizadorXEmpresa.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (lParametro != null)
                {
                    lIntentosBloqueoRegistro = Convert.ToInt32(lParametro.Valor);
                }

                // The key column names and key values are parallel arrays; element 0 of each
                // describes the single key column.
                string[] pCamposClave = { "IdEmpresaActualizador" };
                object[] pValoresCampos = { pObjeto.IdEmpresaActualizador };
                EmpresaActualizador lExperienciaAModificar;
                // EjecutarSentenciaLock locks the row matched by those keys and returns the stored
                // record through lExperienciaAModificar. A Codigo of 0 is the only result treated
                // as success.
                var lRetorno =
                   this.mAssemblyLock.EjecutarSentenciaLock<EmpresaActualizador>(mContexto, pCamposClave,
                   pValoresCampos, out lExperienciaAModificar, lIntentosBloqueoRegistro);

                if (lRetorno.Codigo == 0)
                {
                    lObjetoEliminar = pObjeto;
                        
                    // Only a logically inactive record can be deleted. An active one is reported
                    // through ErrorPKActualizadorBorrar and left in place.
                    if (!lObjetoEliminar.EstadoLogico)
                    {
                        // The incoming object and the locked copy have the same key, and the
                        // context cannot track two instances with one key. So the incoming object
                        // is detached before the locked copy is attached and handed over for
                        // removal.
                        mContexto.Entry(lObjetoEliminar).State = EntityState.Detached;
                        mContexto.EmpresaActualizador.Attach(lExperienciaAModificar);


                        EliminarActualizador(this.mContexto, lExperienciaAModificar);
                        try
                        {
                            // A save failure is rethrown with the delete-error text but keeps its
                            // original code. The outer PsigException handler then rolls the
                            // transaction back.
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException e)
                        {
                            throw new PsigException(string.Format(Constantes.GetDescripcion(ConstantesComponentes.ErrorAlBorrarElItem), ConstantesActualizador.GetDescripcion(ConstantesActualizador.Actualizador)),
                                e, e.Codigo);
                        }

                        // Commits only when this method began the transaction; a joined
                        // transaction is left for its owner to commit.
                        if (lCommitTransaccion)
                        {
                            mTransaccion.Commit();
                        }
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesActualizador.GetDescripcion(ConstantesActualizador.ErrorPKActualizadorBorrar), null));
                    }
                }
                else
                {
                    // A lock failure is described by its own result code and keeps the exception
                    // reported by the lock call.
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(lRetorno.Codigo), lRetorno.ExcepcionPsig)); 
                }
                return lObjetoEliminar;
            }
            catch (PsigException e1)
            {
                // The active transaction, whether owned or joined, is rolled back before
                // rethrowing. So a failure here also undoes the caller's earlier work in a shared
                // transaction.
                if (lCommitTransaccion)
                {
                    mTransaccion.Rollback();
                }
                else
                {
                    mContexto.Database.CurrentTransaction.Rollback();
                }
                throw e1;
            }
            catch (Exception e1)
            {
                if (lCommitTransaccion)
                    mTransaccion.Rollback();
                else
                    mContexto.Database.CurrentTransaction.Rollback();

                // The type checks are separate ifs, so a later match overwrites an earlier one and
                // the last matching type decides the code. An exception of none of these types
                // keeps SQL_ERROR, and the message comes from the chosen code.
                int lCodigoError = (int)CodigosError.SQL_ERROR;

                if (e1 is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    lCodigoError = (int)PsigInterfaces.CodigosError.VERSION_FILA;
                }
                if (e1 is System.ArgumentNullException)
                {
                    lCodigoError = (int)PsigInterfaces.CodigosError.ERROR_PARAMETRO_NULO;
                }
                if (e1 is System.NotSupportedException)
                {
                    lCodigoError = (int)PsigInterfaces.CodigosError.OPERACION_NO_SOPORTADA;
                }
                if (e1 is System.ObjectDisposedException)
                {
                    lCodigoError = (int)PsigInterfaces.CodigosError.CONTEXTO_DESECHADO;
                }
                if (e1 is System.InvalidOperationException)
                {
                    lCodigoError = (int)PsigInterfaces.CodigosError.OPERACION_INVALIDA;
                }
                throw new PsigException(Constantes.GetDescripcion(lCodigoError), e1, lCodigoError);
            }
            finally
            {
                // The connection is closed only by the method that began the transaction, because
                // a caller that owns a joined transaction still needs it open.
                if (lCommitTransaccion)
                {
                    UtilesConexion.CloseConnection(mContexto);
                }
            }
        }

        #endregion

        #region Metodos EmpresaActualizador

        /// <summary>
        /// Metodo que actualiza segun lo recibido por parametro en el sistema
        /// </summary>
        /// <param name="pEmpresaActualizador">EmpresaActualizador con los datos</param>
        /// <param name="pPrograma">Programa de donde se llamo a esta función.</param>
        /// <returns>EmpresaActualizador guardado y actualizado en el sistema</returns>
        private EmpresaActualizador EmpresaActualizadorModificar(EmpresaActualizador pEmpresaActualizador, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario,
            string pPrograma)
        {
            // Unlike DoDelete, this method does not check for an existing transaction. It always
            // begins its own transaction and always closes the connection in finally.
            DbTransaction pTransaccion = null;

            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref pTransaccion);
            try
            {
                LoadAssemblyLock();

                mContexto.Database.UseTransaction(pTransaccion);

                // The lock retry count is looked up as in DoDelete; a missing parameter leaves it
                // null.
                int? lIntentosBloqueoRegistro;
                lIntentosBloqueoRegistro = null;
                var lComponente = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                var lParametro = lComponente.ParametroGetPorNombre(pEmpresaActualizador.ActualizadorXEmpresa.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (lParametro != null)
                {
                    lIntentosBloqueoRegistro = Convert.ToInt32(lParametro.Valor);
                }

                string[] pCamposClave = { "IdEmpresaActualizador" };
                object[] pValoresCampos = { pEmpresaActualizador.IdEmpresaActualizador };
                EmpresaActualizador lExperienciaAModificar;
                var lRetorno =
                   this.mAssemblyLock.EjecutarSentenciaLock<EmpresaActualizador>(mContexto, pCamposClave,
                   pValoresCampos, out lExperienciaAModificar, lIntentosBloqueoRegistro);


                // Any nonzero lock result skips the update entirely and is reported through
                // pValidaciones below.
                if (lRetorno.Codigo == 0)
                {
                    // Para que el context sepa de antemano que el ActuExp fue modificado...
                    mContexto.EmpresaActualizador.Attach(lExperienciaAModificar);

                    // The update goes ahead only when EqualsVersionFila holds between the locked
                    // record and the incoming object. Otherwise ErrorPKActualizadorModificar is
                    // added, nothing is saved, and the incoming object is returned as it came.
                    if (lExperienciaAModificar.EqualsVersionFila(pEmpresaActualizador))
                    {
                        // The incoming version is raised before SetValues copies it onto the
                        // tracked record, so the saved row carries the next version. For example,
                        // an incoming VersionFila of 4 is stored as 5.
                        pEmpresaActualizador.VersionFila++;

                        // EstadoLogico and Mensaje cannot be changed here, because both are
                        // overwritten from the stored record just below. An attempted state change
                        // only sets NotificacionCambioEstado, and only if the stored record is not
                        // already flagged. For example, a stored state false with flag false, plus
                        // an incoming state true, gives flag true and state back to false.
                        if (pEmpresaActualizador.EstadoLogico != lExperienciaAModificar.EstadoLogico &&
                            !lExperienciaAModificar.NotificacionCambioEstado)
                        {
                            pEmpresaActualizador.NotificacionCambioEstado = true;
                        }

                        pEmpresaActualizador.EstadoLogico = lExperienciaAModificar.EstadoLogico;
                        pEmpresaActualizador.Mensaje = lExperienciaAModificar.Mensaje;

                        // Actualizar propiedades del objeto que esta persistido en memoria
                        this.mContexto.Entry(lExperienciaAModificar).CurrentValues.SetValues(pEmpresaActualizador);

                        // Runs before SaveChanges, so it runs even when the save then fails and
                        // the transaction is rolled back.
                        CargarDatosEntidadADiccionario(lExperienciaAModificar, EntidadesBase<EmpresaActualizador>
                            .Metodos.Update, pDiccionario, pPrograma, null);
                        // Guardar cambios
                        try
                        {
                            this.mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException e)
                        {
                            // Save errors keep their code but take their text from
                            // ConstantesEmpresaActualizador; the handler below rolls back.
                            throw new PsigException(ConstantesEmpresaActualizador.GetDescripcion(e.Codigo), e, e.Codigo);
                        }

                        // Confirmar transacción
                        pTransaccion.Commit();
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesEmpresaActualizador.GetDescripcion(ConstantesEmpresaActualizador.ErrorPKActualizadorModificar), null));
                    }
                }
                else
                {
                    // A lock failure is described by its result code and keeps the exception
                    // reported by the lock call.
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(lRetorno.Codigo), lRetorno.ExcepcionPsig));
                }
                // Returned whenever nothing is thrown, whether or not a save happened, so callers
                // must check pValidaciones to learn the outcome.
                return pEmpresaActualizador;
            }
            catch (PsigException e1)
            {
                pTransaccion.Rollback();
                throw e1;
            }
            catch (Exception e1)
            {
                pTransaccion.Rollback();
                // Uses the same code mapping as DoDelete: the last matching exception type wins,
                // and SQL_ERROR is the default.
                int lCodigoError = (int)CodigosError.SQL_ERROR;

                if (e1 is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    lCodigoError = (int)CodigosError.VERSION_FILA;
                }
                if (e1 is System.ArgumentNullException)
                {
                    lCodigoError = (int)CodigosError.ERROR_PARAMETRO_NULO;
                }
                if (e1 is System.NotSupportedException)
                {
                    lCodigoError = (int)CodigosError.OPERACION_NO_SOPORTADA;
                }
                if (e1 is System.ObjectDisposedException)
                {
                    lCodigoError = (int)CodigosError.CONTEXTO_DESECHADO;
                }
                if (e1 is System.InvalidOperationException)
                {
                    lCodigoError = (int)CodigosError.OPERACION_INVALIDA;
                }
                throw new PsigException(Constantes.GetDescripcion(lCodigoError), e1, lCodigoError);
            }
            finally
            {
                // Closes the connection on every path, after a commit, after a rollback or after a
                // validation-only return.
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Recupera todos los EmpresaActualizador del sistema.
        /// </summary>
        /// <returns>Lista con los objetos EmpresaActualizador</returns>
        public IQueryable<EmpresaActualizador> EmpresaActualizadorGetAll()
        {
            try
            {
                // Returns the entity set itself without running a query. Filtering and execution
                // happen wherever the caller enumerates the result.
                return mContexto.EmpresaActualizador;
            }
            catch (ArgumentNullException e)
            {
                // Both catch blocks use the same description code; only the error code attached to
                // the PsigException differs.
                throw new PsigException(Constantes.GetDescripcion(351), 
                    e, (int)CodigosError.ERROR_PARAMETRO_NULO);
            }
            catch (Exception e1)
            {
                throw new PsigException(Constantes.GetDescripcion(351),
                   e1, (int)CodigosError.SQL_ERROR);
            }
        }

        /// <summary>
        /// Recupera el EmpresaActualizador del sistema.
        /// </summary>
        /// <returns>Objeto EmpresaActualizador</returns>
        public EmpresaActualizador EmpresaActualizadorGet(long pIdEmpresaActualizador)
        {
            try
            {
                // FirstOrDefault returns null when no row has this id.
                return mContexto.EmpresaActualizador.Where(empActu => empActu.IdEmpresaActualizador == pIdEmpresaActualizador).FirstOrDefault();
            }
            catch (ArgumentNullException e)
            {
                throw new PsigException(Constantes.GetDescripcion(350),
                    e, (int)CodigosError.ERROR_PARAMETRO_NULO);
            }
            catch (Exception e1)
            {
                throw new PsigException(Constantes.GetDescripcion(350),
                   e1, (int)CodigosError.SQL_ERROR);
            }
        }

        /// <summary>
        /// Recupera el EmpresaActualizador del sistema.
        /// </summary>
        /// <returns>Objeto EmpresaActualizador</returns>
        public EmpresaActualizador EmpresaActualizadorGet(long pIdEmpresa, long pIdActualizador, string pIP)
        {
            try
            {
                // Matches the company and updater through ActualizadorXEmpresa and the server by
                // exact IP text. With no match the result is null, and with several the first row
                // the database yields is returned, since no order is given.
                return mContexto.EmpresaActualizador.Where(empActu => empActu.ActualizadorXEmpresa.IdEmpresa == pIdEmpresa && 
                    empActu.ActualizadorXEmpresa.IdActualizador == pIdActualizador && empActu.ServidoresActualizadores.IP == pIP).FirstOrDefault();
            }
            catch (ArgumentNullException e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)CodigosError.ERROR_PARAMETRO_NULO),
                    e, (int)CodigosError.ERROR_PARAMETRO_NULO);
            }
            catch (Exception e1)
            {
                throw new PsigException(Constantes.GetDescripcion((int)CodigosError.SQL_ERROR), e1, (int)CodigosError.SQL_ERROR);
            }
        }

        /// <summary>
        /// Recupera el EmpresaActualizador del sistema.
        /// </summary>
        /// <returns>Objeto EmpresaActualizador</returns>
        public EmpresaActualizador EmpresaActualizadorGet(long pIdEmpresa, long pIdActualizador, long pIdServidorActualizador)
        {
            try
            {
                // Same lookup as the IP overload, but the server is matched by its id column; null
                // when nothing matches.
                return mContexto.EmpresaActualizador.Where(empActu => empActu.ActualizadorXEmpresa.IdEmpresa == pIdEmpresa && 
                    empActu.ActualizadorXEmpresa.IdActualizador == pIdActualizador && empActu.IdServidoresActualizadores == pIdServidorActualizador).FirstOrDefault();
            }
            catch (ArgumentNullException e)
            {
                throw new PsigException(Constantes.GetDescripcion((int)CodigosError.ERROR_PARAMETRO_NULO),
                    e, (int)CodigosError.ERROR_PARAMETRO_NULO);
            }
            catch (Exception e1)
            {
                throw new PsigException(Constantes.GetDescripcion((int)CodigosError.SQL_ERROR), e1, (int)CodigosError.SQL_ERROR);
            }
        }

        /// <summary>
        /// Adds and saves the new row without a transaction or a row lock of its own, and returns
        /// the same instance that was passed in.
        /// </summary>
        EmpresaActualizador EmpresaActualizadorAgregar(EmpresaActualizador pEmpresaActualizador, List<Tuple<string, Exception>> pValidaciones)
        {
            try
            {
                LoadAssemblyLock();
                
                // Add only marks the entity as Added; nothing reaches the database until
                // SaveChanges below.
                mContexto.EmpresaActualizador.Add(pEmpresaActualizador);

                try
                {
                    this.mAssemblyLock.SaveChanges(mContexto);
                }
                catch (PsigException e)
                {
                    // Save errors keep their code but take their text from ConstantesUsuario.
                    throw new PsigException(ConstantesUsuario.GetDescripcion(e.Codigo), e, e.Codigo);
                }

                return pEmpresaActualizador;
            }
            catch (PsigException e)
            {
                throw e;
            }
            catch (Exception e1)
            {
                // Uses the same last-match-wins code mapping as DoDelete, but the message is the
                // insert-error text for ActualizadorExperiencia.
                int lCodigoError = (int)CodigosError.SQL_ERROR;

                if (e1 is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    lCodigoError = (int)CodigosError.VERSION_FILA;
                }
                if (e1 is System.ArgumentNullException)
                {
                    lCodigoError = (int)CodigosError.ERROR_PARAMETRO_NULO;
                }
                if (e1 is System.NotSupportedException)
                {
                    lCodigoError = (int)CodigosError.OPERACION_NO_SOPORTADA;
                }
                if (e1 is System.ObjectDisposedException)
                {
                    lCodigoError = (int)CodigosError.CONTEXTO_DESECHADO;
                }
                if (e1 is System.InvalidOperationException)
                {
                    lCodigoError = (int)CodigosError.OPERACION_INVALIDA;
                }

                throw new PsigException(string.Format(Constantes.GetDescripcion(ConstantesComponentes.ErrorAlInsertarElItem),
                    Constantes.GetDescripcion(Constantes.ActualizadorExperiencia)), e1, lCodigoError);
            }
        }

        void EliminarActualizador(SevenAuthEntities pContext, EmpresaActualizador pEmpresaActualizador)
        {
            try
            {
                mAssemblyLock.SaveChanges(mContexto);
            }
            catch (PsigException e)
            {
                throw new PsigException(string.Format(Constantes.GetDescripcion(ConstantesComponentes.ErrorAlBorrarElItem),
                 Constantes.GetDescripcion(Constantes.Actualizador)), e, e.Codigo);
            }

            mContexto.EmpresaActualizador.Remove(pEmpresaActualizador);
        }

        #endregion

        #region Metodos de Proceso asincronico

        public ListaColaProcesoAsincronico GetProcesoAsincronicoGetCola(AmbienteDeEjecucion pAmbienteDeEjecucion,
            bool pActualizadorEstandar, string pNombreTabla)
        {
            try
            {
                // A single flag picks both the handler class and the label stored on the queue.
                // true gives ManejadorEstandar with label Estandar, and false gives
                // ManejadorNoEstandar with label ContAuto.
                var lManejador = pActualizadorEstandar ? "ManejadorEstandar" : "ManejadorNoEstandar";
                var lActualizador = pActualizadorEstandar ? "Estandar" : "ContAuto";
                // The handler class is resolved from its short name by
                // UtilesGral.GetManejadorClass and created by FactoryManejadores for the given
                // execution environment.
                IManejadorProcesoAsincronico manejador =
                    (IManejadorProcesoAsincronico)
                        FactoryManejadores.GetManejador(pAmbienteDeEjecucion,
                            UtilesGral.GetManejadorClass(lManejador), true);

                // The queue returned for pNombreTabla is labelled with the updater kind before
                // being handed back.
                var lCola = manejador.GetCola(pNombreTabla);
                lCola.Actualizador = lActualizador;

                return lCola;
            }
            catch (ArgumentNullException e)
            {
                // Unlike CancelarProcesoAsincronico, this method reports failures by throwing, not
                // through a validation list.
                throw new PsigException(Constantes.GetDescripcion((int)CodigosError.ERROR_PARAMETRO_NULO), e, (int)CodigosError.ERROR_PARAMETRO_NULO);
            }
            catch (Exception e1)
            {
                throw new PsigException(Constantes.GetDescripcion((int)CodigosError.SQL_ERROR), e1, (int)CodigosError.SQL_ERROR);
            }
        }

        /// <summary>
        /// Deletes row pDbl_fila from the named queue table through the matching handler, passing
        /// along the lock retry count. Errors caught here are added to validaciones as one entry
        /// instead of being thrown, so callers must inspect that list.
        /// </summary>
        public void CancelarProcesoAsincronico(AmbienteDeEjecucion pAmbienteDeEjecucion, string pTipoProcesoAsincronico, string pNombreTabla,
            int pDbl_fila, List<Tuple<string, Exception>> validaciones)
        {
            try
            {
                string lManejadorTipo;
                // Only this exact type name, compared case-sensitively, selects the non-standard
                // handler. Any other value, including null, uses the standard handler.
                if (pTipoProcesoAsincronico == "ActuGeneral.ContAuto, ActuGeneral")
                {
                    lManejadorTipo = "ManejadorNoEstandar";
                }
                else
                {
                    lManejadorTipo = "ManejadorEstandar";
                }
                int? lIntentosBloqueoRegistro;
                lIntentosBloqueoRegistro = null;
                ComponenteParametroGlobalEmpresaUsuario lComponente = new ComponenteParametroGlobalEmpresaUsuario(this.mConnectionString);
                // The retry count comes from the execution environment's company rather than from
                // an entity, and stays null when the parameter is missing.
                ParametroGlobalEmpresaUsuario lParametro =
                    lComponente.ParametroGetPorNombre(pAmbienteDeEjecucion.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (lParametro != null)
                {
                    lIntentosBloqueoRegistro = Convert.ToInt32(lParametro.Valor);
                }

                IManejadorProcesoAsincronico manejador = (IManejadorProcesoAsincronico)
                    FactoryManejadores.GetManejador(pAmbienteDeEjecucion, 
                    UtilesGral.GetManejadorClass(lManejadorTipo), true);
                manejador.Delete(pNombreTabla, pDbl_fila,lIntentosBloqueoRegistro);
            }
            catch (ArgumentNullException err)
            {
                // A null-argument error and any other non-Psig error are wrapped in a new
                // PsigException with the matching code. A PsigException is stored as it is,
                // described by its own code.
                validaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion((int)CodigosError.ERROR_PARAMETRO_NULO), new PsigException(Constantes.GetDescripcion((int)CodigosError.ERROR_PARAMETRO_NULO), err, (int)CodigosError.ERROR_PARAMETRO_NULO)));
            }
            catch (PsigException err)
            {
                validaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(err.Codigo), err));
            }
            catch (Exception err)
            {
                validaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion((int)CodigosError.SQL_ERROR), new PsigException(Constantes.GetDescripcion((int)CodigosError.SQL_ERROR), err, (int)CodigosError.SQL_ERROR)));
            }
        }

        /// <summary>
        /// Metodo GetPk
        /// </summary>
        /// <param name="pEmpresaActualizador">Objeto del que se obtendran sus pks</param>
        /// <returns> Retorna sus primary keys separados por comas en forma de string </returns>
        public string GetPkEmpresaActualizador(EmpresaActualizador pEmpresaActualizador)
        {
            // GetObjectStateEntry needs the entity to be tracked by this context; for an object it
            // does not track, Entity Framework throws InvalidOperationException.
            return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)this.mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pEmpresaActualizador));
        }

        #endregion
    }
}
