/*
 * Reads, inserts, updates and deletes Entidad rows through the context mContexto inherited from
 * EntidadesBase, and can add AccionEntidad records to an existing Entidad. The read methods return
 * tracked rows or deferred queries. Writes go through the protected Do* overrides, and DoUpdate
 * picks between a plain modification and adding actions from a ConstantesComponenteEntidad value.
 * Modification and deletion open the connection, start a DbTransaction, lock the row through
 * mAssemblyLock and work on the server copy, committing only after SaveChanges succeeds. Business
 * rule failures go into the caller's pValidaciones list, while unexpected errors are rolled back
 * and rethrown as PsigException with a numeric code.
 */
using System;
using System.Linq;
using SevenDatos;
using UtilesGenerales;
using UtilesLogEntidad;
using UtilesGenerales.Excepciones;
using GenericClases;
using UtilesEF;
using System.Data.Entity;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Data;
using System.Linq.Expressions;
using PsigInterfaces;
using SevenUtilidades;


namespace SevenAuthComponente
{
    /// <summary>
    /// Componente para Entidad.
    /// </summary>
    public class ComponenteEntidad : EntidadesBase<Entidad>, IDisposable
    {        
        #region Constructores
        /// <summary>
        /// Inicializa el Contexto que contienen las tablas de PSIG, utilizando un string de conexion
        /// </summary>
        /// <param name="pConnectionString">String de conexion.</param>
        public ComponenteEntidad(string pConnectionString)
            : base(pConnectionString)
        { }


        /// <summary>
        /// Inicializa el Contexto que contienen las tablas de PSIG, utilizando un contexto existente y 
        /// utilizando una conexión de la base de Medios para buscar sin traer los datos de Medios
        /// </summary>
        /// <param name="pContext">Contexto de PSIGDatos.</param>
        /// <param name="pConnectionStringSistema">String de conexion de Sistema.</param>
        public ComponenteEntidad(SevenAuthEntities pContext, string pConnectionStringSistema)
            : base(pContext)
        {
            // The base constructor receives only the context, so the system connection string is
            // kept in the inherited mConnectionString field.
            mConnectionString = pConnectionStringSistema;
        }

        #endregion

        #region Métodos Públicos

