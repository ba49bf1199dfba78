/*
 * Provides data access for global parameter rows through an Entity Framework context inherited
 * from EntidadesBase. It offers lookups by id and by name, ordered listings with an optional text
 * filter, and the DoInsert, DoUpdate and DoDelete overrides that the base class calls. Update and
 * delete first open the context's connection, begin a transaction and make EF use it. They then
 * read the target row through mAssemblyLock.EjecutarSentenciaLock before changing anything, while
 * the insert saves directly through mAssemblyLock.SaveChanges. Business refusals go into the
 * caller's pValidaciones list, and failures are wrapped in PsigException with a code from
 * CodigosError.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.Entity.Infrastructure;
using GenericClases;
using SevenDatos;
using UtilesEF;
using PsigInterfaces;
using SevenUtilidades;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;
using System.Security.Cryptography;
using UtilesGenerales;


namespace SevenAuthComponente
{ 
    public class ComponenteParametroGlobal : EntidadesBase<ParametroGlobal>, IDisposable
    {
        public ComponenteParametroGlobal(String pConnectionString)
            : base(pConnectionString) { }

        /// <summary>
        /// Reuses a context owned by the caller, so this component works on the same tracked
        /// entities and connection; mConnectionString receives the separate system connection
        /// string passed alongside it.
        /// </summary>
        public ComponenteParametroGlobal(SevenAuthEntities pContext, String pConnectionStringSistema)
            : base(pContext)
        {
            mConnectionString = pConnectionStringSistema;
        }

        public ComponenteParametroGlobal(String pConnectionString, String pTracerFullClassName, String pFullClassNameLockMotor)
            : base(pConnectionString, pFullClassNameLockMotor)
        { }

        public override void Dispose()
        {
            base.Dispose();
        }

        public ParametroGlobal ParametroGlobalGet(Int64 pIdParametroGlobal)
        {
            try
            {
                // FirstOrDefault yields null when no row has that id, so callers must test for
                // null; any failure while querying is rethrown as PsigException with message 350.
                ParametroGlobal resultado = mContexto.ParametroGlobal.Where(pg => pg.IdParametroGlobal == pIdParametroGlobal).FirstOrDefault();

                return resultado;
            }
            catch (InvalidOperationException ioEx)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ioEx, (int)CodigosError.ERROR_OPERACION_INVALIDA);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ex, (int)CodigosError.SIN_CLASIFICAR);
            }
        }

        public ParametroGlobal ParametroGetPorNombre(Int64 pIdEmpresa, String pNombreParametro)
        {
            try
            {
                // Both the stored name and the argument are trimmed and lowercased before
                // comparing, so " Moneda " matches a row named "MONEDA"; the first match is
                // returned, or null when none matches.
                ParametroGlobal resultado = mContexto.ParametroGlobal
                    .Where(pg =>
                                pg.Nombre.Trim().ToLower() == pNombreParametro.Trim().ToLower()                                
                    ).FirstOrDefault();

                if (resultado == null)
                {
                    return null;
                }

                return resultado;
            }
            catch (ArgumentNullException anuEx)
            {
                throw new PsigException(Constantes.GetDescripcion(204), anuEx, (int)CodigosError.ERROR_CAMPOS_INCOMPLETOS);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, (int)CodigosError.SIN_CLASIFICAR);
            }
        }

        public IQueryable<ParametroGlobal> ParametroGlobalGetAll()
        {
            try
            {
                // Builds a query ordered by Clasificacion then Nombre without running it; because
                // IQueryable execution is deferred, errors raised while the caller enumerates it
                // are not wrapped by the catch blocks here.
                IQueryable<ParametroGlobal> resultado = mContexto.ParametroGlobal.OrderBy(p => p.Clasificacion).ThenBy(i => i.Nombre);

                return resultado;
            }
            catch (ArgumentNullException anuEx)
            {
                throw new PsigException(Constantes.GetDescripcion(351), anuEx, (int)CodigosError.ERROR_CAMPOS_INCOMPLETOS);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(351), ex, (int)CodigosError.SIN_CLASIFICAR);
            }
        }

        public IQueryable<ParametroGlobal> ParametroGlobalGetAllConLike(String pFiltroBusqueda = null)
        {
            try
            {
                // A null filter becomes an empty string, and Contains("") matches every row, so
                // calling with no filter returns the same set and order as ParametroGlobalGetAll.
                String filtroBusqueda = (pFiltroBusqueda ?? String.Empty).ToLower();
                // Matches case-insensitively on Nombre or Descripcion: a filter of "IVA" becomes
                // "iva" and matches a row whose Descripcion is "Tasa de IVA general".
                IQueryable<ParametroGlobal> resultado = mContexto.ParametroGlobal.Where(vg => (
                                                                                            vg.Nombre.ToLower().Contains(filtroBusqueda) ||
                                                                                            vg.Descripcion.ToLower().Contains(filtroBusqueda)
                                                                                            )).OrderBy(p => p.Clasificacion).ThenBy(i => i.Nombre);

                return resultado;
            }
            catch (ArgumentNullException anuEx)
            {
                throw new PsigException(Constantes.GetDescripcion(351), anuEx, (int)CodigosError.ERROR_CAMPOS_INCOMPLETOS);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(351), ex, (int)CodigosError.SIN_CLASIFICAR);
            }
        }

        /// <summary>
        /// Deletes a parameter only when the row read under lock has no
        /// ParametroGlobalEmpresaUsuario children. The return value is pObjeto whenever the lock
        /// succeeds, even when children block the removal, so callers must inspect pValidaciones to
        /// know whether the row was removed.
        /// </summary>
        protected override ParametroGlobal DoDelete(ParametroGlobal pObjeto, List<Tuple<String, Exception>> pValidaciones)
        {
            DbTransaction dbTran = null;
            ParametroGlobal eliminado = null;
            // The connection is opened and the transaction begun before the try block, so a
            // failure here propagates directly, without the rollback and wrapping below.
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref dbTran);

            try
            {
                LoadAssemblyLock();
                 // Enlists EF commands in dbTran, so the lock statement, the removal and
                 // SaveChanges all run inside the transaction that is committed or rolled back
                 // below.
                 mContexto.Database.UseTransaction(dbTran);
                 ParametroGlobal elimTabla;
                 // Locks and reads the row by its IdParametroGlobal key; a Codigo of 0 lets the
                 // delete proceed, and any other code becomes a validation message paired with the
                 // lock's exception.
                 RetornoNegocio resLock = mAssemblyLock.EjecutarSentenciaLock(mContexto, new String[] { "IdParametroGlobal" }, new object[] { pObjeto.IdParametroGlobal }, out elimTabla);
                                                                   
                if (resLock.Codigo == 0)
                {
                    eliminado = pObjeto;
                    // pObjeto is detached before elimTabla is attached because the context cannot
                    // track two instances with the same key; the removal then acts on the instance
                    // read under the lock.
                    mContexto.Entry(eliminado).State = System.Data.Entity.EntityState.Detached;
                    mContexto.ParametroGlobal.Attach(elimTabla);
                    
                    try
                    {
                        // Related ParametroGlobalEmpresaUsuario rows block the delete: nothing is
                        // committed, and message 7 of ConstantesParametroGlobal is added to
                        // pValidaciones instead.
                        if (elimTabla.ParametroGlobalEmpresaUsuario.Count == 0)
                        {                            
                            mContexto.ParametroGlobal.Remove(elimTabla);
                            mAssemblyLock.SaveChanges(mContexto);
                            dbTran.Commit();
                        }
                        else
                        {
                            pValidaciones.Add(new Tuple<string, Exception>(ConstantesParametroGlobal.GetDescripcion(7), null));
                        }
                    }
                    catch (PsigException ex)
                    {
                        // A PsigException from SaveChanges is rewrapped with the process-error
                        // text built around message 410, keeping its code. It then reaches the
                        // outer catch, which rolls back and wraps it once more.
                        throw new PsigException(String.Format(Constantes.GetDescripcion((int)CodigosError.ERRORES_EN_EL_PROCESO), Constantes.GetDescripcion(410)), ex, ex.Codigo);
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(resLock.Codigo), resLock.ExcepcionPsig));
                }
            }
            catch (Exception excepcion)
            {
                // After rollback, later type checks overwrite earlier ones, and a PsigException
                // keeps its own code and message; any other exception gets the process-error text
                // built around message 425.
                dbTran.Rollback();
                Int32 codError = (int)CodigosError.SIN_CLASIFICAR;

                if (excepcion is System.Data.Entity.Core.OptimisticConcurrencyException)
                    codError = (int)CodigosError.OPTIMISTIC_CONCURRENCY_EXCEPTION;

                if (excepcion is ArgumentNullException)
                    codError = (int)CodigosError.ERROR_CAMPOS_INCOMPLETOS;

                if (excepcion is NotSupportedException)
                    codError = (int)CodigosError.ERROR_OPERACION_NO_SOPORTADA;

                if (excepcion is ObjectDisposedException)
                    codError = (int)CodigosError.ERROR_CONEXION_CERRADA;

                if (excepcion is InvalidOperationException)
                    codError = (int)CodigosError.ERROR_OPERACION_INVALIDA;

                if (excepcion is PsigException)
                    codError = ((PsigException)excepcion).Codigo;

                String mensaje = String.Empty;
                if (excepcion is PsigException)
                    mensaje = ((PsigException)excepcion).Message;
                else
                    mensaje = String.Format(Constantes.GetDescripcion((int)CodigosError.ERRORES_EN_EL_PROCESO), Constantes.GetDescripcion(425));
                                
                throw new PsigException(mensaje, excepcion, codError);
            }
            finally
            {
                // Runs on every path, so the connection opened above is closed whether the delete
                // committed, was refused, or failed.
                mContexto.Database.Connection.Close();
            }

            return eliminado;
        }

         /// <summary>
         /// Adds the new row and saves it through mAssemblyLock without an explicit transaction. A
         /// PsigException from the save is rewrapped with the ConstantesEntidad text for its code
         /// and then passes through the PsigException catch unchanged.
         /// </summary>
         protected override ParametroGlobal DoInsert(ParametroGlobal pObjeto, List<Tuple<String, Exception>> pValidaciones, Boolean InsertActivacionSinLink = false)
        {
            try
            {
                LoadAssemblyLock();
                mContexto.ParametroGlobal.Add(pObjeto);

                try
                {
                    mAssemblyLock.SaveChanges(mContexto);

                }
                catch (PsigException ex)
                {

                    throw new PsigException(ConstantesEntidad.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                }

                return pObjeto;
            }
            catch (ArgumentNullException anuEx)
            {
                throw new PsigException(Constantes.GetDescripcion(204), anuEx, (int)CodigosError.ERROR_CAMPOS_INCOMPLETOS);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException oceEx)
            {

                Int32 codError = (int)CodigosError.OPTIMISTIC_CONCURRENCY_EXCEPTION;
                throw new PsigException(Constantes.GetDescripcion(codError), oceEx, codError);
            }
            catch (PsigException pex)
            {
                throw pex;
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion((int)CodigosError.SIN_CLASIFICAR), ex, (int)CodigosError.SIN_CLASIFICAR);
            }
        }

         /// <summary>
         /// Applies pObjeto onto the row read under lock inside a transaction, but only when
         /// EqualsVersionFila reports that the locked row and pObjeto agree. Otherwise message 9 of
         /// ConstantesUsuario goes to pValidaciones and nothing is saved. pObjeto is returned in
         /// every case that does not throw.
         /// </summary>
         protected override ParametroGlobal DoUpdate(ParametroGlobal pObjeto, String pContante, List<Tuple<String, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
         {
                    DbTransaction dbTran = null;

                    UtilesConexion.OpenConnection(mContexto);
                    UtilesConexion.BeginTransaction(mContexto, ref dbTran);

                    try
                    {
                        LoadAssemblyLock();                        
                        mContexto.Database.UseTransaction(dbTran);
                        ParametroGlobal elimTabla;
                        RetornoNegocio resLock = mAssemblyLock.EjecutarSentenciaLock(mContexto, new String[] { "IdParametroGlobal" }, new object[] { pObjeto.IdParametroGlobal }, out elimTabla);
                                                                           
                        if (resLock.Codigo == 0)
                        {
                            mContexto.ParametroGlobal.Attach(elimTabla);

                            if (elimTabla.EqualsVersionFila(pObjeto))
                            {
                                // The version is bumped on pObjeto before SetValues copies it onto
                                // the tracked row, so a caller holding VersionFila 3 stores 4 and
                                // gets pObjeto back already carrying 4.
                                pObjeto.VersionFila++;
                                mContexto.Entry(elimTabla).CurrentValues.SetValues(pObjeto);                               
                                // Called after SetValues, so the entry recorded in pDiccionario
                                // under Metodos.Update reads the incoming values.
                                CargarDatosEntidadADiccionario(elimTabla,Metodos.Update, pDiccionario, "Modificación Parámetro Global");

                                try
                                {
                                    mAssemblyLock.SaveChanges(mContexto);                              
                                   
                                }
                                catch (PsigException ex)
                                {                                    
                                        throw new PsigException(Constantes.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                                }                                
                                dbTran.Commit();
                            }
                            else
                            {
                                pValidaciones.Add(new Tuple<string,Exception>(ConstantesUsuario.GetDescripcion(9), null));
                            }
                        }
                        else
                        {
                            pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(resLock.Codigo), resLock.ExcepcionPsig));
                        }

                        return pObjeto;
                    }
                    catch (Exception ex)
                    {
                        // A PsigException is rethrown as it is. Any other exception is wrapped
                        // with the modify-error text around message 425 and a code chosen by the
                        // type checks, where a later match overwrites an earlier one.
                        dbTran.Rollback();
                        Int32 codError = (int)CodigosError.SIN_CLASIFICAR;

                        if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                            codError = (int)CodigosError.OPTIMISTIC_CONCURRENCY_EXCEPTION;

                        if (ex is ArgumentNullException)
                            codError = (int)CodigosError.ERROR_CAMPOS_INCOMPLETOS;

                        if (ex is NotSupportedException)
                            codError = (int)CodigosError.ERROR_OPERACION_NO_SOPORTADA;

                        if (ex is ObjectDisposedException)
                            codError = (int)CodigosError.ERROR_CONEXION_CERRADA;

                        if (ex is InvalidOperationException)
                            codError = (int)CodigosError.ERROR_OPERACION_INVALIDA;

                        if (ex is PsigException)
                            throw ex;

                        throw new PsigException(String.Format(Constantes.GetDescripcion((int)CodigosError.ERROR_AL_MODIFICAR_REGISTRO), Constantes.GetDescripcion(425)), ex, codError);
                    }
                    finally
                    {
                        mContexto.Database.Connection.Close();
                    }                   
         }


         /// <summary>
         /// Reads the key of an entity through the ObjectContext state manager; GetObjectStateEntry
         /// throws InvalidOperationException when the entity is not tracked by this context, so
         /// pass an instance loaded or attached here.
         /// </summary>
         public String GetPkParametroGlobal(ParametroGlobal pParametroGlobal)
         {
             return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pParametroGlobal));
         }
    }
}
