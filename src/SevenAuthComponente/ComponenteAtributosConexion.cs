/*
 * Reads, inserts, updates and deletes AtributosConexion rows through the Entity Framework context
 * mContexto inherited from EntidadesBase, and turns failures into PsigException carrying a numeric
 * code. The read methods query mContexto directly. Insert, update and delete override the base
 * class's Do hooks and save through mAssemblyLock after calling LoadAssemblyLock. Update and
 * delete also open the connection and begin a transaction. They then lock the row by
 * IdAtributoConexion, and change it only when the lock returns code 0; otherwise they add the
 * lock's failure to pValidaciones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using UtilesGenerales.Excepciones;
using SevenUtilidades;
using UtilesEF;
using System.Data.Common;
using UtilesGenerales;
using GenericClases;
using System.Data.Entity.Core;
using System.Data.Entity.Infrastructure;
using PsigInterfaces;


namespace SevenAuthComponente
{
    /// <summary>
    /// Data component for AtributosConexion; its members depend on mContexto and mAssemblyLock from
    /// EntidadesBase.
    /// </summary>
    public class ComponenteAtributosConexion : EntidadesBase<AtributosConexion>, IDisposable
    {
        /// <summary>
        /// The connection string goes unchanged to EntidadesBase, which owns the context.
        /// </summary>
        public ComponenteAtributosConexion(string pConnectionString)
           : base(pConnectionString)
        { }


        /// <summary>
        /// Returns just the Nombre column of every row, in database order; both failure branches
        /// use description 351 and differ only in code, 204 for a null argument and 200 otherwise.
        /// </summary>
        public List<string> AtributosConexionGetAllNombre()
        {
            try
            {
                // ToList runs the query inside the try, so database errors are caught and wrapped
                // here.
                var listAtributos = (from a in mContexto.AtributosConexion select a.Nombre).ToList();
                return listAtributos;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(351), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(351), ex, 200);
            }
        }

            /// <summary>
            /// Looks up one row by primary key and returns null when no row matches.
            /// </summary>
            public AtributosConexion AtributosConexionGet(long pIdAtributosConexion)
            {
                try
                {
                    var logActual = (from c in mContexto.AtributosConexion where (c.IdAtributoConexion == pIdAtributosConexion) select c).FirstOrDefault();
                    return logActual;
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
            /// Looks up by Nombre with no ordering, so if several rows share a name, whichever the
            /// database returns first wins; null means no match.
            /// </summary>
            public AtributosConexion AtributosConexionGet(string pNombreAtributo)
            {
                try
                {
                    var logActual = (from c in mContexto.AtributosConexion where (c.Nombre == pNombreAtributo) select c).FirstOrDefault();
                    return logActual;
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
            /// Takes an int although the other lookup takes a long; the int widens implicitly in
            /// the comparison.
            /// </summary>
            public bool AtributoConexionExiste(int pId)
            {
                try
                {
                    // Maps a missing row to 0 and a found row to 1, so the method returns true
                    // only when a row with pId exists.
                    var logActual = (from c in mContexto.AtributosConexion where (c.IdAtributoConexion == pId) select c).FirstOrDefault() == null ? 0 : 1;
                    return logActual == 1;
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
            /// Orders by IdAtributoConexion and then Nombre. The query is returned without being
            /// run, so errors raised when the caller enumerates it are not wrapped by these catch
            /// blocks.
            /// </summary>
            public System.Linq.IQueryable<AtributosConexion> AtributosConexionGetAll()
            {
                try
                {
                    var result = from a in mContexto.AtributosConexion orderby a.IdAtributoConexion, a.Nombre select a;
                    return result;
                }
                catch (ArgumentNullException ex)
                {
                    throw new PsigException(Constantes.GetDescripcion(351), ex, 204);
                }
                catch (Exception ex)
                {
                    throw new PsigException(Constantes.GetDescripcion(351), ex, 200);
                }
            }

            #region Metodos Generales

            /// <summary>
            /// Adds pObjeto and saves it. A concurrency conflict becomes code 121, a null argument
            /// 204, any other non-Psig error 200.
            /// </summary>
            protected override AtributosConexion DoInsert(AtributosConexion pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
            {
                try
                {
                    // Runs before mAssemblyLock is used for saving below.
                    LoadAssemblyLock();

                    mContexto.AtributosConexion.Add(pObjeto);

                    try
                    {
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex)
                    {
                        // The save's PsigException is rewrapped with the text that
                        // ConstantesAtributosConexion gives for the same code, so the code is kept
                        // and the message becomes entity-specific.
                        throw new PsigException(SevenUtilidades.ConstantesAtributosConexion.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                    }

                    // Returns the same instance that was added, so any values the save writes back
                    // onto it are visible to the caller.
                    return pObjeto;
                }
                catch (ArgumentNullException ex)
                {
                    throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
                }
                catch (OptimisticConcurrencyException ex)
                {
                    int codEx = 121;
                    throw new PsigException(Constantes.GetDescripcion(codEx), ex, codEx);
                }
                catch (PsigException ex)
                {
                    throw ex;
                }
                catch (Exception ex)
                {
                    throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
                }
            }

            /// <summary>
            /// Replaces a stored row with pObjeto's values inside a transaction. The change is
            /// applied only if the lock on IdAtributoConexion succeeds.
            /// </summary>
            protected override AtributosConexion DoUpdate(AtributosConexion pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<UtilesLogEntidad.ModificacionesEntidades> pDiccionario)
            {
                DbTransaction transaction = null;
                UtilesConexion.OpenConnection(mContexto);
                UtilesConexion.BeginTransaction(mContexto, ref transaction);

                try
                {
                    LoadAssemblyLock();

                    // Binds the context to the transaction begun above, so the lock statement and
                    // SaveChanges share it and commit or roll back together.
                    mContexto.Database.UseTransaction(transaction);
                    string[] xFieldsName = new string[]
                    {
                        "IdAtributoConexion"
                    };
                    object[] xValoresFields = new object[]
                    {
                        pObjeto.IdAtributoConexion
                    };

                    AtributosConexion objConcurrencia;
                    // Locks the row whose IdAtributoConexion matches pObjeto, using the parallel
                    // name and value arrays, and outputs the stored entity; Codigo 0 means the
                    // lock succeeded.
                    RetornoNegocio retExitoso = mAssemblyLock.EjecutarSentenciaLock(mContexto, xFieldsName, xValoresFields, out objConcurrencia);
                    if (retExitoso.Codigo == 0)
                    {
                        // Attaching the locked copy and copying pObjeto's values onto it by
                        // property name makes the tracked entity the one read under the lock.
                        mContexto.AtributosConexion.Attach(objConcurrencia);
                        mContexto.Entry(objConcurrencia).CurrentValues.SetValues(pObjeto);                       

                        // Records the update in pDiccionario under the description "Modificación
                        // de Atributos de Conexión".
                        CargarDatosEntidadADiccionario(objConcurrencia, EntidadesBase<AtributosConexion>.Metodos.Update, pDiccionario, "Modificación de Atributos de Conexión", null);

                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException ex)
                        {
                            throw new PsigException(ConstantesAtributosConexion.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }

                        // Commit happens only after a successful save, so a failed save leaves
                        // nothing committed.
                        transaction.Commit();
                    }
                    else
                    {
                        // A failed lock is not thrown; it is added to pValidaciones, and pObjeto
                        // is still returned.
                        pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retExitoso.Codigo), retExitoso.ExcepcionPsig));
                    }

                    return pObjeto;
                }
                catch (Exception ex)
                {
                    // Any exception rolls back the transaction before its code is chosen.
                    transaction.Rollback();
                    // Later checks override earlier ones. For example, an ObjectDisposedException
                    // is also an InvalidOperationException, so it gets 202 and then ends with 201.
                    int codEx = 200;
                    if (ex is OptimisticConcurrencyException)
                        codEx = 121;
                    if (ex is ArgumentNullException)
                        codEx = 204;
                    if (ex is NotSupportedException)
                        codEx = 203;
                    if (ex is ObjectDisposedException)
                        codEx = 202;
                    if (ex is InvalidOperationException)
                        codEx = 201;
                    // PsigException passes through with its own code and message; any other error
                    // is wrapped with description 354 formatted with description 419 as its
                    // argument.
                    if (ex is PsigException)
                        throw ex;
                    else
                        throw new PsigException(String.Format(Constantes.GetDescripcion(354), Constantes.GetDescripcion(419)), ex, codEx);
                }
                finally
                {
                    // Runs on every path, closing the connection opened at the start of the
                    // method.
                    mContexto.Database.Connection.Close();
                }
            }

            /// <summary>
            /// Deletes the stored row matching pObjeto's key under a row lock inside a transaction.
            /// Returns pObjeto when the lock succeeded and null when it did not.
            /// </summary>
            protected override AtributosConexion DoDelete(AtributosConexion pObjeto, List<Tuple<string, Exception>> pValidaciones)
            {
                DbTransaction transaction = null;
                AtributosConexion objEliminado = null;
                UtilesConexion.OpenConnection(mContexto);
                UtilesConexion.BeginTransaction(mContexto, ref transaction);
                try
                {
                    LoadAssemblyLock();

                    mContexto.Database.UseTransaction(transaction);
                    string[] xFieldsName = new string[]
                    {
                        "IdAtributoConexion"
                    };
                    object[] xValoresFields = new object[]
                    {
                        pObjeto.IdAtributoConexion
                    };

                    AtributosConexion objConcurrencia;
                    RetornoNegocio retExitoso = mAssemblyLock.EjecutarSentenciaLock(mContexto, xFieldsName, xValoresFields, out objConcurrencia);
                    if (retExitoso.Codigo == 0)
                    {
                        objEliminado = pObjeto;
                        // Detaching pObjeto avoids tracking two instances with the same key once
                        // the locked copy is attached below.
                        mContexto.Entry(objEliminado).State = System.Data.Entity.EntityState.Detached;
                        mContexto.AtributosConexion.Attach(objConcurrencia);
                        mContexto.AtributosConexion.Remove(objConcurrencia);

                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);
                        }

                        catch (PsigException ex)
                        {
                            // Code 313 gets a fixed message saying the attribute is used by some
                            // company and cannot be deleted; other codes get description 355
                            // formatted with 419, keeping the original code.
                            if (ex.Codigo == 313)
                            {
                                String er = "Este atributo de conexión está siendo utilizado en alguna empresa. No puede ser borrardo.";
                                throw new PsigException(er, ex, ex.Codigo);
                            }
                            else
                                throw new PsigException(String.Format (Constantes.GetDescripcion(355), Constantes.GetDescripcion(419)), ex, ex.Codigo);                            
                        }

                        transaction.Commit();
                    }
                    else
                    {
                        // As in DoUpdate, a failed lock is reported through pValidaciones and
                        // objEliminado stays null.
                        pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retExitoso.Codigo), retExitoso.ExcepcionPsig));
                    }

                    return objEliminado;
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    int codEx = 200;
                    if (ex is OptimisticConcurrencyException)
                        codEx = 121;
                    if (ex is ArgumentNullException)
                        codEx = 204;
                    if (ex is NotSupportedException)
                        codEx = 203;
                    if (ex is ObjectDisposedException)
                        codEx = 202;
                    if (ex is InvalidOperationException)
                        codEx = 201;
                    // Unlike DoUpdate, a PsigException is wrapped again here, keeping its code and
                    // message, so the caller sees a new PsigException whose inner exception is the
                    // original.
                    if (ex is PsigException)
                        codEx = ((PsigException)ex).Codigo;
                    String msg = "";
                    if (ex is PsigException)
                        msg = ((PsigException)ex).Message;
                    else
                        msg = String.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(419));
                    // Non-Psig errors get the mapped code with description 355 formatted with 419,
                    // e.g. an InvalidOperationException gives code 201.
                    throw new PsigException(msg, ex, codEx);
                }
                finally
                {
                    // Closes the connection on every path, including after commit or rollback.
                    mContexto.Database.Connection.Close();
                }
            }

            /// <summary>
            /// Deleting a list is not offered by this component; every call throws
            /// NotSupportedException.
            /// </summary>
            protected override List<AtributosConexion> DoDeleteList(List<AtributosConexion> pList, List<Tuple<string, Exception>> pValidaciones)
            {
                throw new NotSupportedException();
            }

            public override void Dispose()
            {
                base.Dispose();
            }

            public void AtributoConexionDelete(string Nombre)
            {

            }

            #endregion
            
            /// <summary>
            /// Gets the context's state entry for pAtributoConexion, then turns its key into a
            /// string with UtilesEF.GetEntityKeys. The entity must be tracked by mContexto, or
            /// GetObjectStateEntry throws InvalidOperationException.
            /// </summary>
            public string GetPkAtributoConexion(AtributosConexion pAtributoConexion)
            {
                return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)this.mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pAtributoConexion));
                    
            }

        

        
    }

    /// <summary>
    /// Adds the Entidad name to the ConstantesComponente constants.
    /// </summary>
    public class ConstantesComponenteAtributosConexion:ConstantesComponente
    {
        
        public const string Entidad = "Entidad";
    }
}