        public Entidad EntidadGet(long pIdEntidad)
        {
            try
            {
                // FirstOrDefault returns null when no row has this id, so callers must check for
                // null. Failures while querying are wrapped in a PsigException whose code depends
                // on the exception type.
                return mContexto.Entidad.Where(e => e.IdEntidad == pIdEntidad).FirstOrDefault();
            }
            catch (InvalidOperationException excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.MasDeUnEntidadEncontrada), excepcion, (int)Constantes.MasDeUnEntidadEncontrada);
            }
            catch (Exception excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Error0), excepcion, (int)Constantes.Error0);
            }
        }

        public Entidad EntidadGet(string pCodigo)
        {
            try
            {
                // Both sides are lower-cased, so the match ignores case: a stored code "Ventas" is
                // found with "VENTAS" or "ventas".
                return mContexto.Entidad.Where(e => e.Codigo.ToLower() == pCodigo.ToLower()).FirstOrDefault();
            }
            catch (ArgumentNullException excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.ErrorAlObtenerDatos), excepcion, (int)Constantes.ErrorAlObtenerDatos);
            }
            catch (Exception excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Error0), excepcion, (int)Constantes.Error0);
            }
        }

        /// <summary>
        /// Metodo que retorna un iqueryable con todas las Entidades ordenadas por codigo.
        /// </summary>
        public System.Linq.IQueryable<Entidad> EntidadGetAll()
        {
            try
            {
                // The query is deferred, so this try only covers building it. Errors raised later,
                // when the caller enumerates the result, are not wrapped here.
                return mContexto.Entidad.OrderBy(e => e.Codigo);
            }
            catch (ArgumentNullException excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.ErrorAlObtenerDatos), excepcion, (int)Constantes.ErrorAlObtenerDatos);
            }
            catch (Exception excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Error0), excepcion, (int)Constantes.Error0);
            }
        }

        public bool EntidadExiste(long pIdEntidad)
        {
            try
            {
                // Uses the same lookup as EntidadGet(long) and only reports whether a row came
                // back, without returning it.
                return mContexto.Entidad.Where(e => e.IdEntidad == pIdEntidad).FirstOrDefault() != null;
            }
            catch (InvalidOperationException excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.MasDeUnEntidadEncontrada), excepcion, (int)Constantes.MasDeUnEntidadEncontrada);
            }
            catch (Exception excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Error0), excepcion, (int)Constantes.Error0);
            }
        }

        public bool EntidadExiste(string pCodigo)
        {
            try
            {
                // Uses the same case-insensitive comparison as EntidadGet(string).
                // EntidadModificar relies on it to reject a new code that another Entidad already
                // uses under different casing.
                return mContexto.Entidad.Where(e => e.Codigo.ToLower() == pCodigo.ToLower()).FirstOrDefault() != null;
            }
            catch (ArgumentNullException excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.ErrorAlObtenerDatos), excepcion, (int)Constantes.ErrorAlObtenerDatos);
            }
            catch (Exception excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Error0), excepcion, (int)Constantes.Error0);
            }
        }

        /// <summary>
        /// Metodo publico que retorna el primary key de la Entidad segun UtilesEF.
        /// </summary>
        /// <param name="pEntidad">Entidad.</param>
        /// <returns>String que contiene el valor de Pk de la Entidad.</returns>
        public string GetPkEntidad(Entidad pEntidad)
        {
            // GetObjectStateEntry needs pEntidad to be tracked by this same context, as it is
            // after EntidadGet or Attach. An entity from another context has no state entry there.
            return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)this.mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pEntidad));
        }

        #endregion

        #region Metodos Privados
        /// <summary>
        /// Metodo privado que modifica una Entidad bloqueando el registro dentro de una transaccion
        /// </summary>
        /// <param name="pEntidad">Entidad con los datos modificados.</param>
        /// <param name="pValidaciones">Lista donde se cargan las validaciones.</param>
        /// <param name="pDiccionario">Diccionario donde se cargan las modificaciones para loguear.</param>
        /// <param name="pPrograma">Programa que realiza la operacion.</param>
        /// <returns>La Entidad recibida.</returns>
        private Entidad EntidadModificar(Entidad pEntidad, List<Tuple<string, Exception>> pValidaciones, List<UtilesLogEntidad.ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            // The connection is opened and the transaction started before the try. The catch and
            // finally blocks assume both exist, because they roll back and close the connection.
            DbTransaction mTransaccion = null;
            UtilesConexion.OpenConnection((DbContext)mContexto);
            UtilesConexion.BeginTransaction((DbContext)mContexto, ref mTransaccion);
            try
            {
                // Bloqueo de la Tabla Exclusive
                LoadAssemblyLock();

                // Makes commands issued through the context, including the lock and SaveChanges,
                // run inside the transaction just opened on the same connection.
                mContexto.Database.UseTransaction(mTransaccion);

                #region Update Entidad
                string[] pKeys = { "IdEntidad" };
                object[] pValues = { pEntidad.IdEntidad };
                Entidad dbSvrEntidad = null;
                // Loads the server row for IdEntidad through the lock helper into dbSvrEntidad. A
                // Codigo of 0 in the result means the row was obtained; any other code is turned
                // into a validation entry below.
                RetornoNegocio ret = mAssemblyLock.EjecutarSentenciaLock(mContexto, pKeys, pValues, out dbSvrEntidad);
                if (ret.Codigo == 0)
                {
                    // Attaching the server copy makes the context track it, so SetValues and
                    // SaveChanges update that row rather than insert a new one.
                    mContexto.Entidad.Attach(dbSvrEntidad);
                    // The update goes ahead if the code is unchanged, ignoring case, or if no
                    // Entidad has the new code yet. Renaming "compras" to "COMPRAS" passes the
                    // first test without a query, while renaming to a code another row holds fails
                    // and adds CodigoEntidadExistente.
                    if (string.Equals(dbSvrEntidad.Codigo, pEntidad.Codigo, StringComparison.OrdinalIgnoreCase) || !EntidadExiste(pEntidad.Codigo))
                    {
                        //Incremento la version
                        pEntidad.VersionFila++;

                        // The version is incremented before this copy, so the saved row gets the
                        // new value: a VersionFila of 3 on the incoming object is written as 4.
                        // SetValues copies the incoming scalar values onto the tracked server
                        // entity.
                        mContexto.Entry(dbSvrEntidad).CurrentValues.SetValues(pEntidad);
                        // The change is recorded for logging after the new values are applied and
                        // before saving, so the log entry reflects the values being written.
                        CargarDatosEntidadADiccionario(dbSvrEntidad, Metodos.Update, pDiccionario, pPrograma);
                        try
                        {
                            // A PsigException from saving is rethrown with its description taken
                            // from ConstantesEntidad, keeping its original code.
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException excep)
                        {
                            //Guardo el codigo de la excepcion de Guardar.
                            throw new PsigException(ConstantesEntidad.GetDescripcion(excep.Codigo), excep, excep.Codigo);
                        }
                        // Confirmacion
                        mTransaccion.Commit();
                    }
                    else
                    {
                        // The duplicate code is reported as a validation without an exception. No
                        // save or commit happens on this path.
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesEntidad.GetDescripcion(ConstantesEntidad.CodigoEntidadExistente), null));
                    }
                }
                else
                {
                    // The lock result's code and exception are passed to the caller as a
                    // validation, and the row is left unchanged.
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(ret.Codigo), ret.ExcepcionPsig));
                }
                #endregion // Fin Update Entidad
                // pEntidad is returned on every path that does not throw, including the paths that
                // only added validations, so callers must inspect pValidaciones to know whether
                // the update happened.
                return pEntidad;
            }
            catch (Exception excep)
            {
                // The rollback runs before the error code is worked out, so no partial change
                // stays in the open transaction.
                mTransaccion.Rollback();
                // The type checks below have no else, so when an exception matches more than one
                // type, the last matching check decides the code. Types that match none keep
                // Error0.
                int pCodigoExcepcion = (int)Constantes.Error0;
                if (excep is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    pCodigoExcepcion = (int)Constantes.CodigoOptimisticConcurrency;
                }
                if (excep is System.ArgumentNullException)
                {
                    pCodigoExcepcion = (int)Constantes.ErrorPorParametroNull;
                }
                if (excep is System.NotSupportedException)
                {
                    pCodigoExcepcion = (int)Constantes.ErrorDelProveedorSQL;
                }
                if (excep is System.ObjectDisposedException)
                {
                    pCodigoExcepcion = (int)Constantes.ErrorMetodoYaFueDispuesto;
                }
                if (excep is System.InvalidOperationException)
                {
                    pCodigoExcepcion = (int)Constantes.MasDeUnEntidadEncontrada;
                }
                throw new PsigException(Constantes.GetDescripcion(pCodigoExcepcion), excep, pCodigoExcepcion);
            }
            finally
            {
                // The connection is closed on success, validation and error paths alike, because
                // this method opened it.
                mContexto.Database.Connection.Close();
            }
        }
        
        #endregion

        #region Sobreescritura metodos Abstractos de EntidadBase

        protected override Entidad DoInsert(Entidad pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            try
            {
                // The lock helper is loaded before use because its SaveChanges is used here. This
                // insert runs without an explicit transaction.
                LoadAssemblyLock();
                mContexto.Entidad.Add(pObjeto);
                try
                {
                    // SaveChanges errors arrive as PsigException and are rethrown with their
                    // description taken from ConstantesEntidad.
                    mAssemblyLock.SaveChanges(mContexto);
                }
                catch (PsigException excep)
                {
                    //Guardo el codigo de la excepcion de Guardar.
                    throw new PsigException(ConstantesEntidad.GetDescripcion(excep.Codigo), excep, excep.Codigo);
                }
                return pObjeto;
            }
            catch (PsigException excepcion)
            {
                // A PsigException from saving passes through unchanged, so it is not remapped by
                // the generic handler below.
                throw excepcion;
            }
            catch (Exception excepcion)
            {
                // Any other exception gets a code by type, using the same sequence of checks as
                // EntidadModificar, where the last match wins.
                int codigoExcepcion = (int)Constantes.Error0;
                if (excepcion is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    codigoExcepcion = (int)Constantes.CodigoOptimisticConcurrency;
                }
                if (excepcion is System.ArgumentNullException)
                {
                    codigoExcepcion = (int)Constantes.ErrorPorParametroNull;
                }
                if (excepcion is System.NotSupportedException)
                {
                    codigoExcepcion = (int)Constantes.ErrorDelProveedorSQL;
                }
                if (excepcion is System.ObjectDisposedException)
                {
                    codigoExcepcion = (int)Constantes.ErrorMetodoYaFueDispuesto;
                }
                if (excepcion is System.InvalidOperationException)
                {
                    codigoExcepcion = (int)Constantes.MasDeUnEntidadEncontrada;
                }
                throw new PsigException(Constantes.GetDescripcion(codigoExcepcion), excepcion, codigoExcepcion);
            }
        }

        protected override Entidad DoUpdate(Entidad pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            // The constant chooses the operation, and the string passed to each operation becomes
            // the program name recorded in the log dictionary. An unknown constant returns null
            // without touching the database.
            switch (pContante)
            {
                case ConstantesComponenteEntidad.Entidad:
                    return EntidadModificar(pObjeto, pValidaciones, pDiccionario, "Modificación Entidad");
                case ConstantesComponenteEntidad.AgregarAccionEntidad:
                    return AgregarAccionEntidad(pObjeto, pValidaciones, pDiccionario, "Agregar Acción Entidad");
                default:
                    return null;
            }
        }

        private Entidad AgregarAccionEntidad(Entidad pObjeto, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            // Opens the connection without a transaction. Each action is saved separately inside
            // the loop, so a failure on a later action leaves the earlier ones already saved.
            UtilesConexion.OpenConnection((DbContext)this.mContexto);
            try
            {
                LoadAssemblyLock();
                Entidad entidadBD;
                // If no Entidad has this id, entidadBD is null and the next line throws, which the
                // generic catch turns into an Error0 PsigException.
                entidadBD = this.EntidadGet(pObjeto.IdEntidad);

                // The ids are materialised before the loop, so the roles found below come only
                // from actions that existed before this call, not from actions added during it.
                var listaAccionEntidadId = entidadBD.AccionEntidad.Where(acc => acc.IdEntidad == entidadBD.IdEntidad).Select(x => x.IdAccionEntidad).ToList();

                foreach (AccionEntidad accion in pObjeto.AccionEntidad)
                {
                    accion.Entidad = entidadBD;
                    
                    // Finds each role that already holds any of the entity's actions, without
                    // repeats. If actions 10 and 11 are granted to roles 5 and 7, with role 5
                    // holding both, the result is {5, 7}, and each new action gets two role rows.
                    var idRolEmpresa = this.mContexto.AccionEntidadRolEmpresa.Where(acc2 => listaAccionEntidadId.Contains(acc2.IdAccionEntidad)).Select(x => x.IdRolEmpresa).Distinct().ToList();

                    var entidadModificada = this.mContexto.AccionEntidad.Add(accion);

                    //Se agrega la accion entidad a los roles empresa que ya tienen acciones de la entidad
                    foreach (long IdRolEmpresa in idRolEmpresa)
                    {
                        // Each new role link starts with no positive authorization criterion and
                        // row version 0.
                        AccionEntidadRolEmpresa accionEntidadRol = new AccionEntidadRolEmpresa();
                        accionEntidadRol.IdRolEmpresa = IdRolEmpresa;
                        accionEntidadRol.IdAccionEntidad = entidadModificada.IdAccionEntidad;
                        accionEntidadRol.CriterioAuthPositivo = null;
                        accionEntidadRol.VersionFila = 0;
                        this.mContexto.AccionEntidadRolEmpresa.Add(accionEntidadRol);
                    }
                       
                    try
                    {
                        mAssemblyLock.SaveChanges(mContexto);

                        // The logging component is built on the same context, so it records the
                        // action just saved through the same tracking state.
                        ComponenteAccionEntidad mComponenteAccionEntidad = new ComponenteAccionEntidad(this.mContexto);

                        mComponenteAccionEntidad.CargarDatosEntidadADiccionario(accion, EntidadesBase<AccionEntidad>.Metodos.Insert, pDiccionario, pPrograma);
                    }
                    catch (PsigException excep)
                    {
                        //Guardo el codigo de la excepcion de Guardar.
                        throw new PsigException(ConstantesAccionEntidad.GetDescripcion(excep.Codigo), excep, excep.Codigo);
                    }
                }
                // Returns the Entidad loaded from the database, not the incoming object.
                return entidadBD;
            }
            catch (ArgumentNullException excep)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.ErrorAlObtenerDatos), excep, (int)Constantes.ErrorAlObtenerDatos);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException excep)
            {
                int pCodigoExcepcion = (int)Constantes.CodigoOptimisticConcurrency;
                throw new PsigException(Constantes.GetDescripcion(pCodigoExcepcion), excep, pCodigoExcepcion);
            }
            catch (PsigException excep)
            {
                throw excep;
            }
            catch (Exception excep)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Error0), excep, (int)Constantes.Error0);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Deletes an Entidad only when it has no AccionEntidad rows. Otherwise it reports
        /// EntidadTieneRelacion as a validation. It follows the same open, transaction, lock and
        /// commit sequence as EntidadModificar.
        /// </summary>
        protected override Entidad DoDelete(Entidad pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            DbTransaction mTransaccion = null;
            Entidad entidadEliminar = null;
            UtilesConexion.OpenConnection((DbContext)mContexto);
            UtilesConexion.BeginTransaction((DbContext)mContexto, ref mTransaccion);

            try
            {
                // Bloqueo de la Tabla Exclusive
                LoadAssemblyLock();

                mContexto.Database.UseTransaction(mTransaccion);

                string[] pKeys = { "IdEntidad" };
                object[] pValues = { pObjeto.IdEntidad };
                Entidad pEntidadSvr;
                RetornoNegocio ret = mAssemblyLock.EjecutarSentenciaLock(mContexto, pKeys, pValues, out pEntidadSvr);
                if (ret.Codigo == 0)
                {
                    entidadEliminar = pObjeto;
                    // The incoming object is detached before the server copy is attached, so the
                    // context does not track two instances for the same key.
                    mContexto.Entry(entidadEliminar).State = EntityState.Detached;

                    mContexto.Entidad.Attach(pEntidadSvr);

                    // Only an Entidad without related actions is removed. Deleting one with
                    // actions is left to the caller, after those actions are gone.
                    if (pEntidadSvr.AccionEntidad.Count == 0)
                    {
                        mContexto.Entidad.Remove(pEntidadSvr);

                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException excep)
                        {
                            //Guardo el codigo de la excepcion de Guardar.
                            throw new PsigException(string.Format(Constantes.GetDescripcion(Constantes.ErrorEliminandoRegistro), Constantes.GetDescripcion(Constantes.EnUnaOperacionDeBajaCodigoNo0)), excep, excep.Codigo);
                        }

                        // Confirmacion
                        mTransaccion.Commit();
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesEntidad.GetDescripcion(ConstantesEntidad.EntidadTieneRelacion), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(ret.Codigo), ret.ExcepcionPsig));
                }

                // Returns the incoming object when the lock succeeded, even if the delete was
                // refused as a validation. It returns null when the lock step failed, because
                // entidadEliminar is never set on that path.
                return entidadEliminar;
            }
            catch (Exception excep)
            {
                mTransaccion.Rollback();
                int pCodigoExcepcion = (int)Constantes.Error0;
                if (excep is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    pCodigoExcepcion = (int)Constantes.CodigoOptimisticConcurrency;
                }
                if (excep is System.ArgumentNullException)
                {
                    pCodigoExcepcion = (int)Constantes.ErrorPorParametroNull;
                }
                if (excep is System.NotSupportedException)
                {
                    pCodigoExcepcion = (int)Constantes.ErrorDelProveedorSQL;
                }
                if (excep is System.ObjectDisposedException)
                {
                    pCodigoExcepcion = (int)Constantes.ErrorMetodoYaFueDispuesto;
                }
                if (excep is System.InvalidOperationException)
                {
                    pCodigoExcepcion = (int)Constantes.MasDeUnEntidadEncontrada;
                }
                throw new PsigException(Constantes.GetDescripcion(pCodigoExcepcion), excep, pCodigoExcepcion);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Metodo para hacer el dispose del componente
        /// </summary>
        public override void Dispose()
        {
            // No resources of its own are held, so disposal is left to EntidadesBase.
            base.Dispose();
        }

        #endregion
    }
}
