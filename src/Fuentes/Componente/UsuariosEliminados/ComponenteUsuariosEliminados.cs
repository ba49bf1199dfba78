/*
 * Manages the table of deleted users through an Entity Framework context inherited from
 * EntidadesBase. It offers lookups by IdUsuario or by UsuarioPsig, filtered and ordered listings,
 * and the DoInsert and DoDelete overrides that the base class calls. Inserts go from DoInsert to
 * the private UsuarioEliminadoAgregar, which saves through mAssemblyLock. Deletes run inside an
 * explicit transaction and first read the row through mAssemblyLock.EjecutarSentenciaLock. Lock
 * refusals are returned in pValidaciones, and other failures surface as PsigException with a
 * CodigosError code.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Common;
using GenericClases;
using SevenDatos;
using UtilesEF;
using PsigInterfaces;
using SevenUtilidades;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;

namespace SevenAuthComponente
{
     public class ComponenteUsuariosEliminados : EntidadesBase<UsuariosEliminados>, IDisposable
    {
        #region Campos

        /// <summary>
        /// Account names excluded from the listings; they are compared against
        /// UsuarioPsig.ToUpper(), so "system" or "System" is excluded too.
        /// </summary>
        public const string UsuarioSystem = "SYSTEM";
        public const string UsuarioActualizador = "$ACTU";

        #endregion
        
        #region Constructores

        public ComponenteUsuariosEliminados(String pConnectionString) : base(pConnectionString){        }

        /// <summary>
        /// Works on a context supplied by the caller, sharing its tracked entities;
        /// mConnectionString takes the separate system connection string.
        /// </summary>
        public ComponenteUsuariosEliminados(SevenAuthEntities pContext, String pConnectionStringSistema) : base(pContext) {
            mConnectionString = pConnectionStringSistema;        }

        #endregion

        #region Métodos Públicos

        public UsuariosEliminados UsuarioEliminadoGet(Int64 pIdUsuarioEliminado)
        {
            try
            {
                // Searches by IdUsuario and yields null when no deleted user has that id.
                UsuariosEliminados resultado = mContexto.UsuariosEliminados.Where(u => u.IdUsuario == pIdUsuarioEliminado).FirstOrDefault();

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

        public UsuariosEliminados UsuarioEliminadoGet(String pUsuarioPsig)
        {
            try
            {
                // Compares UsuarioPsig by plain equality, with no trimming or case change applied
                // here; the result is null when nothing matches.
                UsuariosEliminados resultado = mContexto.UsuariosEliminados.Where(u => u.UsuarioPsig == pUsuarioPsig).FirstOrDefault();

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

        /// <summary>
        /// Both branches exclude the SYSTEM and $ACTU accounts and rows with IdUsuario of 0 or
        /// less. The query is returned unexecuted, so errors during enumeration arise in the
        /// caller, outside these catch blocks.
        /// </summary>
        public IQueryable<UsuariosEliminados> UsuariosEliminadosGetAll(String pFiltroBusqueda = null)
        {
            try
            {
                if (pFiltroBusqueda == null)
                {
                    IQueryable<UsuariosEliminados> resultado = mContexto.UsuariosEliminados.Where(u => u.UsuarioPsig.ToUpper() != UsuarioSystem && u.UsuarioPsig.ToUpper() != UsuarioActualizador && u.IdUsuario > 0)
                        .OrderBy(u => u.UsuarioPsig.ToUpper()).ThenBy(u => u.Email);

                    return resultado;
                }
                else
                {
                    // The filter is lowercased once and each column is lowercased in the query,
                    // making the match case-insensitive: "PER" becomes "per" and matches Apellido
                    // "Pereyra". An empty string matches every remaining row, and this branch
                    // orders by UsuarioPsig as stored rather than uppercased.
                    String filtroBusqueda = pFiltroBusqueda.ToLower();
                            
                    IQueryable<UsuariosEliminados> resultado = mContexto.UsuariosEliminados.Where(u => u.UsuarioPsig.ToUpper() != UsuarioSystem && u.UsuarioPsig.ToUpper() != UsuarioActualizador && u.IdUsuario > 0 && ( 
                                                                                            u.Nombre.ToLower().Contains(filtroBusqueda) ||    
                                                                                            u.Apellido.ToLower().Contains(filtroBusqueda) || 
                                                                                            u.Email.ToLower().Contains(filtroBusqueda) ||
                                                                                            u.UsuarioPsig.ToLower().Contains(filtroBusqueda)))
                                                                                            .OrderBy(u => u.UsuarioPsig).ThenBy(u => u.Email);

                    return resultado;
                }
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
     
        #endregion

        #region Métodos Privados

        /// <summary>
        /// Adds and saves the row through mAssemblyLock, and a PsigException, including one
        /// rewrapped with the ConstantesUsuario text for its code, is rethrown unchanged. For any
        /// other exception, pex is set to a PsigException with the add-error text around message
        /// 400 and a type-based code. The throw in the finally block then replaces the exception
        /// leaving the catch, so callers receive pex.
        /// </summary>
        private UsuariosEliminados UsuarioEliminadoAgregar(UsuariosEliminados pUsuarioEliminado, List<Tuple<String, Exception>> pValidaciones)
        {
            PsigException pex = null;
            try{            
                LoadAssemblyLock();

                try
                {
                    mContexto.UsuariosEliminados.Add(pUsuarioEliminado);
                    mAssemblyLock.SaveChanges(mContexto);

                }
                catch (PsigException ex)
                {
                    throw new PsigException(ConstantesUsuario.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                }

                    return pUsuarioEliminado;
            }
            catch (Exception ex)
            {
                int codError = (int)CodigosError.SIN_CLASIFICAR;
                string mensaje = String.Format(Constantes.GetDescripcion((int)CodigosError.ERROR_AL_AGREGAR_REGISTRO), Constantes.GetDescripcion(400));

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


                pex = new PsigException(mensaje, ex, codError);
                throw ex;
            }
            finally
            {
                if (pex != null) throw pex;
            }
        }  
   
        #endregion

      #region Implementación de miembros heredados

        /// <summary>
        /// A PsigException passes through unchanged; anything else is wrapped with message 361 and
        /// SIN_CLASIFICAR.
        /// </summary>
        protected override UsuariosEliminados DoInsert(UsuariosEliminados pObjeto, List<Tuple<String, Exception>> pValidaciones, Boolean InsertActivacionSinLink = false){
            try{
                   return UsuarioEliminadoAgregar(pObjeto, pValidaciones);
            }
            catch (PsigException pEx) {
                throw pEx;
            }
            catch (Exception ex) {
                throw new PsigException(Constantes.GetDescripcion(361), ex, (int)CodigosError.SIN_CLASIFICAR);
               }                        
            }

        /// <summary>
        /// Removes the row read under lock inside an explicit transaction, with removal following
        /// the lock directly. Returns pObjeto when the lock succeeds, and null when it is refused,
        /// with the reason added to pValidaciones.
        /// </summary>
        protected override UsuariosEliminados DoDelete(UsuariosEliminados pObjeto, List<Tuple<String, Exception>> pValidaciones)
        {
                DbTransaction dbTran = null;
                UsuariosEliminados eliminado = null;
                // The lock helper is loaded and the connection and transaction are opened before
                // the try block, so failures here propagate directly, without the rollback and
                // wrapping below.
                LoadAssemblyLock();
                UtilesConexion.OpenConnection(mContexto);
                UtilesConexion.BeginTransaction(mContexto, ref dbTran);
                PsigException pex = null;
                try
                {
                    mContexto.Database.UseTransaction(dbTran);
                    UsuariosEliminados elimTabla;
                    RetornoNegocio resLock = mAssemblyLock.EjecutarSentenciaLock(mContexto, new String[] { "IdUsuario" }, new object[] { pObjeto.IdUsuario }, out elimTabla);
                                    
                    if (resLock.Codigo == 0)
                    {
                        eliminado = pObjeto;

                        // pObjeto is detached first because the context cannot track two instances
                        // with the same key; the removal acts on elimTabla as read under the lock.
                        mContexto.Entry(eliminado).State = System.Data.Entity.EntityState.Detached;
                        mContexto.UsuariosEliminados.Attach(elimTabla);
                        mContexto.UsuariosEliminados.Remove(elimTabla);
                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);

                        }
                        catch (PsigException ex)
                        {
                            throw new PsigException(ConstantesUsuario.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }
                        dbTran.Commit();
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(resLock.Codigo), resLock.ExcepcionPsig));
                    }
                    
                    return eliminado;
                }
                catch (Exception excepcion)
                {
                    // After rollback, a PsigException is kept as it is. Other types get the
                    // process-error text around message 400 and a code chosen by the type checks,
                    // where a later match overwrites an earlier one.
                    dbTran.Rollback();

                    if (excepcion is PsigException)
                    {
                        pex = (PsigException)excepcion;
                        throw excepcion;
                    }

                    int codError=(int)CodigosError.SIN_CLASIFICAR;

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

                    String mensaje = String.Format(Constantes.GetDescripcion((int)CodigosError.ERRORES_EN_EL_PROCESO), Constantes.GetDescripcion(400));
                    pex = new PsigException(mensaje, excepcion, codError);
                    throw new PsigException(mensaje,excepcion,codError);
                }
                finally
                {
                    mContexto.Database.Connection.Close();
                    // The connection is closed first. When pex is set, this throw replaces the
                    // exception leaving the catch block; pex carries the same message and code, so
                    // callers see the same PsigException content either way.
                    if (pex != null) throw pex;
                }
            }        

        /// <summary>
        /// GetObjectStateEntry throws InvalidOperationException when pUsuarioElim is not tracked by
        /// this context, so pass an instance loaded or attached through it.
        /// </summary>
        public String GetPkUsuario(UsuariosEliminados pUsuarioElim) {
            return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pUsuarioElim));
        }
        #endregion

        #region Implementación de IDisposable

        public override void Dispose(){
            base.Dispose();
        }

        #endregion

   
             
        
    }
}
