/*
 * Reads and writes message-type channel records and their condition and condition values through
 * the Entity Framework context mContexto inherited from EntidadesBase. Read methods query
 * mContexto directly and wrap any failure in a PsigException, with code 204 for a null argument
 * and 200 otherwise. Updates reach ConfiguracionMensajeModificar through DoUpdate, and deletes by
 * id go through DoDeleteTipoCanal. Both open the connection, begin a transaction and call
 * LoadAssemblyLock. They then lock the row through mAssemblyLock.EjecutarSentenciaLock, with a
 * retry count taken from the company parameter "IntentosBloqueoRegistro", and commit only when the
 * lock returns code 0. A lock failure is added to the caller's validation list instead of being
 * thrown; other exceptions roll back and are mapped to numeric codes, and the connection is closed
 * in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UtilesGenerales;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using UtilesGenerales.Excepciones;
using SevenAuthComponente.ComponenteConstantes;
using PsigInterfaces;
using UtilesEF;
using SevenDatos;
using UtilesLogEntidad;
using System.Linq.Expressions;
using System.Data.Common;
using GenericClases;




namespace SevenAuthComponente.Mensajes
{
    public class TipoMensajeCanalComponente : EntidadesBase<SevenDatos.TipoMensajeCanal>, IDisposable
    {

        /// <summary>
        /// The connection string goes to the base class, and the methods below reuse it through
        /// mConnectionString to build the parameter component.
        /// </summary>
        public TipoMensajeCanalComponente(string pConnectionString)
            : base(pConnectionString)
        {
        }

        public override void Dispose()
        {
            base.Dispose();
        }


        /// <summary>
        /// Returns null when no TipoMensaje has the given id.
        /// </summary>
        public SevenDatos.TipoMensaje GetTipoMensaje(Int64 pIdTipoMensaje)
        {
            // The ArgumentNullException catch must stay ahead of the general one, or every error
            // would get code 200 and null-argument errors would lose code 204.
            try
            {
                return mContexto.TipoMensaje.Where(t => t.IdTipoMensaje == pIdTipoMensaje).FirstOrDefault();
            }
            catch (ArgumentNullException nullex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), nullex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 200);
            }
        }

        /// <summary>
        /// Loads the whole TipoMensaje table into memory and returns an empty list when it has no
        /// rows.
        /// </summary>
        public List<SevenDatos.TipoMensaje> GetAllTipoMensaje()
        {
            try
            {
                return mContexto.TipoMensaje.ToList();
            }
            catch (ArgumentNullException nullex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), nullex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 200);
            }
        }
      
        /// <summary>
        /// Despite the parameter name, the value is compared with IdTipoMensajeCanal, the channel's
        /// own id, and the result is null when no channel has it; DoDeleteTipoCanal relies on this
        /// lookup.
        /// </summary>
        public SevenDatos.TipoMensajeCanal GetTipoMensajeCanal(long TipoMensajeId)
        {
            try
            {
                return mContexto.TipoMensajeCanal.Where(tm => tm.IdTipoMensajeCanal == TipoMensajeId).FirstOrDefault();
            }
            catch (ArgumentNullException nullex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), nullex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 200);
            }
        }

        /// <summary>
        /// Matches IdTipoMensaje, so the result holds every channel of one message type, each with
        /// its conditions eager-loaded; the list is empty when none match.
        /// </summary>
        public List<SevenDatos.TipoMensajeCanal> GetTipoMensajeCanalByTipoMensaje(long TipoMensajeId)
        {
            try
            {
                return mContexto.TipoMensajeCanal.Include("TipoMensajeCanalCondicion").Where(tm => tm.IdTipoMensaje== TipoMensajeId).ToList();
            }
            catch (ArgumentNullException nullex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), nullex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 200);
            }
        }


        /// <summary>
        /// Performs no deletion and returns null for any input; deleting a channel by id is done by
        /// DoDeleteTipoCanal.
        /// </summary>
        protected override SevenDatos.TipoMensajeCanal DoDelete(SevenDatos.TipoMensajeCanal pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            return null;
        }

        /// <summary>
        /// Throws on every call, so deleting a list of channels through the base class is not
        /// available for this entity.
        /// </summary>
        protected override List<SevenDatos.TipoMensajeCanal> DoDeleteList(List<SevenDatos.TipoMensajeCanal> pList, List<Tuple<string, Exception>> pValidaciones)
        {
            throw new NotSupportedException();
        }
       




        /// <summary>
        /// Updates a channel and its first condition under a row lock inside one transaction. Every
        /// path that does not throw returns the pTipoMensaje argument itself, including the path
        /// where the lock is refused, so the caller must check pValidaciones to learn whether
        /// anything was saved.
        /// </summary>
        public SevenDatos.TipoMensajeCanal ConfiguracionMensajeModificar(SevenDatos.TipoMensajeCanal pTipoMensaje, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            DbTransaction transaccion = null;
            // These two calls sit outside the try, so a failure while opening or beginning the
            // transaction propagates as-is, with no rollback and no close in finally.
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref transaccion);

            try
            {
                // Must run before any use of mAssemblyLock below.
                LoadAssemblyLock();
                // Enlists the context in the transaction begun above, so every intermediate
                // SaveChanges, including those made in the helper methods, is undone by the
                // Rollback in the catch.
                mContexto.Database.UseTransaction(transaccion);
                //Obtiene los reintentos para el bloqueo
                Int32? cantidadBloqueoReintento = null;
                ComponenteParametroGlobalEmpresaUsuario parametroEmpresaComponente = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                // pTipoMensaje must arrive with Empresa and its Instalacion set; a null in that
                // chain throws a NullReferenceException, which the catch maps to code 200.
                ParametroGlobalEmpresaUsuario parametroEmpresa = parametroEmpresaComponente.ParametroGetPorNombre(pTipoMensaje.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (parametroEmpresa != null)
                {
                    // When the parameter is missing, the retry count stays null and is passed to
                    // the lock as null; a Valor that does not convert throws an exception that
                    // none of the catch's type tests match, so it gets code 200.
                    cantidadBloqueoReintento = Convert.ToInt32(parametroEmpresa.Valor);
                }

                //validacion del timestamp
                String[] parametros = 
                {
                    "IdTipoMensajeCanal",
                };
                // parametros and valores are paired by position, so the lock is keyed on
                // IdTipoMensajeCanal with the channel's id.
                object[] valores = 
                {
                    pTipoMensaje.IdTipoMensajeCanal  
                };
                SevenDatos.TipoMensajeCanal tipomsjcanalBDD;
                // The entity is read again below with its navigation properties included before it
                // is changed.
                RetornoNegocio error = mAssemblyLock.EjecutarSentenciaLock(mContexto, parametros, valores, out tipomsjcanalBDD, cantidadBloqueoReintento, "");
                // Code 0 means the lock was obtained; any other code skips all changes.
                if (error.Codigo == 0)
                {    //Fin validacion timestamp

                    //Leemos la entidad de la tabla
                    SevenDatos.TipoMensajeCanal tipoMensajeBaseDatos = mContexto.TipoMensajeCanal
                        .Include("TipoMensaje")
                        .Include("TipoMensajeCanalCondicion")
                        .Where(m => m.IdTipoMensajeCanal == pTipoMensaje.IdTipoMensajeCanal).FirstOrDefault();

                    // Inserts any incoming condition whose Codigo is not yet stored, so a new
                    // condition exists in the table before SetTipoMensajeCanalCondicion looks it
                    // up by IdCondicion.
                    AgregarCondicionesNecesarias(pTipoMensaje.TipoMensajeCanalCondicion);

                    //Se trasladan los valores del modelo a la entidad leida del contexto
                    mContexto.Entry(tipoMensajeBaseDatos).CurrentValues.SetValues(pTipoMensaje);

                    // CurrentValues.SetValues copies scalar properties only, so the condition and
                    // its values are carried over here. If the stored row was missing, Entry(null)
                    // has already thrown an ArgumentNullException, which gets code 204.
                    tipoMensajeBaseDatos = SetTipoMensajeCanalCondicion(tipoMensajeBaseDatos, pTipoMensaje);

                    // Adds an Update entry for this entity, tagged with pPrograma, to
                    // pDiccionario.
                    CargarDatosEntidadADiccionario(tipoMensajeBaseDatos, EntidadesBase<TipoMensajeCanal>.Metodos.Update, pDiccionario, pPrograma, null);

                    // Saves the changes that are still pending; the helper methods have already
                    // saved their own steps inside the same transaction.
                    mAssemblyLock.SaveChanges(mContexto); //Save changes del TipoMensaje y Minitablas

                    // Commit makes the condition inserts, the value replacement and the channel
                    // update durable together.
                    transaccion.Commit();
                }
                else
                {
                    // The lock failure is reported with the description of its code and its
                    // exception; nothing is thrown, and the transaction is neither committed nor
                    // rolled back here.
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(error.Codigo), error.ExcepcionPsig));
                }
                
                return pTipoMensaje;
            }
            catch (Exception ex)
            {
                // Undoes every SaveChanges made since BeginTransaction.
                transaccion.Rollback();
                // The type tests below run in order, and each later match overwrites an earlier
                // code; a type that none of them match keeps 200.
                Int32 numError = 200;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    numError = 121;
                }

                if (ex is ArgumentNullException)
                {
                    numError = 204;
                }
                if (ex is NotSupportedException)
                {
                    numError = 203;
                }
                if (ex is ObjectDisposedException)
                {
                    numError = 202;
                }
                if (ex is InvalidOperationException)
                {
                    numError = 201;
                }

                // A PsigException raised inside, for example by the lock helper, keeps its own
                // code and gets the description looked up for that code, so the mapped numError
                // does not apply to it.
                if (ex is PsigException)
                {
                    PsigException pre = (PsigException)ex;
                    throw new PsigException(SevenUtilidades.ConfiguracionMensaje.GetDescripcion(pre.Codigo.ToString()), pre, pre.Codigo);
                }

                // Formats description 354 with description 434 as its argument.
                throw new PsigException(string.Format(Constantes.GetDescripcion(354), Constantes.GetDescripcion(434)), ex, numError);
            }
            finally
            {
                // Runs on every path, including after a successful commit, so the connection
                // opened at the start is always closed once the try block is entered.
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Inserts conditions by Codigo rather than by id, and iterates over a copy of the
        /// collection. Items with no Condicion are skipped. Each new condition is saved at once, so
        /// a later item with the same Codigo finds it and is not added twice; if the incoming list
        /// holds two items with a new Codigo "X", only the first is inserted.
        /// </summary>
        private void AgregarCondicionesNecesarias(ICollection<TipoMensajeCanalCondicion> collection)
        {
            foreach (SevenDatos.TipoMensajeCanalCondicion item in collection.ToList())
            {
                if (item.Condicion != null)
                {
                    if (mContexto.Condicion.Where(c => c.Codigo == item.Condicion.Codigo).FirstOrDefault() == null)
                        {
                            mContexto.Condicion.Add(item.Condicion);
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                }
            }
           
        }
        
        /// <summary>
        /// Uses only the first condition row on each side; if either side has none, First throws an
        /// InvalidOperationException, which ConfiguracionMensajeModificar maps to code 201.
        /// </summary>
        private SevenDatos.TipoMensajeCanal SetTipoMensajeCanalCondicion(SevenDatos.TipoMensajeCanal tipoMensajeBaseDatos, SevenDatos.TipoMensajeCanal modelo)
        {
            if (tipoMensajeBaseDatos.TipoMensajeCanalCondicion.First().Condicion.IdCondicion != modelo.TipoMensajeCanalCondicion.First().Condicion.IdCondicion)
            {
                Int64 idCond = modelo.TipoMensajeCanalCondicion.First().Condicion.IdCondicion;
                // Converts the id to Int32 for the lookup; an id above Int32.MaxValue throws an
                // OverflowException here, which is mapped to code 200.
                Int32 id = Int32.Parse(idCond.ToString());
                // If no stored condition has that id, the channel's condition is set to null.
                tipoMensajeBaseDatos.TipoMensajeCanalCondicion.First().Condicion = mContexto.Condicion.Where(c => c.IdCondicion == id).FirstOrDefault();
            }

            // Removes every stored value, working from a copy so the collection is not changed
            // while it is being enumerated.
            foreach (var item in tipoMensajeBaseDatos.TipoMensajeCanalCondicion.First().TipoMensajeCanalCondicionValor.ToList())
            {
                mContexto.TipoMensajeCanalCondicionValor.Remove(item);
            }

            // The deletions are saved before the new values are added, so the two steps reach the
            // database as separate batches within the transaction.
            mAssemblyLock.SaveChanges(mContexto);

            foreach (var item in modelo.TipoMensajeCanalCondicion.First().TipoMensajeCanalCondicionValor.ToList())
            {
                // Skips null and empty values but keeps whitespace; incoming values ["A", "",
                // null] add only "A".
                if (item.Valor != null && item.Valor != "")
                {
                    // Only Valor, Variable and the parent id are copied into the new row; any
                    // other field of the incoming item is not carried over.
                    tipoMensajeBaseDatos.TipoMensajeCanalCondicion.First().TipoMensajeCanalCondicionValor.Add(new TipoMensajeCanalCondicionValor { Valor = item.Valor, Variable = item.Variable, IdTipoMensajeCanalCondicion = tipoMensajeBaseDatos.TipoMensajeCanalCondicion.First().IdTipoMensajeCanalCondicion });
                }
            }
            // Returns the same tracked entity it received, now holding the new condition and
            // values.
            return tipoMensajeBaseDatos;
        }



        /// <summary>
        /// Deletes a channel by id, together with its first condition and that condition's values,
        /// under a row lock inside one transaction. The result is null on both success and lock
        /// failure, so callers learn about a failure only from pValidaciones or from an exception.
        /// </summary>
        public SevenDatos.TipoMensajeCanal DoDeleteTipoCanal(long pId, List<Tuple<string, Exception>> pValidaciones)
        {
            DbTransaction transaccion = null;
            SevenDatos.TipoMensajeCanal proveedorBaseDatos = null;
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref transaccion);

            try
            {
                LoadAssemblyLock();

                mContexto.Database.UseTransaction(transaccion);
                //Obtiene los reintentos para el bloqueo
                Int32? cantidadBloqueoReintento = null;
                ComponenteParametroGlobalEmpresaUsuario parametroEmpresaComponente = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                // The company is read through a separate query before the lock; if no channel has
                // pId, the null result throws a NullReferenceException, which is mapped to code
                // 200.
                ParametroGlobalEmpresaUsuario parametroEmpresa = parametroEmpresaComponente.ParametroGetPorNombre(GetTipoMensajeCanal(pId).Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (parametroEmpresa != null)
                {
                    cantidadBloqueoReintento = Convert.ToInt32(parametroEmpresa.Valor);
                }


                String[] parametros = 
                {
                    "IdTipoMensajeCanal",
                };
                object[] valores = 
                {
                    pId 
                };
                SevenDatos.TipoMensajeCanal tipoMensajeCanalBdd;
                RetornoNegocio error = mAssemblyLock.EjecutarSentenciaLock(mContexto, parametros, valores, out tipoMensajeCanalBdd, cantidadBloqueoReintento, "");
                if (error.Codigo == 0)
                {
                // Reloads the channel by key through the context, so its navigation properties can
                // be loaded from the same context.
                tipoMensajeCanalBdd = mContexto.TipoMensajeCanal.Find(pId);

                                // lstx only fixes the number of passes; each pass removes the
                                // first element of a fresh snapshot of the navigation collection.
                                List<TipoMensajeCanalCondicionValor> lstx = new List<TipoMensajeCanalCondicionValor>(tipoMensajeCanalBdd.TipoMensajeCanalCondicion.First().TipoMensajeCanalCondicionValor.ToList());
                                for (int i = 0; i < lstx.Count; i++)
                                {
                                    mContexto.TipoMensajeCanalCondicionValor.Remove(tipoMensajeCanalBdd.TipoMensajeCanalCondicion.First().TipoMensajeCanalCondicionValor.ToList()[0]);
                                }
                                // Children are deleted before their parents, values first, then
                                // the condition, then the channel, saving after each step so no
                                // remaining row still refers to a parent being deleted.
                                mAssemblyLock.SaveChanges(mContexto);

                                // Only the first condition row of the channel is removed.
                                mContexto.TipoMensajeCanalCondicion.Remove(tipoMensajeCanalBdd.TipoMensajeCanalCondicion.First());
                                mAssemblyLock.SaveChanges(mContexto);

                                mContexto.TipoMensajeCanal.Remove(tipoMensajeCanalBdd);
                                mAssemblyLock.SaveChanges(mContexto);
                                // Commit makes all three deletions durable together.
                                transaccion.Commit();
                }
                else
                {
                    // Adds the lock failure to pValidaciones and returns without deleting
                    // anything.
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(error.Codigo), error.ExcepcionPsig));
                    return proveedorBaseDatos;
                }

                return proveedorBaseDatos;
            }
            catch (Exception ex)
            {
                // Unlike the update, this catch has no PsigException branch, so a PsigException
                // raised inside, for example by the lock helper, is wrapped with description 355
                // and gets code 200.
                transaccion.Rollback();
                Int32 numError = 200;

                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    numError = 121;
                }

                if (ex is ArgumentNullException)
                {
                    numError = 204;
                }
                if (ex is NotSupportedException)
                {
                    numError = 203;
                }
                if (ex is ObjectDisposedException)
                {
                    numError = 202;
                }
                if (ex is InvalidOperationException)
                {
                    numError = 201;
                }

                throw new PsigException(string.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(400)), ex, numError);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Adds and saves the channel without its own connection handling or transaction, and
        /// returns the same object it received. InsertActivacionSinLink is accepted but not read
        /// here.
        /// </summary>
        protected override SevenDatos.TipoMensajeCanal DoInsert(SevenDatos.TipoMensajeCanal pObjeto, List<Tuple<string, Exception>> pValidaciones, Boolean InsertActivacionSinLink = false)
        {
            try
            {
                LoadAssemblyLock();
                mContexto.TipoMensajeCanal.Add(pObjeto);
                mAssemblyLock.SaveChanges(mContexto);
                return pObjeto;
            }
            catch (PsigException prex)
            {
                throw new PsigException(SevenUtilidades.ConfiguracionMensaje.GetDescripcion(prex.Codigo.ToString()), prex, prex.Codigo);
            }
            catch (Exception ex)
            {
                // Uses the same ordered type tests as the update, where a later match overwrites
                // an earlier code.
                Int32 numError = 200;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    numError = 121;
                }

                if (ex is ArgumentNullException)
                {
                    numError = 204;
                }
                if (ex is NotSupportedException)
                {
                    numError = 203;
                }
                if (ex is ObjectDisposedException)
                {
                    numError = 202;
                }
                if (ex is InvalidOperationException)
                {
                    numError = 201;
                }
                // Formats description 353 with description 400 as its argument.
                throw new PsigException(string.Format(Constantes.GetDescripcion(353), Constantes.GetDescripcion(400)), ex, numError);
            }
        }


        protected override SevenDatos.TipoMensajeCanal DoUpdate(SevenDatos.TipoMensajeCanal pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            // Acts only when pContante equals "Entidad", the value of both ConstantesComponente
            // subclasses' Entidad field; any other value returns null and updates nothing.
            if (pContante == ConstantesComponenteMensajeGenerado.Entidad)
            {
                // The program name passed here tags the change entries added to pDiccionario.
                return ConfiguracionMensajeModificar(pObjeto, pValidaciones, pDiccionario, "Modificación Configuración Mensaje");
            }
            return null;
        }
          // Validaciones

        public Boolean ExisteTipoMensajeCanal(int p)
        {
            // Returns true when a channel with that IdTipoMensajeCanal exists and false otherwise;
            // query errors are wrapped in the same way as in the other read methods.
            try
            {
                return mContexto.TipoMensajeCanal.Where(u => u.IdTipoMensajeCanal == p).FirstOrDefault() != null ? true : false;
            }
            catch (ArgumentNullException nullex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), nullex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 200);
            }
        }

        public string GetPkTipoMensajeCanal(SevenDatos.TipoMensajeCanal pTipoMensajeCanal)
        {
            // The entity must be tracked by this context, because GetObjectStateEntry throws an
            // InvalidOperationException for an untracked object, and this method does not wrap
            // that exception.
            return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pTipoMensajeCanal));
        }
       
    }
}
