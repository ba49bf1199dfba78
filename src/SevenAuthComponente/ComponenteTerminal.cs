/*
 * Reads, inserts, updates and deletes Terminal rows through the context mContexto inherited from
 * EntidadesBase, and wraps each caught failure in a PsigException with a numeric code. The read
 * methods return one entity or a deferred IQueryable limited to one company. Update and delete
 * follow one sequence: open the connection, start a transaction, enlist the context in it, lock
 * the stored row through mAssemblyLock, work on that locked copy, save and commit. They roll back
 * on any exception and close the connection in finally. A failed lock or a refused operation is
 * reported in the caller's pValidaciones list rather than thrown.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;
using System.Linq;
using GenericClases;
using PsigInterfaces;
using SevenAuthComponente;
using SevenDatos;
using SevenUtilidades;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;
#endregion

namespace SevenAuthComponente
{
    public class ComponenteTerminal : EntidadesBase<Terminal>, IDisposable
    {

        public ComponenteTerminal(string pConnectionString) : base(pConnectionString) { }

        /* Constructor utilizado en la clase ComponenteAbm */

        public ComponenteTerminal(SevenAuthEntities pContext, string pConnectionStringSistema)
            : base(pContext)
        {
            // Reuses the caller's context but keeps a separate system connection string, which
            // DoUpdate and DoDelete use to build their own
            // ComponenteParametroGlobalEmpresaUsuario.
            mConnectionString = pConnectionStringSistema;
        }

        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Returns the terminal whose IdTerminal equals pIdTerminal, or null when there is none;
        /// both catches use description 350 and differ only in the code.
        /// </summary>
        public Terminal TerminalGet(long pIdTerminal)
        {
            try
            {

                var TerminalID = (from ter in mContexto.Terminal
                                  where ter.IdTerminal == pIdTerminal
                                  select ter).FirstOrDefault();

                return TerminalID;


            }
            catch (InvalidOperationException ex)
            {

                throw new PsigException(Constantes.GetDescripcion(350), ex, Constantes.CODIGO_GENERICO_INVALIDOPERATIONEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(350), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }

        }

        /// <summary>
        /// Builds but does not run a query of one company's terminals, ordered by Nombre; the
        /// database is hit only when the caller enumerates the result, and IdTerminal &gt; 0 leaves
        /// out rows with a zero or negative key.
        /// </summary>
        public IQueryable<Terminal> TerminalGetAll(long pIdEmpresaGenerica)
        {
            try
            {
              var terminal= from te in mContexto.Terminal
                    where te.IdTerminal > 0
                          && te.IdEmpresa == pIdEmpresaGenerica
                    orderby te.Nombre
                    select te;

                return terminal;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(351), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(351), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }
        }

        /// <summary>
        /// The filter is lower-cased here and each column is lower-cased in the query, so the match
        /// ignores case: "CaJa" becomes "caja" and matches a Nombre of "Caja Principal". A null
        /// filter is treated as an empty string.
        /// </summary>
        public IQueryable<Terminal> TerminalGetAllConLike(long pIdEmpresaGenerica, string pFiltroBusqueda = null)
        {
            try
            {
                // Agrego esto para que con el like no importe si viene en mayusculas o minusculas
                string filtroBusqueda = (pFiltroBusqueda ?? string.Empty).ToLower();


                // The parentheses keep the OR on Nombre and Descripcion apart from the company and
                // IdTerminal > 0 conditions, so every returned row must meet both of those.
                var lista = from vg in mContexto.Terminal
                            where (vg.Nombre.ToLower().Contains(filtroBusqueda) ||
                                  vg.Descripcion.ToLower().Contains(filtroBusqueda)) && vg.IdTerminal > 0
                                  && vg.IdEmpresa == pIdEmpresaGenerica
                            orderby vg.Nombre
                            select vg;

                return lista;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(351), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(351), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }
        }

        /// <summary>
        /// Removes the terminal only when no ParametroGlobalEmpresaUsuario row refers to it.
        /// Returns pObjeto when the lock succeeds, whether or not the row was removed, and null
        /// when the lock fails; each refusal adds an entry to pValidaciones.
        /// </summary>
        protected override Terminal DoDelete(Terminal pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            /* Creo la transaccion */
            DbTransaction Transaccion = null;
            Terminal ter = null;
            // The connection is opened and the transaction started before the try, so the catch's
            // Rollback has a transaction to act on.
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref Transaccion);

            try
            {
                LoadAssemblyLock();
                //Aseginar la transaccion.
                mContexto.Database.UseTransaction(Transaccion);

                // The lock attempt count comes from the company parameter IntentosBloqueoRegistro
                // and stays null when the parameter is missing; a value that Convert.ToInt32
                // cannot parse throws and ends in the catch with the generic code.
                int? registrosBloqueados = null;
                // levantamos el parametro global en cada transaccion
                ComponenteParametroGlobalEmpresaUsuario componenteParametro = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                // pObjeto.Empresa.Instalacion must be reachable; a null anywhere on that path
                // throws and is reported with the generic code.
                ParametroGlobalEmpresaUsuario parametro = componenteParametro.ParametroGetPorNombre(pObjeto.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (parametro != null)
                {
                    registrosBloqueados = Convert.ToInt32(parametro.Valor);
                }

                Terminal pqrNegocio; 

                // Locks the stored row whose IdTerminal equals pObjeto.IdTerminal inside the
                // transaction and returns it in pqrNegocio; the result's Codigo tells whether the
                // lock was obtained.
                var rNVerParametro = mAssemblyLock.EjecutarSentenciaLock(mContexto, new [] { "IdTerminal" }, new object[] { pObjeto.IdTerminal }, out pqrNegocio, registrosBloqueados);

                if (rNVerParametro.Codigo == (int)UtilesGenerales.Constantes.Errores.Error_Ninguno)
                {
                    ter = pObjeto;
                    // The caller's copy is detached before the locked copy is attached, so the
                    // context does not track two entities with the same key.
                    mContexto.Entry(ter).State = EntityState.Detached;
                    mContexto.Terminal.Attach(pqrNegocio);

                     try
                     {
                         //No permito eliminar una terminal si esta asociada a uno o mas usuario
                         if (pqrNegocio.ParametroGlobalEmpresaUsuario.Count == 0)
                         {
                             mContexto.Terminal.Remove(pqrNegocio);
                             mAssemblyLock.SaveChanges(mContexto);
                             Transaccion.Commit();

                         }
                         else
                         {
                             // On this path nothing is removed or committed, and only the
                             // ConstantesTerminal message 7 is reported.
                             pValidaciones.Add(new Tuple<string, Exception>(ConstantesTerminal.GetDescripcion(7), null));
                         }
                     }
                    catch (PsigException ex)
                     {

                         // A save error is wrapped again with the delete message built from the
                         // CODIGO_SENTENCIA_DELETE and 410 descriptions, keeping its code, and
                         // then reaches the outer catch, which rolls back.
                         throw new PsigException(string.Format(Constantes.GetDescripcion(Constantes.CODIGO_SENTENCIA_DELETE), Constantes.GetDescripcion(410)), ex, ex.Codigo);
                     }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(rNVerParametro.Codigo), rNVerParametro.ExcepcionPsig));
                }

                return ter;
            }
            catch (Exception ex)
            {
                /* Si algo fallo deshago los cambios */
                Transaccion.Rollback();
                // The type checks run in order and a later match replaces an earlier one, so a
                // PsigException always keeps its own code.
                int codConstante = Constantes.CODIGO_GENERICO_EXCEPTION;
                if (ex is OptimisticConcurrencyException)
                {
                    codConstante = Constantes.CODIGO_OBJETO_DESACTUALIZADO;
                }

                if (ex is ArgumentNullException)
                {
                    codConstante = Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION;
                }

                if (ex is NotSupportedException)
                {
                    codConstante = Constantes.CODIGO_GENERICO_NOTSUPPORTEDEXCEPTION;
                }

                if (ex is ObjectDisposedException)
                {
                    codConstante = Constantes.CODIGO_GENERICO_OBJECTDISPOSEDEXCEPTION;
                }

                if (ex is InvalidOperationException)
                {
                    codConstante = Constantes.CODIGO_GENERICO_INVALIDOPERATIONEXCEPTION;
                }

                if (ex is PsigException)
                {
                    codConstante = ((PsigException)ex).Codigo;

                }

                // Only a PsigException keeps its message; any other failure gets the generic
                // delete message formatted with description 426.
                string mensaje = "";
                if (ex is PsigException)
                    mensaje = (ex as PsigException).Message;
                else
                    mensaje = string.Format(Constantes.GetDescripcion(Constantes.CODIGO_SENTENCIA_DELETE),
                        Constantes.GetDescripcion(426));

                throw new PsigException(mensaje, ex, codConstante);
            }
            finally
            {
                /* Libero la conexion dentro del objeto contexto */
                mContexto.Database.Connection.Close();
            }


        }

        /// <summary>
        /// Adds the terminal and saves it through mAssemblyLock, with no explicit transaction or
        /// row lock, and returns the saved pObjeto.
        /// </summary>
        protected override Terminal DoInsert(Terminal pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            try
            {
                LoadAssemblyLock();

                    mContexto.Terminal.Add(pObjeto);

                    /* Se llama a SaveChanges */
                    try
                    {
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex)
                    {
                        // The save error gets the ConstantesEntidad description for its code and
                        // then passes unchanged through the PsigException catch below.
                        throw new PsigException(ConstantesEntidad.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                    }

                return pObjeto;

            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (OptimisticConcurrencyException ex)
            {

                int codError = Constantes.CODIGO_OBJETO_DESACTUALIZADO;
                throw new PsigException(Constantes.GetDescripcion(codError), ex, codError);
            }
            catch (PsigException ex)
            {

                throw ex;
            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_EXCEPTION), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }
        }

        /// <summary>
        /// Copies pObjeto over the locked stored row only when both carry the same row version, and
        /// records the change in pDiccionario. On a version mismatch or a failed lock it adds an
        /// entry to pValidaciones and saves nothing. It returns pObjeto on every path that does not
        /// throw.
        /// </summary>
        protected override Terminal DoUpdate(Terminal pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {

            /* Creo la transaccion */
            DbTransaction Transaccion = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref Transaccion);

            try
            {
                LoadAssemblyLock();
                //Aseginar la transaccion.
                mContexto.Database.UseTransaction(Transaccion);

                int? registrosBloqueados = null;
                // levantamos el parametro global en cada transaccion
                ComponenteParametroGlobalEmpresaUsuario componenteParametro = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                ParametroGlobalEmpresaUsuario parametro = componenteParametro.ParametroGetPorNombre(pObjeto.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (parametro != null)
                {
                    registrosBloqueados = Convert.ToInt32(parametro.Valor);
                }
             
                Terminal pqrNegocio;

                var rNVerParametro = mAssemblyLock.EjecutarSentenciaLock(mContexto, new [] { "IdTerminal" }, new object[] { pObjeto.IdTerminal }, out pqrNegocio, registrosBloqueados);

                if (rNVerParametro.Codigo == (int)UtilesGenerales.Constantes.Errores.Error_Ninguno)
                {
                    mContexto.Terminal.Attach(pqrNegocio);

                    if (pqrNegocio.EqualsVersionFila(pObjeto) == true)
                    {
                        // Example: with both at version 4, pObjeto becomes 5 before SetValues
                        // copies it, so the row is saved with 5; the increment is made on the
                        // caller's own object.
                        pObjeto.VersionFila++;

                        mContexto.Entry(pqrNegocio).CurrentValues.SetValues(pObjeto);

                        // Records the values now on the locked entity, after SetValues, under the
                        // label "Modificación Terminal".
                        CargarDatosEntidadADiccionario(pqrNegocio, Metodos.Update, pDiccionario, "Modificación Terminal");

                        /* Se llama a SaveChanges */
                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException ex)
                        {
                            throw new PsigException(Constantes.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }

                        Transaccion.Commit();
                    }
                    else
                    {
                        // Description 9 is reported when the stored version differs from the
                        // caller's.
                        pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(9), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(rNVerParametro.Codigo), rNVerParametro.ExcepcionPsig));
                }


                return pObjeto;

            }
            catch (Exception ex)
            {
                /* Si algo fallo deshago los cambios */
                Transaccion.Rollback();
                int codConstante = Constantes.CODIGO_GENERICO_EXCEPTION;
                if (ex is OptimisticConcurrencyException)
                {
                    codConstante = Constantes.CODIGO_OBJETO_DESACTUALIZADO;
                }

                if (ex is ArgumentNullException)
                {
                    codConstante = Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION;
                }

                if (ex is NotSupportedException)
                {
                    codConstante = Constantes.CODIGO_GENERICO_NOTSUPPORTEDEXCEPTION;
                }

                if (ex is ObjectDisposedException)
                {
                    codConstante = Constantes.CODIGO_GENERICO_OBJECTDISPOSEDEXCEPTION;
                }

                if (ex is InvalidOperationException)
                {
                    codConstante = Constantes.CODIGO_GENERICO_INVALIDOPERATIONEXCEPTION;
                }

                // A PsigException, including the wrapped save error above, is rethrown unchanged
                // after the rollback; any other exception gets the generic update message and the
                // code chosen above.
                if (ex is PsigException)
                {
                    throw ex;

                }

                throw new PsigException(string.Format(Constantes.GetDescripcion(Constantes.CODIGO_SENTENCIA_UPDATE), Constantes.GetDescripcion(426)), ex, codConstante);

            }
            finally
            {
                /* Libero la conexion dentro del objeto contexto */
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Reads pTerminal's key from the ObjectStateManager and turns it into a string with
        /// UtilesEF.GetEntityKeys. pTerminal must be tracked by mContexto, because
        /// GetObjectStateEntry throws InvalidOperationException for an untracked entity.
        /// </summary>
        public string GetPkTerminal(Terminal pTerminal)
        {
            var keyValues = ((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pTerminal);

            string keys = UtilesEF.UtilesEF.GetEntityKeys(keyValues);

            return keys;
        }


    }
}
