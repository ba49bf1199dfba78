/*
 * Wraps a SevenAuthEntities context for entity handlers of type T. It stores the context, the
 * connection string and a "type,assembly" class name that is used to load an IGestorMotor. The
 * public Insert, Update, Delete and DeleteList methods run a fixed pipeline: a Before hook, then a
 * Do step, then an After hook. The shared pValidaciones list decides whether each later step runs,
 * and any entry in it stops the pipeline. The After hooks pass each logged change to Notificacion.
 * mAssemblyLock must be loaded through LoadAssemblyLock or LoadAssemblyLockDeXml before
 * BorrarPermisosExplotados or BorrarPermisosExplotados1 can save.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using PsigInterfaces;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using Interfaces;
using UtilesLogEntidad;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using UtilesEF;
using SevenDatos;
using System.Linq;
using System.Data.Entity.Core.Objects;
#endregion  //UsingCodeAreaComponente

namespace SevenAuthComponente
{
    /// <summary>
    /// Clase base de todas las entidades de este componente
    /// </summary>
    public abstract class EntidadesBase<T> : IDisposable
    {
        #region Atributos

        public Usuario Usuario;
        /// <summary>
        /// Dispose disposes this context whether a constructor built it or received it, so a
        /// context shared with other code must not be used after this handler is disposed.
        /// </summary>
        protected SevenAuthEntities mContexto;
        protected string mFullClassNameMotorBD;
        /// <summary>
        /// BorrarPermisosExplotados opens its own separate context from this string, so it must
        /// match the database behind mContexto.
        /// </summary>
        protected string mConnectionString;
        protected IGestorMotor mAssemblyLock; //Este atributo es el dynamic proxy del IGestorMotor

        #endregion //Atributos

        #region NotificacionEntidad

        /// <summary>
        /// Every After hook dereferences this for each log entry, so it must be set before any
        /// insert, update or delete that produces log entries.
        /// </summary>
        public INotificacionEntidad Notificacion { get; set; }

        #endregion //NotificacionEntidad

        #region Constructores
        /// <summary>
        /// A null context fails when its connection string is read, and the failure is rethrown as
        /// a PeltezoException with code 200. mFullClassNameMotorBD stays null, so LoadAssemblyLock
        /// will fall back to the application-level value.
        /// </summary>
        public EntidadesBase(SevenAuthEntities pContext)
        {
            try
            {
                this.mContexto = pContext;
                this.mConnectionString = pContext.Database.Connection.ConnectionString;
            }
            catch (Exception ex)
            {
                throw new PeltezoException(Constantes.GetDescripcion(362), ex, 200);
            }
        }

        public EntidadesBase(string pConnectionString, string pFullClassNameMotorBD)
        {
            mFullClassNameMotorBD = pFullClassNameMotorBD;
            mConnectionString = pConnectionString;

            // The fields are assigned before the context is built, so they keep their values even
            // if CrearContexto throws.
            CrearContexto(pConnectionString);
        }

        /// <summary>
        /// Nothing here checks that pConnectionString matches pContext's own connection.
        /// </summary>
        public EntidadesBase(SevenAuthEntities pContext, string pConnectionString, string pFullClassNameMotorBD)
        {
            mFullClassNameMotorBD = pFullClassNameMotorBD;
            mConnectionString = pConnectionString;
            mContexto = pContext;
        }

        public EntidadesBase(string pConnectionString)
        {
            // The context is created first, so if creation fails nothing is stored in
            // mConnectionString.
            CrearContexto(pConnectionString);

            mConnectionString = pConnectionString;
        }

        /// <summary>
        /// Replaces mContexto with a new context, and wraps any failure in a PeltezoException with
        /// code 200.
        /// </summary>
        internal void CrearContexto(string pStringConnection)
        {
            try
            {
                mContexto = SevenAuthEntities.GetSevenAuthEntities(pStringConnection);
                // This timeout applies to every command issued through this context.
                this.mContexto.Database.CommandTimeout = 2147483;
            }
            catch (Exception ex)
            {
                throw new PeltezoException(Constantes.GetDescripcion(362), ex, 200);
            }
        }

        protected void LoadAssemblyLockDeXml()
        {
            try
            {
                // The string is split only at the first comma, so the assembly part may contain
                // more commas. For "Ns.Gestor,NsAsm" the parts are "Ns.Gestor" and "NsAsm". With
                // no comma, vParts has one element and vParts[1] throws; that failure is wrapped
                // below with code 151, just like a null field.
                String[] vParts = this.mFullClassNameMotorBD.Split(new char[] { ',' }, 2);
                Assembly vAssembly = Assembly.Load(vParts[1]);
                // GetType returns null for an unknown type name, and CreateInstance then throws.
                // The catch reports that failure with code 151.
                Type vClassType = vAssembly.GetType(vParts[0]);
                this.mAssemblyLock = (IGestorMotor)Activator.CreateInstance(vClassType);
            }
            catch (Exception vEx)
            {
                throw new PeltezoException(String.Format(Constantes.GetDescripcion(363), "'ManejadorMotor.'"), vEx, 151);
            }
        }

        /// <summary>
        /// Resolves the class name and builds the IGestorMotor through UtilesGral.CreateInstance.
        /// Exceptions from that call are not wrapped here.
        /// </summary>
        protected void LoadAssemblyLock()
        {
            String vLockMotorBD = mFullClassNameMotorBD;//La cadena del componente ManejadorMotor.mFullClassNameMotorBD
            // Only null triggers the fallback, which reads HttpContext.Current and therefore needs
            // an active web request. An empty field skips the fallback and fails the whitespace
            // check with code 152.
            if (vLockMotorBD == null)
            {
                vLockMotorBD = (String)HttpContext.Current.Application["LockMotorBD"];
            }
            if (String.IsNullOrWhiteSpace(vLockMotorBD))
                throw new PeltezoException(String.Format(Constantes.GetDescripcion(363), "'ManejadorMotor'"), 152);
            // The fallback value is used only for this call and is not written back into
            // mFullClassNameMotorBD.
            this.mAssemblyLock = (IGestorMotor)UtilesGral.CreateInstance(vLockMotorBD);
        }
        
        /// <summary>
        /// Copies the application-level value into the field, so LoadAssemblyLockDeXml can use it
        /// later. A field that is already set is left as it is.
        /// </summary>
        protected void LoadFullClassNameMotorBD()
        {
            if (mFullClassNameMotorBD == null)
            {
                mFullClassNameMotorBD = (String)HttpContext.Current.Application["LockMotorBD"];
            }
        }

        #endregion //Constructores

        #region IDisposable
        public virtual void Dispose()
        {
            //Dispose cierra la conexión, si es el caso
            this.mContexto.Dispose();
        }
        #endregion

        #region UtilesEntityFramework

        public void AbrirConexion()
        {
            UtilesConexion.OpenConnection(mContexto);
        }
        public void CerrarConexion()
        {
            UtilesConexion.CloseConnection(mContexto);
        }
        /// <summary>
        /// Builds an EntityKey from the set name and the key values of the entity, then looks for
        /// an entry already tracked under that key. On return, entity refers to an instance the
        /// context tracks, so attaching a second object with the same key is avoided.
        /// </summary>
        public void AttachToOrGet<U>(string entitySetName, ref U entity)
        {
            ObjectStateEntry entry;
            Boolean needIt = false;
            ObjectContext vObjectContext = ((IObjectContextAdapter)mContexto).ObjectContext;
            if (vObjectContext.ObjectStateManager.TryGetObjectStateEntry(vObjectContext.CreateEntityKey(entitySetName, entity), out entry))
            {
                needIt = (entry.State == System.Data.Entity.EntityState.Detached);
                // The ref argument is swapped for the tracked instance, so any values in the
                // caller's object are dropped in favour of the tracked one.
                entity = (U)entry.Entity;
            }
            else
            {
                needIt = true;
            }

            if (needIt)
            {
                // Attaching happens when no entry exists, or when the found entry is Detached.
                vObjectContext.AttachTo(entitySetName, entity);
            }
        }

        /// <summary>
        /// After this call the context stops tracking pObjeto, so its pending changes are not
        /// saved.
        /// </summary>
        public void Detach<U>(U pObjeto) where U : class
        {
            mContexto.Entry<U>(pObjeto).State = System.Data.Entity.EntityState.Detached;
        }
        #endregion


        #region Actions Asociadas a BD
        

        /// <summary>
        /// CargarDatosEntidadADiccionario maps each value to the UtilesEF.Metodos value of the same
        /// name.
        /// </summary>
        public enum Metodos { Insert, Update, Delete };

        /// <summary>
        /// Subclasses must override this, because the base throws NotSupportedException. The flag
        /// is true only when InsertActivacionSinLink calls it.
        /// </summary>
        protected virtual T DoInsert(T pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false) { throw new NotSupportedException(); }
        /// <summary>
        /// Matches Insert, except that DoInsert receives true as its third argument.
        /// </summary>
        public T InsertActivacionSinLink(T pObjeto, List<Tuple<string, Exception>> pValidaciones, string pPrograma, long? pIdUsuario = null)
        {
            BeforeInsert(pObjeto, pValidaciones);
            if (pValidaciones.Count == 0)
            {
                T vObjeto = DoInsert(pObjeto, pValidaciones, true);

                if (pValidaciones.Count == 0)
                {
                    List<ModificacionesEntidades> ListLog = new List<ModificacionesEntidades>();
                    // Logs the object returned by DoInsert, not the argument, so values the insert
                    // assigned are what gets logged.
                    AfterInsert(vObjeto, ListLog, pPrograma, pIdUsuario);

                }

                // The object is returned even when DoInsert added validations. In that case
                // AfterInsert is skipped, so nothing is logged or notified.
                return vObjeto;
            }
            else
                return default(T);
        }

        /// <summary>
        /// If BeforeInsert adds one validation, DoInsert never runs and default(T) is returned. If
        /// DoInsert adds one, the object is returned without a log entry.
        /// </summary>
        public T Insert(T pObjeto, List<Tuple<string, Exception>> pValidaciones, string pPrograma, long? pIdUsuario = null)
        {
            BeforeInsert(pObjeto, pValidaciones);
            if (pValidaciones.Count == 0)
            {
                T vObjeto = DoInsert(pObjeto, pValidaciones);

                if (pValidaciones.Count == 0)
                {
                    List<ModificacionesEntidades> ListLog = new List<ModificacionesEntidades>();
                    AfterInsert(vObjeto, ListLog, pPrograma, pIdUsuario);

                }

                return vObjeto;
            }
            else
                return default(T);
        }

        protected virtual T DoUpdate(T pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario) { throw new NotSupportedException(); }
        /// <summary>
        /// Unlike Insert, the log list is passed into DoUpdate, which is expected to fill it.
        /// AfterUpdate only forwards the entries it receives. pConstante reaches both BeforeUpdate
        /// and DoUpdate unchanged.
        /// </summary>
        public T Update(T pObjeto, List<Tuple<string, Exception>> pValidaciones, string pConstante)
        {
            BeforeUpdate(pObjeto, pValidaciones, pConstante);
            if (pValidaciones.Count == 0)
            {
                List<ModificacionesEntidades> ListLog = new List<ModificacionesEntidades>();
                T vObjeto = DoUpdate(pObjeto, pConstante, pValidaciones, ListLog);

                if (pValidaciones.Count == 0)
                    AfterUpdate(vObjeto, ListLog);

                return vObjeto;
            }
            else
                return default(T);
        }


        protected virtual T DoDelete(T pObjeto, List<Tuple<string, Exception>> pValidaciones) { throw new NotSupportedException(); }
        /// <summary>
        /// The log is filled in BeforeDelete, before DoDelete runs, so its entries come from the
        /// entity as it was before removal. AfterDelete then notifies them.
        /// </summary>
        public T Delete(T pObjeto, List<Tuple<string, Exception>> pValidaciones, string pPrograma, long? pIdUsuario = null)
        {
            List<ModificacionesEntidades> ListLog = new List<ModificacionesEntidades>();
            BeforeDelete(pObjeto, pValidaciones, ListLog, pPrograma, pIdUsuario);
            if (pValidaciones.Count == 0)
            {
                T vObjeto = DoDelete(pObjeto, pValidaciones);
                if (pValidaciones.Count == 0)
                    AfterDelete(vObjeto, ListLog);
                return vObjeto;
            }
            else
                return default(T);
        }

        protected virtual List<T> DoDeleteList(List<T> pListObjects, List<Tuple<string, Exception>> pValidaciones) { throw new NotSupportedException(); }
        /// <summary>
        /// An empty list logs nothing and still reaches DoDeleteList. When validations are present,
        /// the result is null instead of a list.
        /// </summary>
        public List<T> DeleteList(List<T> pList, List<Tuple<string, Exception>> pValidaciones, string pPrograma, long? pIdUsuario = null)
        {
            List<ModificacionesEntidades> ListLog = new List<ModificacionesEntidades>();
            BeforeDeleteList(pList, pValidaciones, ListLog, pPrograma, pIdUsuario);
            if (pValidaciones.Count == 0)
            {
                List<T> vObjeto = DoDeleteList(pList, pValidaciones);
                if (pValidaciones.Count == 0)
                    AfterDeleteList(vObjeto, ListLog);
                return vObjeto;
            }
            return null;
        }
        #endregion //Actions Asociadas a BD

        #region Action Adicionales de las Tareas

        /// <summary>
        /// Esta funcion se encarga de llenar la metodo detalle de un log del diccionario pasado como parametro a partir de la entidad pasada como parámetro
        /// </summary>
        /// <param name="entidad">Entidad a loguear</param>
        /// <param name="pMetodo">metodo con el que se a llamado a la funcion: Insert, Delete o Update</param>
        /// <param name="Diccionario">Donde se agregara o actualizara los cambios</param>
        protected virtual void CargarDatosEntidadADiccionario(T entidad, Metodos pMetodo, List<ModificacionesEntidades> pDiccionario, string pPrograma, long? pIdUsuario = null)
        {
            // Any value other than Insert or Update falls through to Delete.
            UtilesEF.UtilesEF.Metodos vMetodo;
            if (pMetodo == Metodos.Insert)
            {
                vMetodo = UtilesEF.UtilesEF.Metodos.Insert;
            }
            else if (pMetodo == Metodos.Update)
            {
                vMetodo = UtilesEF.UtilesEF.Metodos.Update;
            }
            else
            {
                vMetodo = UtilesEF.UtilesEF.Metodos.Delete;
            }
            UtilesEF.UtilesEF.CargarDatosEntidadADiccionario(mContexto, entidad, vMetodo, pDiccionario, pPrograma, pIdUsuario, true);
        }

        /// <summary>
        /// Decodes the bytes as UTF-8. With the default UTF8Encoding, invalid sequences become
        /// U+FFFD and do not throw.
        /// </summary>
        private static string UTF8ByteArrayToString(byte[] ArrBytes)
        {
            var vEncoding = new System.Text.UTF8Encoding();
            return vEncoding.GetString(ArrBytes);
        }

        /// <summary>
        /// BeforeInsert Se ejecuta antes del insert, y es la responsable de validar el beforeInsert de las asociadas.
        /// </summary>
        /// <param name="pObjeto"></param>
        /// <param name="pValidaciones"></param>
        protected virtual void BeforeInsert(T pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
        }

        /// <summary>
        /// BeforeUpdate Se ejecuta antes del update, y es la responsable de validar el beforeUpdate de las asociadas.
        /// </summary>
        /// <param name="pObjeto"></param>
        /// <param name="pValidaciones"></param>
        protected virtual void BeforeUpdate(T pObjeto, List<Tuple<string, Exception>> pValidaciones, String pConstante)
        {
        }

        /// <summary>
        /// BeforeDelete Se ejecuta antes del delete, y es la responsable de validar el beforeDelete de las asociadas.
        /// Si necesitamos que no se borre en cascada deberemos primero evaluar si llegamos hasta aqui y luego lanzar la exception que corresponda o tomar alguna acción
        /// </summary>
        /// <param name="pObjeto"></param>
        /// <param name="pValidaciones"></param>
        protected virtual void BeforeDelete(T pObjeto, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma, long? pIdUsuario)
        {
            //Esta funcion se encarga de llenar la metodo detalle de un log del diccionario pasado como parametro
            this.CargarDatosEntidadADiccionario(pObjeto, Metodos.Delete, pDiccionario, pPrograma, pIdUsuario);
        }

        /// <summary>
        /// Logs each element in list order into the same list. No validations are added here.
        /// </summary>
        protected virtual void BeforeDeleteList(List<T> pList, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma, long? pIdUsuario)
        {
            foreach (T vEntidad in pList)
            {
                //Esta funcion se encarga de llenar la metodo detalle de un log del diccionario pasado como parametro
                this.CargarDatosEntidadADiccionario(vEntidad, Metodos.Delete, pDiccionario, pPrograma, pIdUsuario);
            }
        }

        /// <summary>
        /// AfterInsert del Insert, y es la responsable de validar el afterInsert de las asociadas.
        /// </summary>
        /// <param name="pObjeto"></param>
        /// <param name="pValidaciones"></param>
        protected virtual void AfterInsert(T pObjeto, List<ModificacionesEntidades> pDiccionario, string pPrograma, long? pIdUsuario)
        {
            // The entity is logged first, so the loop also notifies the entry just added. Insert
            // passes a new list each time, so only entries from this call are present.
            this.CargarDatosEntidadADiccionario(pObjeto, Metodos.Insert, pDiccionario, pPrograma, pIdUsuario);

            foreach (ModificacionesEntidades item in pDiccionario)
            {
                this.Notificacion.AfterInsert(item, this.mContexto, null, true);
            }
        }

        /// <summary>
        /// AfterUpdate
        /// </summary>
        /// <param name="pObjeto"></param>
        /// <param name="pValidaciones"></param>
        protected virtual void AfterUpdate(T pObjeto, List<ModificacionesEntidades> pDiccionario)
        {

            // Adds no log entries of its own and notifies only what DoUpdate put in the list.
            foreach (ModificacionesEntidades item in pDiccionario)
            {
                this.Notificacion.AfterUpdate(item, this.mContexto, null, true);
            }
        }

        /// <summary>
        /// AfterDelete ...
        /// </summary>
        protected virtual void AfterDelete(T pObjeto, List<ModificacionesEntidades> pDiccionario)
        {
            foreach (ModificacionesEntidades item in pDiccionario)
            {
                this.Notificacion.AfterDelete(item, this.mContexto, null, true);
            }

        }

        /// <summary>
        /// Every entry, including those from all list elements, goes through
        /// Notificacion.AfterDelete, the same method used for a single delete.
        /// </summary>
        protected virtual void AfterDeleteList(List<T> pList, List<ModificacionesEntidades> pDiccionario)
        {
            foreach (ModificacionesEntidades item in pDiccionario)
            {
                this.Notificacion.AfterDelete(item, this.mContexto, null, true);
            }
        }


        #endregion //Action Adicionales de las Tareas

        #region Soporte

        /// <summary>
        /// Errors are returned, not thrown. If mAssemblyLock was never loaded, the SaveChanges call
        /// fails, and that failure is caught and returned as a tuple.
        /// </summary>
        public Tuple<string, Exception> BorrarPermisosExplotados(long pIdEmpresa)
        {
            try
            {
                using (SevenAuthEntities vContexto = DameContexto(mConnectionString))
                {
                    // Rows are only marked for removal while the query is read. Both log sets are
                    // removed from the database by the single SaveChanges that follows.
                    foreach (PermisoAccionSistemaLog vPermisoAccion in vContexto.PermisoAccionSistemaLog.Where(pas => pas.IdEmpresa == pIdEmpresa))
                    {
                        vContexto.PermisoAccionSistemaLog.Remove(vPermisoAccion);
                    }
                    foreach (PermisoDatoLog vPermisoDato in vContexto.PermisoDatoLog.Where(pde => pde.IdEmpresa == pIdEmpresa))
                    {
                        vContexto.PermisoDatoLog.Remove(vPermisoDato);
                    }
                    ((IGestorMotor)mAssemblyLock).SaveChanges(vContexto);
                }
                // null means success. Callers check for a non-null tuple to detect failure.
                return null;
            }
            catch (Exception ex)
            {
                return new Tuple<string, Exception>(Constantes.GetDescripcion(35), ex);
            }
        }

        /// <summary>
        /// Works on the caller's context and does not dispose it. The SaveChanges also saves any
        /// other pending changes already tracked in pContexto.
        /// </summary>
        public Tuple<string, Exception> BorrarPermisosExplotados1(long pIdEmpresa, SevenAuthEntities pContexto)
        {
            try
            {
                foreach (PermisoAccionSistemaLog vPermisoAccion in pContexto.PermisoAccionSistemaLog.Where(pas => pas.IdEmpresa == pIdEmpresa))
                {
                    pContexto.PermisoAccionSistemaLog.Remove(vPermisoAccion);
                }
                foreach (PermisoDatoLog vPermisoDato in pContexto.PermisoDatoLog.Where(pde => pde.IdEmpresa == pIdEmpresa))
                {
                    pContexto.PermisoDatoLog.Remove(vPermisoDato);
                }
                ((IGestorMotor)mAssemblyLock).SaveChanges(pContexto);
                return null;
            }
            catch (Exception ex)
            {
                return new Tuple<string, Exception>(Constantes.GetDescripcion(35), ex);
            }
        }

        /// <summary>
        /// Returns a new context on every call, and the caller owns its disposal.
        /// </summary>
        private SevenAuthEntities DameContexto(string pConnectionString)
        {
            return SevenAuthEntities.GetSevenAuthEntities(pConnectionString);
        }

        #endregion //Soporte
    }
}
