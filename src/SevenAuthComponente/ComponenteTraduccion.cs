/*
 * Stores and looks up Traduccion rows, each the text for a Codigo in a Cultura, through the
 * inherited context mContexto. GetLiteral resolves literals that start with "#" against the table,
 * and the query helpers return single rows, yes/no checks or deferred, filtered queries. Insert
 * and delete save straight through the context. An update goes from DoUpdate to
 * TraduccionModificar, which locks the row inside a transaction before overwriting it.
 * CleanTraducciones empties the table with raw SQL and CargarTraducciones refills it one row at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Linq;
using GenericClases;
using SevenAuthComponente;
using SevenDatos;
using SevenUtilidades;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;

namespace SevenAuthComponente
{
    public class ComponenteTraduccion : EntidadesBase<Traduccion>, IDisposable
    {
        public ComponenteTraduccion(string pConnectionString):base(pConnectionString)
        {
        }
        
        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Only a literal starting with "#" is translated: "#Saludo" with culture "es" looks up
        /// Codigo "Saludo" for Cultura "es" and returns its Descripcion. A null or whitespace
        /// literal, a literal without "#", or a code with no row for that culture comes back
        /// unchanged, "#" included. This method has no try/catch, so database errors reach the
        /// caller unwrapped.
        /// </summary>
        public string GetLiteral(string pLiteral, string pCultura)
        {
            if (!string.IsNullOrWhiteSpace(pLiteral))
            {
                if (pLiteral.Substring(0, 1) == "#")
                {
                    // Drops only the leading "#"; a literal of just "#" looks up an empty code.
                    string codigoTraduccion = pLiteral.Substring(1, pLiteral.Length - 1);
                    var traduccion =
                        mContexto.Traduccion.Where(tr => tr.Codigo == codigoTraduccion && tr.Cultura == pCultura)
                            .FirstOrDefault();
                    if (traduccion != null)
                        return traduccion.Descripcion;
                    else
                        return pLiteral;
                }
                else
                    return pLiteral;
            }
            else
                return pLiteral;
        }
        
        /// <summary>
        /// Removes and saves at once, with no row lock or explicit transaction. Remove needs
        /// pObjeto to be tracked by mContexto; otherwise Entity Framework throws and the generic
        /// code is used.
        /// </summary>
        protected override Traduccion DoDelete(Traduccion pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            try
            {
                mContexto.Traduccion.Remove(pObjeto);

                /* Se llama a SaveChanges */
                mContexto.SaveChanges();

                return pObjeto;

            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_EXCEPTION), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }

        }

        /// <summary>
        /// All removals are queued first and applied by one SaveChanges. An empty list saves
        /// nothing and is returned as is; a null list makes the foreach throw, which is reported
        /// with the generic code.
        /// </summary>
        protected override List<Traduccion> DoDeleteList(List<Traduccion> pListObjects, List<Tuple<string, Exception>> pValidaciones)
        {
            try
            {
                foreach (var obj in pListObjects)
                {
                    mContexto.Traduccion.Remove(obj);
                }
                mContexto.SaveChanges();

                return pListObjects;

            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_EXCEPTION), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }
        }

        /// <summary>
        /// Adds the translation and saves at once, with no row lock or transaction, and returns the
        /// saved object.
        /// </summary>
        protected override Traduccion DoInsert(Traduccion pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            try
            {
                mContexto.Traduccion.Add(pObjeto);

                /* Se llama a SaveChanges */
                mContexto.SaveChanges();

                return pObjeto;

            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_EXCEPTION), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }
        }

        /// <summary>
        /// Only the value "Entidad" in pContante leads to an update; any other value returns null
        /// and changes nothing. A PsigException from TraduccionModificar is not rethrown as is: it
        /// lands in one of the catches below and is wrapped again, with the original as inner
        /// exception.
        /// </summary>
        protected override Traduccion DoUpdate(Traduccion pObjeto, string pContante, 
            List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            
            try
            {
                /* Si nos llega el parametro Entidad significa que quiere actualizar la entidad de traduccion, sino retornamos null */
                if (pContante == "Entidad")
                {
                        return TraduccionModificar(pObjeto, pValidaciones, pDiccionario);
                }
                else
                {
                    return null;
                }

            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_EXCEPTION), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }
        }

        /// <summary>
        /// Locks the stored row by IdTraduccion inside a transaction, with a null lock attempt
        /// count, copies trad onto it without any row-version check, records the change and
        /// commits. Returns trad whether or not the lock succeeded; a failed lock only adds an
        /// entry to pValidaciones and saves nothing.
        /// </summary>
        private Traduccion TraduccionModificar(Traduccion trad, List<Tuple<string, Exception>> pValidaciones,
            List<ModificacionesEntidades> pDiccionario)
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


                Traduccion qrNegocio;
                var rNVerParametro = mAssemblyLock.EjecutarSentenciaLock(mContexto, new [] { "IdTraduccion" }, new object[] { trad.IdTraduccion },
                    out qrNegocio, null);

                if (rNVerParametro.Codigo == (int)UtilesGenerales.Constantes.Errores.Error_Ninguno)
                {
                    mContexto.Traduccion.Attach(qrNegocio);

                    // Copies trad's scalar values onto the locked entity, so the caller's object
                    // decides the whole stored row.
                    mContexto.Entry(qrNegocio).CurrentValues.SetValues(trad);

                    CargarDatosEntidadADiccionario(qrNegocio, Metodos.Update, pDiccionario, "Modificar Traducción");

                    /* Se llama a SaveChanges */
                    try
                    {
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex)
                    {
                        // The save error gets the ConstantesTraduccion description for its code
                        // and then goes to the PsigException catch, which rolls back.
                        throw new PsigException(SevenUtilidades.Constantes.ConstantesTraduccion.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                    }

                        Transaccion.Commit();
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(rNVerParametro.Codigo), rNVerParametro.ExcepcionPsig));
                }

                return trad;
            }
            catch (PsigException ex)
            {
                // Rolls back and rethrows without wrapping, so the code and message set above are
                // kept.
                Transaccion.Rollback();
                
                throw ex;
            }
            catch (Exception ex)
            {
                /* Si algo fallo deshago los cambios */
                Transaccion.Rollback();
                // The type checks run in order and a later match replaces an earlier one; the
                // message is just the description of the chosen code.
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


                throw new PsigException(Constantes.GetDescripcion(codConstante), ex, codConstante);

            }
            finally
            {
                /* Libero la conexion dentro del objeto contexto */
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// A null filter returns every translation. Any other filter, an empty string included, is
        /// lower-cased and matched against the lower-cased Codigo, so case is ignored. Rows are
        /// ordered by the upper-cased Codigo, with IdTraduccion deciding the order among rows that
        /// share a code.
        /// </summary>
        public IQueryable<Traduccion> TraduccionesGetAll(string pFiltroBusqueda = null)
        {
            try
            {
                if (pFiltroBusqueda == null)
                {
                    var traducciones = from a in mContexto.Traduccion
                                       orderby a.Codigo.ToUpper(), a.IdTraduccion
                                       select a;
                    return traducciones;
                }
                else
                {
                
                string filtroBusqueda = pFiltroBusqueda.ToLower();

                var traducciones = from a in mContexto.Traduccion
                                   where a.Codigo.ToLower().Contains(filtroBusqueda)
                                   orderby a.Codigo.ToUpper(), a.IdTraduccion
                                   select a;
                return traducciones;
                }

            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_EXCEPTION), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }
        }

        /// <summary>
        /// Returns the first row for the culture and code, or null; the parameters come culture
        /// first, the reverse of ExisteTraduccion.
        /// </summary>
        public Traduccion GetTraduccion(string pCultura, string pCodigo)
        {
            try
            {
                return mContexto.Traduccion.Where(x => x.Cultura == pCultura && x.Codigo == pCodigo).FirstOrDefault();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_EXCEPTION), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }
        }

        public bool ExisteTraduccion(string pCodigo, string pCultura)
        {
            try
            {
                // True when at least one row has this code and culture.
                return mContexto.Traduccion.Where(x => x.Codigo == pCodigo && x.Cultura == pCultura).FirstOrDefault() != null;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_EXCEPTION), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }
        }

        /// <summary>
        /// True only when a stored row matches trad on Codigo, Cultura, Descripcion and
        /// TipoTraduccion; an existing code and culture with a different Descripcion gives false.
        /// </summary>
        public bool EsIgual(Traduccion trad)
        {
            try
            {
                return mContexto.Traduccion.Where(x => x.Codigo == trad.Codigo && x.Cultura == trad.Cultura && x.Descripcion == trad.Descripcion && x.TipoTraduccion == trad.TipoTraduccion).FirstOrDefault() != null;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_EXCEPTION), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }
        }

        public bool CleanTraducciones()
        {
            try
            {
                // TRUNCATE runs directly in the database and removes every row outside change
                // tracking; entities already loaded into mContexto stay in memory.
                mContexto.Database.ExecuteSqlCommand("TRUNCATE TABLE [Traduccion]");
                return true;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_EXCEPTION), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }
        }

        /// <summary>
        /// Saves each item with its own SaveChanges, so a failure partway leaves the earlier items
        /// stored. The result reflects only the last item, and an empty list returns true.
        /// </summary>
        public bool CargarTraducciones(List<Traduccion> lista)
        {
            try
            {
                bool result = true;
                foreach (var traduccion in lista)
                {
                    result = CargarTraduccion(traduccion) != null;
                }
                return result;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_EXCEPTION), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }
        }

        private Traduccion CargarTraduccion(Traduccion trad)
        {
            // DbSet.Add returns the entity it was given, so the result is trad itself, saved by
            // the next line.
            var eTrad = mContexto.Traduccion.Add(trad);
            mContexto.SaveChanges();
            return eTrad;
        }

        /// <summary>
        /// Exact match on Codigo with no ordering; the query runs only when the caller enumerates
        /// it.
        /// </summary>
        public IQueryable<Traduccion> GetTraduccionesPorCodigo(string pFiltroBusqueda = null)
        {
            try
            {
                var consulta = from x in mContexto.Traduccion
                               where x.Codigo == pFiltroBusqueda
                               select x;

                return consulta;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION), ex, Constantes.CODIGO_GENERICO_ARGUMENTNULLEXCEPTION);

            }
            catch (Exception ex)
            {

                throw new PsigException(Constantes.GetDescripcion(Constantes.CODIGO_GENERICO_EXCEPTION), ex, Constantes.CODIGO_GENERICO_EXCEPTION);

            }
        }
    }
}
