/*
 * Manages RolEmpresa rows and their links to system actions and users through the shared Entity
 * Framework context mContexto. Read methods query mContexto directly and wrap failures in
 * PsigException codes. Writes run through DoInsert, DoDelete and DoUpdate; DoUpdate routes a
 * constant name to private handlers, and RolEmpresaMantenimientoAcciones calls the inherited
 * Update with two of those names. Most writing handlers read a lock-wait setting, lock the target
 * row with mAssemblyLock.EjecutarSentenciaLock, compare VersionFila and save through IGestorMotor.
 * Handlers that change permissions first check ManejoSemaforo.PuedoExplotar, explode permissions
 * before committing, export when the company has TrabajaEnSeven set, and release the semaphore in
 * finally once their transaction is open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using GenericClases;
using PsigInterfaces;
using SevenDatos;
using SevenUtilidades;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;
using SevenUtilidades.AuthComponente;

namespace SevenAuthComponente
{
    /// <summary>
    /// Clase que define el comportamiento asociado a las entidades de tipo Rol Empresa
    /// </summary>
    public class ComponenteRolEmpresa : EntidadesBase<RolEmpresa>, IDisposable
    {
        /// <summary>
        /// Constructor de la clase que recibe los parametros necesario para armar la cadena de conexión
        /// </summary>
        /// <param name="pConnectionString"></param>
        public ComponenteRolEmpresa(string pConnectionString) : base(pConnectionString)
        {
        }

        /// <summary>
        /// Constructor de la clase que recibe un contexto existente para trabajar con él
        /// </summary>
        /// <param name="pContext"></param>
        /// <param name="pConnectionStringSistema"></param>
        public ComponenteRolEmpresa(SevenAuthEntities pContext, string pConnectionStringSistema)
            : base(pContext)
        {
            // This constructor reuses an existing context, but the system connection string still
            // has to be kept, because the helper components built later
            // (ComponenteParametroGlobalEmpresaUsuario, ComponenteEmpresa,
            // ComponenteAccionEntidadRolEmpresa and Rutina) are created from mConnectionString
            // rather than from mContexto.
            mConnectionString = pConnectionStringSistema;
        }


        /// <summary>
        /// Destructor de la clase que se encarga de recuperar las conexiones a recursos no tipados
        /// </summary>
        public override void Dispose()
        {
            // Adds no cleanup of its own; everything is released by the base class Dispose.
            base.Dispose();
        }

        /// <summary>
        /// Recupera un objeto la clase a partir de su primary key
        /// </summary>
        /// <param name="pIdRolEmpresa">Primary key del registro a recuperar</param>
        /// <returns>Retorna un objeto del tipo RolEmpresa</returns>
        /// <exception cref="PsigException">Se produce ante un id nulo o un error general</exception>
        public RolEmpresa RolEmpresaGet(long pIdRolEmpresa)
        {
            try
            {
                // Include("Empresa") eager-loads the company, so callers can read rEmpresa.Empresa
                // directly; FirstOrDefault yields null for an unknown id instead of throwing.
                RolEmpresa rEmpresa = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == pIdRolEmpresa).Include("Empresa").FirstOrDefault();

                return rEmpresa;
            }
            catch (ArgumentNullException aNullX)
            {
                // ArgumentNullException is reported as code 204 and any other exception as code
                // 200; every read method in this class repeats this same two-level mapping.
                throw new PsigException(Constantes.GetDescripcion(204), aNullX, 204);
            }
            catch (Exception generalX)
            {
                throw new PsigException(Constantes.GetDescripcion(200), generalX, 200);
            }

        }

        /// <summary>
        /// Metodo que comprueba la existencia de un registro en la base de datos
        /// </summary>
        /// <param name="pIdRolEmpresa">ID de Rol Empresa a comprobar existencia</param>
        /// <returns>True o False dependiendo si existe el registro o no existe</returns>
        public bool RolEmpresaExiste(long pIdRolEmpresa)
        {
            try
            {
                // Loads the whole entity just to test presence; the result is true for any
                // matching row and false when FirstOrDefault returns null.
                var rolEmpresa = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == pIdRolEmpresa).FirstOrDefault<RolEmpresa>();
                return (rolEmpresa == null ? false : true);
            }
            catch (ArgumentNullException aNullX)
            {
                throw new PsigException(Constantes.GetDescripcion(204), aNullX, 204);
            }
            catch (Exception generalX)
            {
                throw new PsigException(Constantes.GetDescripcion(200), generalX, 200);
            }
        }

        /// <summary>
        /// Metodo que comprueba la existencia de un registro en la base de datos por el id de la empresa y el nombre
        /// </summary>
        /// <param name="pIdEmpresa">Primary Key del registro a comprobar existencia</param>
        /// <param name="pNombreRolEmpresa">Nombre del rol empresa a comprobar existencia</param>
        /// <returns>True o False dependiendo si existe el registro o no existe</returns>
        public bool RolEmpresaExiste(long pIdEmpresa, string pNombreRolEmpresa)
        {
            try
            {
                // Both IdEmpresa and NombreRol must match exactly, so the same role name may exist
                // in different companies; DoInsert relies on this to reject a repeated name inside
                // one company.
                var rolEmpresa = mContexto.RolEmpresa.Where(re => re.IdEmpresa == pIdEmpresa && re.NombreRol == pNombreRolEmpresa).FirstOrDefault();
                return (rolEmpresa == null ? false : true);
            }
            catch (ArgumentNullException aNullX)
            {
                throw new PsigException(Constantes.GetDescripcion(204), aNullX, 204);
            }
            catch (Exception generalX)
            {
                throw new PsigException(Constantes.GetDescripcion(200), generalX, 200);
            }
        }

        /// <summary>
        /// Recupera todos los roles de empresa existentes en la base de datos
        /// </summary>
        /// <returns>Retorna una lista con todos los roles empresa existentes</returns>
        public IQueryable<RolEmpresa> RolEmpresaGetAll()
        {
            try
            {
                // The set is returned unexecuted, so the query only runs when the caller
                // enumerates it, and any error raised then reaches the caller without passing
                // through these catch blocks.
                return mContexto.RolEmpresa;
            }
            catch (ArgumentNullException aNullX)
            {
                throw new PsigException(Constantes.GetDescripcion(204), aNullX, 204);
            }
            catch (Exception generalX)
            {
                throw new PsigException(Constantes.GetDescripcion(200), generalX, 200);
            }
        }


        /// <summary>
        /// Recupera todos los roles de empresa existentes en la base de datos filtrados por un dato específico
        /// </summary>
        /// <param name="pDato">Dato con el que filtrar los roles</param>
        /// <returns>Retorna una lista con todos los roles empresa existentes</returns>
        public List<RolEmpresa> RolEmpresaGetAll(string pDato)
        {
            try
            {
                List<RolEmpresa> roles = new List<RolEmpresa>();

                // Only roles with at least one AccionEntidadRolEmpresa are read from the database;
                // ToList materialises them so the nested scan over their links and datos runs in
                // memory.
                foreach (var rol in mContexto.RolEmpresa.Where(x => x.AccionEntidadRolEmpresa.Count > 0).ToList())
                {

                    foreach (var accionEntidad in rol.AccionEntidadRolEmpresa.ToList())
                    {
                        // A role is kept when any of its action-entity links has a dato whose
                        // Valor equals pDato. Example: links A with datos {"x"} and B with datos
                        // {"x","y"} and pDato "x": the role is added while checking A.
                        if (accionEntidad.AccionEntidadRolEmpresaDato.Where(x => x.Valor == pDato).Count() > 0)
                        {
                            roles.Add(rol);
                            // Leaving the inner loop right after adding keeps each role in the
                            // result at most once, even when several of its links match pDato.
                            break;
                        }

                    }
                }
                return roles;
            }
            catch (ArgumentNullException aNullX)
            {
                throw new PsigException(Constantes.GetDescripcion(204), aNullX, 204);
            }
            catch (Exception generalX)
            {
                throw new PsigException(Constantes.GetDescripcion(200), generalX, 200);
            }
        }

        /// <summary>
        /// Realiza una busqueda de roles de una empresa en la cual recupera todos los roles que cumplan con la condición en el orden ascendente
        /// </summary>
        /// <param name="predicado">Condición</param>
        /// <param name="sortBy">Orden de los datos</param>
        /// <returns>Retorna todos los roles que cumplan con la condición en el orden específico</returns>
        public IEnumerable<RolEmpresa> RolesEmpresasGetAscendientes(Expression<Func<RolEmpresa, bool>> predicado, Func<RolEmpresa, object> sortBy)
        {
            try
            {
                // The predicate is an expression, so Where is translated to SQL, but sortBy is a
                // plain delegate, so OrderBy runs in memory over the fetched rows; nothing
                // executes until the caller enumerates the result.
                return mContexto.RolEmpresa.Where(predicado).OrderBy(sortBy);
            }
            catch (ArgumentNullException aNullX)
            {
                throw new PsigException(Constantes.GetDescripcion(204), aNullX, 204);
            }
            catch (Exception generalX)
            {
                throw new PsigException(Constantes.GetDescripcion(200), generalX, 200);
            }
        }

        /// <summary>
        /// Recupera todos los usuarios disponibles para incluir en el rol de empresa
        /// </summary>
        /// <param name="pRolEmpresa"></param>
        /// <returns></returns>
        public IQueryable<Usuario> RolEmpresaGetUsuariosDisponibles(RolEmpresa pRolEmpresa)
        {
            try
            {
                // Collects the ids of users already linked to the role from its in-memory
                // RolEmpresaUsuario collection; an empty collection leaves the list empty and
                // every user is then returned.
                List<long> itemIds = new List<long>();
                foreach (RolEmpresaUsuario rEmpresaUsuario in pRolEmpresa.RolEmpresaUsuario)
                {
                    itemIds.Add(rEmpresaUsuario.IdUsuario);
                }
                // Contains over a local list becomes a SQL IN filter, so users already in the role
                // are excluded in the database and the rest are sorted by Email; the query stays
                // deferred until enumerated.
                IQueryable<Usuario> usuariosOrdenado = mContexto.Usuario.Where(u => !itemIds.Contains(u.IdUsuario)).OrderBy(u => u.Email);

                return usuariosOrdenado;
            }
            catch (ArgumentNullException aNullX)
            {
                throw new PsigException(Constantes.GetDescripcion(204), aNullX, 204);
            }
            catch (Exception generalX)
            {
                throw new PsigException(Constantes.GetDescripcion(200), generalX, 200);
            }
        }

        /// <summary>
        /// The entity has to be tracked by mContexto: the key string is built from its
        /// ObjectStateManager entry, and GetObjectStateEntry throws InvalidOperationException for
        /// an object the context does not track.
        /// </summary>
        public string GetPkRolEmpresaUsuario(RolEmpresaUsuario pRolEmpUsuario)
        {
            return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pRolEmpUsuario));
        }

        /// <summary>
        /// Same lookup as GetPkRolEmpresaUsuario, applied to a RolEmpresa that mContexto must
        /// already be tracking.
        /// </summary>
        public string GetPkRolEmpresa(RolEmpresa pRolEmpresa)
        {
            return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pRolEmpresa));
        }

        /// <summary>
        /// Removes each action link listed in pObjeto: it locks the stored row by its composite
        /// key, checks VersionFila and removes the row from its role's collection. The first
        /// version mismatch or lock failure adds a validation and ends the loop, and a single
        /// SaveChanges then persists whatever was removed up to that point. It returns the role of
        /// the last link it reached, or null when the list is empty or the first lock fails.
        /// </summary>
        private RolEmpresa DeleteRolEmpresaAccionSistema(RolEmpresa pObjeto,
            List<Tuple<string, System.Exception>> pValidaciones,
            List<ModificacionesEntidades> pDiccionario,
            string pPrograma)
        {
            // mAssemblyLock is used below for locking and saving, so it has to be loaded before
            // the first EjecutarSentenciaLock call.
            LoadAssemblyLock();
            string[] nombreItems;
            object[] valorItems;
            RolEmpresaAccionSistema rolEmpresaAccionSistema;
            RolEmpresa rolEmpresa = null;
            // segundosEspera stays null when the "IntentosBloqueoRegistro" parameter is missing;
            // when present, its Valor must parse as an int, since Convert.ToInt32 throws on
            // non-numeric text.
            int? segundosEspera = null;
            ComponenteParametroGlobalEmpresaUsuario compParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
            // Reading the parameter needs pObjeto.Empresa.Instalacion, so the caller must supply a
            // role with its company set; RolEmpresaMantenimientoAcciones builds its shells with
            // Empresa copied from the stored role for this reason.
            ParametroGlobalEmpresaUsuario parGlobEmpUsu = compParametroGlobalEmpresaUsuario.ParametroGetPorNombre(pObjeto.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
            if (parGlobEmpUsu != null)
                segundosEspera = Convert.ToInt32(parGlobEmpUsu.Valor);

            foreach (RolEmpresaAccionSistema rolEmpAccionSistemaAQuitar in pObjeto.RolEmpresaAccionSistema)
            {
                // Key names and values are matched by position: IdRolEmpresa pairs with the role
                // id and IdAccionSistema with the link's action id.
                nombreItems = new string[2] { "IdRolEmpresa", "IdAccionSistema" };
                valorItems = new object[2] { pObjeto.IdRolEmpresa, rolEmpAccionSistemaAQuitar.IdAccionSistema };
                var resultado = mAssemblyLock.EjecutarSentenciaLock<RolEmpresaAccionSistema>(mContexto, nombreItems, valorItems, out rolEmpresaAccionSistema, segundosEspera);
                // A Codigo of 0 means the row was locked and returned in rolEmpresaAccionSistema;
                // any other code is turned into a message in the else branch and stops the loop.
                if (resultado.Codigo == 0)
                {
                    // The entity is passed by ref, so the call may replace the variable, and the
                    // lines after it work with whatever instance it holds afterwards.
                    AttachToOrGet("RolEmpresaAccionSistema", ref rolEmpresaAccionSistema);
                    rolEmpresa = rolEmpresaAccionSistema.RolEmpresa;
                    if (rolEmpresaAccionSistema != null)
                    {
                        // This is the optimistic check: the VersionFila the caller read must still
                        // equal the stored one, otherwise another edit has happened in between.
                        if (rolEmpresaAccionSistema.VersionFila == rolEmpAccionSistemaAQuitar.VersionFila)
                        {
                            rolEmpresa.RolEmpresaAccionSistema.Remove(rolEmpresaAccionSistema);
                        }
                        else
                        {
                            //si las versiones de fila son distintas, debo salir porque los datos que yo tengo no son los que tenia cuando editaron
                            pValidaciones.Add(new Tuple<string, Exception>(ConstanteAccionSistemaRolEmpresa.GetDescripcion(9), null));
                            // Only the loop is left; execution continues to SaveChanges below, so
                            // links removed before the mismatch are still saved to the context's
                            // connection.
                            break;
                        }
                    }
                }
                else
                {
                    // The lock result's own code is translated through Constantes, and its
                    // ExcepcionPsig is kept as the tuple's exception for the caller.
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(resultado.Codigo), resultado.ExcepcionPsig));
                    break;
                }

            }
            // A new, empty RolEmpresa is what gets recorded in pDiccionario under the Update
            // method with pPrograma as its label, not the removed links.
            RolEmpresa rErrorDummy = new RolEmpresa();
            CargarDatosEntidadADiccionario(rErrorDummy, Metodos.Update, pDiccionario, pPrograma);

            try
            {
                ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
            }
            catch (PsigException psigException)
            {
                // A PsigException from saving is rethrown with the same code, its description
                // looked up again in Constantes, and the original kept as the inner exception.
                throw new PsigException(Constantes.GetDescripcion(psigException.Codigo), psigException, psigException.Codigo);
            }
            return rolEmpresa;
        }

        /// <summary>
        /// Metodo que realiza la operacion de update relacionada al rol empresa accion sistema. Agrega Modifica o quita acciones del rol empresa recibida como parametro
        /// </summary>
        /// <param name="pObjeto">Rol empresa a actualizar</param>
        /// <param name="pValidaciones"></param>
        /// <param name="pDiccionario"></param>
        /// <param name="pPrograma"></param>
        /// <returns></returns>
        private RolEmpresa AddUpdateRolEmpresaAccionSistema(RolEmpresa pObjeto,
            List<Tuple<string, System.Exception>> pValidaciones,
            List<ModificacionesEntidades> pDiccionario,
            string pPrograma)
        {
            // For each requested link, this adds a new RolEmpresaAccionSistema when the action has
            // none for this role, or updates the existing link's CriterioAuthAccionSistema under a
            // row lock when VersionFila matches. A mismatch or lock failure adds a validation and
            // ends the loop. A final SaveChanges persists the criterion changes.
            LoadAssemblyLock();
            //recupero el rol correspondiente
            RolEmpresa rolEmpresaAUpdatear = this.RolEmpresaGet(pObjeto.IdRolEmpresa);
            foreach (RolEmpresaAccionSistema item in pObjeto.RolEmpresaAccionSistema)
            {
                // An IdAccionSistema with no stored AccionSistema makes the lookup return null,
                // and that item is skipped without any validation.
                var accionSistema = (from a in mContexto.AccionSistema
                                     where a.IdAccionSistema == item.IdAccionSistema
                                     select a).FirstOrDefault();
                if (accionSistema != null)
                {
                    //busco si la accion sistema tiene un rol empresa asociado
                    var rolEmpresaAccion = (from reas in accionSistema.RolEmpresaAccionSistema where reas.IdRolEmpresa == pObjeto.IdRolEmpresa select reas).FirstOrDefault();
                    if (rolEmpresaAccion == null)
                    {
                        //si no tiene rol empresa asociado, creo uno y lo agrego a la lista
                        RolEmpresaAccionSistema rolEmpresaAccionSistemaNuevo = new RolEmpresaAccionSistema();
                        rolEmpresaAccionSistemaNuevo.IdRolEmpresa = pObjeto.IdRolEmpresa;
                        rolEmpresaAccionSistemaNuevo.IdAccionSistema = item.IdAccionSistema;
                        rolEmpresaAccionSistemaNuevo.CriterioAuthAccionSistema = item.CriterioAuthAccionSistema;
                        // The new link is attached to the role loaded through RolEmpresaGet and
                        // saved at once, so the row exists before its Insert entry is recorded.
                        rolEmpresaAUpdatear.RolEmpresaAccionSistema.Add(rolEmpresaAccionSistemaNuevo);
                        ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);

                        // The helper component is built on mContexto, so the entry it records
                        // refers to the same tracked object that was just saved.
                        ComponenteRolEmpresaAccionSistema comRolEmpAcSistema = new ComponenteRolEmpresaAccionSistema(mContexto);
                        comRolEmpAcSistema.CargarDatosEntidadADiccionario(rolEmpresaAccionSistemaNuevo, EntidadesBase<RolEmpresaAccionSistema>.Metodos.Insert, pDiccionario, pPrograma);
                    }
                    else
                    {
                        //si la version de fila coincide, debo actualizar el criterio
                        if (rolEmpresaAccion.VersionFila == item.VersionFila)
                        {
                            //recupero los segundos
                            int? segundosEspera = null;
                            // Unlike the delete path, the lock-wait parameter is read again for
                            // every existing link being updated, through a separate component
                            // built from mConnectionString.
                            ComponenteParametroGlobalEmpresaUsuario compParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                            ParametroGlobalEmpresaUsuario parGlobEmpUsu = compParametroGlobalEmpresaUsuario.ParametroGetPorNombre(pObjeto.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                            if (parGlobEmpUsu != null)
                                segundosEspera = Convert.ToInt32(parGlobEmpUsu.Valor);

                            string[] nombreItems = new string[2] { "IdRolEmpresa", "IdAccionSistema" };
                            object[] valorItems = new object[2] { rolEmpresaAccion.IdRolEmpresa, rolEmpresaAccion.IdAccionSistema };
                            RolEmpresaAccionSistema rolemp;
                            var resultado = mAssemblyLock.EjecutarSentenciaLock<RolEmpresaAccionSistema>(mContexto, nombreItems, valorItems, out rolemp, segundosEspera);
                            // AttachToOrGet runs before the lock result is checked, so it is
                            // reached even when the lock failed.
                            AttachToOrGet("RolEmpresaAccionSistema", ref rolemp);
                            
                            if (resultado.Codigo == 0)
                            {
                                // Only the criterion is copied from the request; VersionFila is
                                // not incremented here, unlike in RolEmpresaModificar.
                                rolemp.CriterioAuthAccionSistema = item.CriterioAuthAccionSistema;
                            }
                            else
                            {
                                pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(resultado.Codigo), resultado.ExcepcionPsig));
                                // A failed lock ends the loop, but the save below still runs for
                                // the links handled before it.
                                break;
                            }
                        }
                        else
                        {
                            //si las versiones de fila son distintas, debo salir porque los datos que yo tengo no son los que tenia cuando editaron
                            pValidaciones.Add(new Tuple<string, Exception>(ConstanteAccionSistemaRolEmpresa.GetDescripcion(9), null));
                            break;
                        }
                    }
                }
            }
            // As in the delete path, an empty RolEmpresa is recorded as the Update entry in
            // pDiccionario.
            RolEmpresa rErrorDummy = new RolEmpresa();
            CargarDatosEntidadADiccionario(rErrorDummy, Metodos.Update, pDiccionario, pPrograma);
            //ejecuto el update del rol repristinando los registros del contexto que recupere 
            //se puede guardar porque la clave esta versionada y va a fallar si los datos de fondo se modificaron
            try
            {
                ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
            }
            catch (PsigException psEx)
            {
                // Save errors here take their description from ConstanteAccionSistemaRolEmpresa,
                // while the delete path looks its descriptions up in Constantes.
                throw new PsigException(ConstanteAccionSistemaRolEmpresa.GetDescripcion(psEx.Codigo), psEx, psEx.Codigo);
            }

            // Returns the role instance loaded through RolEmpresaGet at the start, with any new
            // links added to its collection.
            return rolEmpresaAUpdatear;
        }

        /// <summary>
        /// Metodo que actualiza las acciones sistema para un rol empresa
        /// </summary>
        /// <param name="pIdRolEmpresa">Primary Key del rol empresa</param>
        /// <param name="pCriterioAuth">Criterio a aplicar para todas las entidades si son todas al mismo tiempo</param>
        /// <param name="pAccionesQuitar">Listado de acciones a quitar del rol empresa</param>
        /// <param name="pAccionesAgregar">Listado de acciones a agregar en el rol empresa</param>
        /// <param name="pValidaciones">Retorno de las validaciones de error que salieron</param>
        public string RolEmpresaMantenimientoAcciones(long pIdRolEmpresa, bool? pCriterioAuth, List<MantenimientoAccionSistema> pAccionesQuitar,
            List<MantenimientoAccionSistema> pAccionesAgregar, List<Tuple<string, Exception>> pValidaciones)
        {
            // Runs the removals, then the additions, as separate Update calls inside one
            // transaction, then explodes permissions and commits. errorTx is never assigned, so a
            // completed run returns null, and a blocked semaphore returns "". Errors that do not
            // throw are reported only through pValidaciones.
            string errorTx = null;
            LoadAssemblyLock();
            DbTransaction transaction = null;
            bool trabajaEnSeven = false;
            RolEmpresa rolEmpresa;
            try
            {
                // The role is read with its company because the company's TrabajaEnSeven flag and
                // the semaphore both depend on it.
                rolEmpresa = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == pIdRolEmpresa).Include("Empresa").FirstOrDefault();
                if (rolEmpresa == null)
                    throw new PsigException(ConstantesUsuario.GetDescripcion(105), 105);

                trabajaEnSeven = rolEmpresa.Empresa.TrabajaEnSeven;

                // A non-blank message from PuedoExplotar means permission explosion is blocked for
                // this company; the method then returns before any connection or transaction is
                // opened, so the finally block below does not run.
                string rExplotar = ManejoSemaforo.PuedoExplotar(rolEmpresa.Empresa, mContexto, Usuario.IdUsuario, mAssemblyLock);
                if (!String.IsNullOrWhiteSpace(rExplotar))
                {
                    pValidaciones.Add(new Tuple<string, Exception>(rExplotar, null));
                    return "";
                }
            }
            catch (Exception ex)
            {
                // Every failure in this preliminary block, including the PsigException for a
                // missing role, is wrapped again as code 105.
                throw new PsigException(ConstantesUsuario.GetDescripcion(105), ex, 105);
            }

            // The connection and transaction are opened outside the try, so a failure here is not
            // caught by the rollback handlers below.
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref transaction);
            // libero stays true unless the export step starts; it becomes false before exporting
            // and returns to true only when both the export and BorrarPermisosExplotados succeed,
            // and its value is handed to BorrarSemaforoExplotacion.
            bool libero = true;
            PsigException excepcionPsig = null;


            try
            {
                // UseTransaction makes every command that mContexto issues, including those of the
                // nested Update calls, run inside this transaction.
                mContexto.Database.UseTransaction(transaction);

                // The role is read again after joining the transaction; its id and Empresa are
                // copied into every shell built below.
                var pRolEmpresaAux = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == pIdRolEmpresa).FirstOrDefault();

                foreach (var ac in pAccionesQuitar)
                {
                    // Each removal gets its own shell role holding a single link. Example: three
                    // actions to remove produce three Update calls, each running
                    // DeleteRolEmpresaAccionSistema and its own SaveChanges on the shared
                    // transaction.
                    RolEmpresa rolEmp = new RolEmpresa()
                    {
                        IdRolEmpresa = pRolEmpresaAux.IdRolEmpresa,
                        Empresa = pRolEmpresaAux.Empresa
                    };
                    rolEmp.RolEmpresaAccionSistema.Add(new RolEmpresaAccionSistema()
                    {
                        IdAccionSistema = ac.IdAccionSistema,
                        IdRolEmpresa = pRolEmpresaAux.IdRolEmpresa,
                        CriterioAuthAccionSistema = ac.Criterio
                    });

                    this.Update(rolEmp, pValidaciones, "EliminarRolEmpresaAccionSistema");
                }
                // Any validation raised by a removal skips all additions and the final save, and
                // the method returns without committing.
                if (pValidaciones.Count == 0)
                {
                    foreach (var ac in pAccionesAgregar)
                    {
                        RolEmpresa rolEmp = new RolEmpresa()
                        {
                            IdRolEmpresa = pRolEmpresaAux.IdRolEmpresa,
                            Empresa = pRolEmpresaAux.Empresa

                        };
                        // The action's Criterio travels in CriterioAuthAccionSistema, which is the
                        // value AddUpdateRolEmpresaAccionSistema writes on new or existing links.
                        rolEmp.RolEmpresaAccionSistema.Add(new RolEmpresaAccionSistema()
                        {
                            IdAccionSistema = ac.IdAccionSistema,
                            IdRolEmpresa = pRolEmpresaAux.IdRolEmpresa,
                            CriterioAuthAccionSistema = ac.Criterio
                        });
                        this.Update(rolEmp, pValidaciones, "AgregarModificarRolEmpresaAccionSistema");
                    }
                    // The explosion and the commit are reached only when neither removals nor
                    // additions produced a validation.
                    if (pValidaciones.Count == 0)
                    {
                        try
                        {
                            ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                        }
                        catch (PsigException psigException)
                        {
                            throw new PsigException(Constantes.GetDescripcion(psigException.Codigo), psigException, psigException.Codigo);
                        }
                        SevenAuthComponente.PermisosExplotados.PermisosUsuariosExplotados pue = new PermisosExplotados.PermisosUsuariosExplotados();
                        try
                        {
                            // Permissions are exploded inside the transaction before the commit,
                            // so a failure here rolls back the action changes too; any error from
                            // it is reported as code 33.
                            pue.ExplotacionRolEmpresaAccionSistema(mContexto, pRolEmpresaAux, mAssemblyLock);
                        }
                        catch (PsigException psignEx)
                        {
                            throw new PsigException(Constantes.GetDescripcion(33), psignEx, 33);
                        }
                        catch (Exception generalX)
                        {
                            throw new PsigException(Constantes.GetDescripcion(33), generalX, 33);
                        }
                        // Committing before the export means an export failure below cannot undo
                        // the database changes; such failures are only added to pValidaciones.
                        transaction.Commit();
                        //y hago el proceso de backup de los permisos y la empresa
                        if (trabajaEnSeven)
                        {
                            libero = false;
                            try
                            {
                                SevenAuthComponente.Peltezo.Rutina rProcesoPsig = new SevenAuthComponente.Peltezo.Rutina(rolEmpresa.Empresa, mConnectionString);
                                // The export reads the company id from pRolEmpresaAux, and a
                                // non-null tuple returned by it is treated as an error to report.
                                Tuple<string, Exception> error = rProcesoPsig.ExportarPermisosAEmpresa(mContexto, pRolEmpresaAux.IdEmpresa, false, true); //recupero el error que me pudo haber llegado
                                if (error == null)
                                {
                                    // BorrarPermisosExplotados runs only after a successful
                                    // export, and libero returns to true only when this call
                                    // returns null as well.
                                    error = this.BorrarPermisosExplotados(pRolEmpresaAux.IdEmpresa);

                                    if (error != null)
                                    {
                                        pValidaciones.Add(error);
                                    }
                                    else
                                    {
                                        libero = true;
                                    }
                                }
                                else
                                {
                                    pValidaciones.Add(error);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions thrown by the export are not rethrown; they are
                                // reported under the Recursos.Mensajes.Error_Importar title after
                                // the commit has already happened.
                                string tituloMensaje = Recursos.Mensajes.Error_Importar;
                                pValidaciones.Add(new Tuple<string, Exception>(tituloMensaje, ex));
                            }
                        }
                    }
                }
                return errorTx;
            }
            catch (ArgumentNullException aNullX)
            {
                var msj = Constantes.GetDescripcion(204);
                excepcionPsig = new PsigException(msj, aNullX, 204);
                // Each handler stores excepcionPsig before rolling back, so that the finally block
                // can pass the failure to BorrarSemaforoExplotacion.
                transaction.Rollback();
                throw new PsigException(msj, aNullX, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ocEx)
            {
                //levanto la excepción de base de datos desactualizada
                var msj = Constantes.GetDescripcion(121);
                excepcionPsig = new PsigException(msj, ocEx, 121);
                transaction.Rollback();
                throw new PsigException(msj, ocEx, 121);
            }
            catch (PsigException psEx)
            {
                excepcionPsig = psEx;
                transaction.Rollback();
                // The caught PsigException object is rethrown as it is, keeping its original code.
                throw psEx;
            }
            catch (Exception generalX)
            {
                var msj = Constantes.GetDescripcion(200);
                excepcionPsig = new PsigException(msj, generalX, 200);
                transaction.Rollback();
                throw new PsigException(msj, generalX, 200);
            }
            finally
            {
                // Runs on every path once the transaction was opened, including returns after
                // validations, so the semaphore is handled and the connection closed even when
                // nothing was committed.
                ManejoSemaforo.BorrarSemaforoExplotacion(rolEmpresa.Empresa, mContexto, mAssemblyLock, pValidaciones, libero, excepcionPsig, trabajaEnSeven, mConnectionString);
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Realiza las acciones del DOUpdate cuando el id es Entidad para modificar un rol empresa
        /// </summary>
        /// <param name="pRolEmpresa">Datos a actualizar</param>
        /// <param name="pValidaciones">Lista de errores ocurridos al modificar</param>
        /// <param name="pDiccionario">Lista de tuplas para comparativa de los datos modificados</param>
        /// <param name="pPrograma">Constante que identifica el método que esta llamando</param>
        /// <returns>Retorna todos los datos actualizados</returns>
        private RolEmpresa RolEmpresaModificar(RolEmpresa pRolEmpresa, List<Tuple<string, Exception>> pValidaciones,
            List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            // Updates only NombreRol and DescripcionRol under a row lock, inside a transaction of
            // its own. A version mismatch adds code 9 and a lock failure adds the lock's message;
            // in both cases nothing is committed and the method still returns normally. It always
            // returns the caller's object, not the saved instance.
            DbTransaction transaction = null;
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref transaction);
            try
            {
                LoadAssemblyLock();
                //abro transaccion
                mContexto.Database.UseTransaction(transaction);
                int? segundosEspera = null;
                ComponenteParametroGlobalEmpresaUsuario compParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                // The lock-wait setting is looked up through pRolEmpresa.Empresa.Instalacion, so
                // the caller's object must carry its company and installation.
                ParametroGlobalEmpresaUsuario parGlobEmpUsu = compParametroGlobalEmpresaUsuario.ParametroGetPorNombre(pRolEmpresa.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (parGlobEmpUsu != null)
                    segundosEspera = Convert.ToInt32(parGlobEmpUsu.Valor);

                string[] nombreItems = new string[1] { "IdRolEmpresa" };
                object[] valorItems = new object[1] { pRolEmpresa.IdRolEmpresa };
                RolEmpresa rer;
                var resultado = mAssemblyLock.EjecutarSentenciaLock<RolEmpresa>(mContexto, nombreItems, valorItems, out rer, segundosEspera);
                if (resultado.Codigo == 0)
                {
                    //adjunto el rol empresa
                    mContexto.RolEmpresa.Attach(rer);
                    // EqualsVersionFila compares the stored version with the one the caller read;
                    // any other edit saved in between makes it fail.
                    if (rer.EqualsVersionFila(pRolEmpresa))
                    {
                        rer.NombreRol = pRolEmpresa.NombreRol;
                        rer.DescripcionRol = pRolEmpresa.DescripcionRol;
                        // The version is bumped by one. Example: stored and client both 4, so the
                        // row is saved with 5, and a second client still holding 4 then gets code
                        // 9.
                        rer.VersionFila++;
                        // Setting the state to Modified marks every property for update, not only
                        // the two copied names.
                        mContexto.Entry(rer).State = System.Data.Entity.EntityState.Modified;

                        CargarDatosEntidadADiccionario(rer, Metodos.Update, pDiccionario, pPrograma);

                        //guardo
                        try
                        {
                            ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                        }
                        catch (PsigException psEx)
                        {
                            throw new PsigException(Constantes.GetDescripcion(psEx.Codigo), psEx, psEx.Codigo);
                        }
                        // The commit happens only after a successful save; the validation branches
                        // below return without committing or rolling back.
                        transaction.Commit();
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(9), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(resultado.Codigo), resultado.ExcepcionPsig));
                }
                // The caller's object is returned unchanged, so its VersionFila does not show the
                // increment made to the saved row.
                return pRolEmpresa;
            }
            catch (ArgumentNullException aNullX)
            {
                transaction.Rollback();
                throw new PsigException(Constantes.GetDescripcion(204), aNullX, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException concurrencyEx)
            {
                transaction.Rollback();
                int codigoError = 121;
                throw new PsigException(Constantes.GetDescripcion(codigoError), concurrencyEx, codigoError);
            }
            catch (PsigException psPsigEx)
            {
                transaction.Rollback();
                throw psPsigEx;
            }
            catch (Exception generalX)
            {
                transaction.Rollback();
                throw new PsigException(Constantes.GetDescripcion(200), generalX, 200);
            }
            finally
            {
                // The finally block closes the connection on every path, but this method never
                // touches the permission semaphore.
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Metodo que sirve para realizar las tareas de agregar un nuevo rol a una empresa con validaciones previas
        /// </summary>
        /// <param name="pObjeto">Rol a agregar a la empresa</param>
        /// <param name="pValidaciones">Retorno de las validaciones generadas como errores en el alta</param>
        /// <param name="InsertActivacionSinLink"></param>
        /// <returns></returns>
        protected override RolEmpresa DoInsert(RolEmpresa pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            // Loads the target company, rejects a NombreRol already used in that company, sets
            // IdRolGenerico from a role of the same name under IdEmpresa 0, then adds and saves
            // pObjeto. A missing company raises code 3 and a repeated name raises code 2.
            try
            {
                var empresa = mContexto.Empresa.Where(e => e.IdEmpresa == pObjeto.IdEmpresa).FirstOrDefault<Empresa>();
                //localizo la empresa y si no tiene una conexión asociada, abro la conexión
                if (mContexto.Database.Connection.State == ConnectionState.Closed || mContexto.Database.Connection.State == ConnectionState.Broken)
                {
                    try
                    {
                        // The connection is opened only when it is Closed or Broken; failing to
                        // open it raises ConnectionPsigException with code 100.
                        mContexto.Database.Connection.Open();
                    }
                    catch (Exception ex)
                    {
                        throw new ConnectionPsigException(Constantes.GetDescripcion(100), ex, 100);
                    }
                }
                if (empresa != null)
                {
                    //pregunto si existe un rol con ese nombre si no existe le agrego el rol 
                    if (!RolEmpresaExiste(pObjeto.IdEmpresa, pObjeto.NombreRol))
                    {
                        // Only companies with a positive id look for a generic role; company 0 and
                        // lower always get IdRolGenerico 0.
                        if (empresa.IdEmpresa > 0)
                        {
                            //chequeo si existe en el rol existe un rol generico, si existe le pongo el IdRolGenerico, sino lo pongo sin el IdRolGenerico
                            RolEmpresa rs = mContexto.RolEmpresa.Where(re => re.IdEmpresa == 0 && re.NombreRol == pObjeto.NombreRol).FirstOrDefault();
                            if (rs != null)
                            {
                                pObjeto.IdRolGenerico = rs.IdRolEmpresa;
                                // DescripcionRol is trimmed only when a generic role matches; a
                                // null description makes TrimStart throw, which the catch below
                                // reports as code 200.
                                pObjeto.DescripcionRol = pObjeto.DescripcionRol.TrimStart();
                            }
                            else
                            {
                                pObjeto.IdRolGenerico = 0;
                            }
                        }
                        else
                        {
                            pObjeto.IdRolGenerico = 0;
                        }

                        LoadAssemblyLock();
                        // The tracked company found above is assigned before Add, so the new role
                        // refers to that loaded instance.
                        pObjeto.Empresa = empresa;
                        mContexto.RolEmpresa.Add(pObjeto);
                        try
                        {
                            //(clave de versionado) no hay problema -> avanza y sobreescribe
                            ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);

                        }
                        catch (PsigException psEx)
                        {
                            throw new PsigException(Constantes.GetDescripcion(psEx.Codigo), psEx, psEx.Codigo);
                        }
                    }
                    else
                    {
                        throw new PsigException(ConstantesRolEmpresa.GetDescripcion(2), 2);
                    }
                }
                else
                {
                    //no encontre la empresa -> Agrego error
                    throw new PsigException(ConstantesEmpresa.GetDescripcion(3), 3);
                }
                return pObjeto;
            }
            catch (Exception ex)
            {
                //Excepción controlada
                int codigoError = 200;

                if (ex is ArgumentNullException)
                    codigoError = 204;

                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                    codigoError = 121;

                if (ex is NotSupportedException)
                    codigoError = 203;

                if (ex is ObjectDisposedException)
                    codigoError = 202;

                if (ex is InvalidOperationException)
                    codigoError = 201;

                // PsigExceptions, including codes 2 and 3 raised above and wrapped save errors,
                // are rethrown without being wrapped again.
                if (ex is PsigException)
                    throw ex;

                throw new PsigException(Constantes.GetDescripcion(codigoError), ex, codigoError);


            }
            finally //Se cierre siempre que el contexto se abrió
            {
                try
                {
                    // Errors from closing are swallowed, so a close failure cannot replace the
                    // exception already leaving the method.
                    this.mContexto.Database.Connection.Close();
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Metodo que realiza la operacion de update de un rol Empresa
        /// </summary>
        /// <param name="pObjeto">Rol empresa a actualizar</param>
        /// <param name="pConstante">Constante que indica de que tipo es la operacion a realizar</param>
        /// <param name="pValidaciones">Lista de validaciones errores producidos por el método</param>
        /// <param name="pDiccionario">Lista de modificaciones al objeto original</param>
        /// <returns>Retorna el rol empresa actualizado</returns>
        protected override RolEmpresa DoUpdate(RolEmpresa pObjeto, string pConstante,
            List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            // The constant picks the handler, and each case passes a fixed label that ends up in
            // the pDiccionario entries; an unknown constant returns null without touching the
            // database.
            switch (pConstante)
            {
                case "Entidad":
                    return RolEmpresaModificar(pObjeto, pValidaciones, pDiccionario, "Modificación Rol Empresa");
                case "AgregarModificarRolEmpresaAccionSistema":
                    return AddUpdateRolEmpresaAccionSistema(pObjeto, pValidaciones, pDiccionario, "Modificación Rol Empresa Accion Sistema");
                case "EliminarRolEmpresaAccionSistema":
                    return DeleteRolEmpresaAccionSistema(pObjeto, pValidaciones, pDiccionario, "Eliminar Rol Empresa Accion Sistema");
                case "AgregarRolEmpresaUsuario":
                    return RolEmpresaUsuarioAgregar(pObjeto, pValidaciones, pDiccionario, "Agregar Rol Empresa Usuario");
                case "EditarRolEmpresaUsuario":
                    return RolEmpresaUsuarioEditar(pObjeto, pValidaciones, pDiccionario, "Modificación Rol Empresa Usuario");
                case "EliminarRolEmpresaUsuario":
                    return RolEmpresaUsuarioEliminar(pObjeto, pValidaciones, pDiccionario, "Eliminar Rol Empresa Usuario");

            }
            return null;
        }

        /// <summary>
        /// Elimina un rol empresa junto con sus relaciones y explota los permisos resultantes
        /// </summary>
        /// <param name="pObjeto"></param>
        /// <param name="pValidaciones"></param>
        /// <returns></returns>
        protected override RolEmpresa DoDelete(RolEmpresa pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            // Deletes a role with all its relations inside one transaction: it clears the user and
            // action links, deletes the AccionEntidadRolEmpresaDato rows, then the
            // AccionEntidadRolEmpresa rows, then the role, saving after each stage. It then
            // explodes permissions from the data captured before deleting, commits and, for
            // TrabajaEnSeven companies, exports.
            DbTransaction transaction = null;

            RolEmpresa rolEReturn = null;
            LoadAssemblyLock();

            bool trabajaEnSeven = false;
            RolEmpresa rolEliminar;
            Empresa empresaRol = null;
            try
            {
                rolEliminar = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == pObjeto.IdRolEmpresa).FirstOrDefault();
                if (rolEliminar == null)
                    throw new PsigException(ConstantesUsuario.GetDescripcion(105), 105);

                // The company and its TrabajaEnSeven flag are captured before detaching, because
                // later steps and the finally block need them after the role is gone.
                trabajaEnSeven = rolEliminar.Empresa.TrabajaEnSeven;
                empresaRol = rolEliminar.Empresa;

                string rExplotar = ManejoSemaforo.PuedoExplotar(empresaRol, mContexto, Usuario.IdUsuario, mAssemblyLock);
                if (!String.IsNullOrWhiteSpace(rExplotar))
                {
                    pValidaciones.Add(new Tuple<string, Exception>(rExplotar, null));
                    return rolEReturn;
                }

                //swico el estado de la entidad
                mContexto.Entry(rolEliminar).State = EntityState.Detached;
            }
            catch (Exception ex)
            {
                throw new PsigException(ConstantesUsuario.GetDescripcion(105), ex, 105);
            }

            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref transaction);
            bool libero = true;
            PsigException excepcionPsig = null;

            try
            {
                //abro transaccion
                mContexto.Database.UseTransaction(transaction);

                int? segundosEspera = null;
                ComponenteParametroGlobalEmpresaUsuario compParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                // The lock-wait setting comes from empresaRol.Instalacion, the company captured in
                // the preliminary block.
                ParametroGlobalEmpresaUsuario parGlobEmpUsu = compParametroGlobalEmpresaUsuario.ParametroGetPorNombre(empresaRol.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (parGlobEmpUsu != null)
                    segundosEspera = Convert.ToInt32(parGlobEmpUsu.Valor);

                string[] nombreItems = new string[1] { "IdRolEmpresa" };
                object[] valorItems = new object[1] { pObjeto.IdRolEmpresa };
                RolEmpresa rolemp;
                var resultado = mAssemblyLock.EjecutarSentenciaLock<RolEmpresa>(mContexto, nombreItems, valorItems, out rolemp, segundosEspera);
                if (resultado.Codigo == 0)
                {
                    //elimino el registro y los recursos asociados a él
                    rolEReturn = pObjeto;
                    //Manejo los atributos de navegación
                    mContexto.Entry(rolEReturn).State = EntityState.Detached;

                    //actualizo
                    mContexto.RolEmpresa.Attach(rolemp);

                    ComponenteEmpresa compEmpresa = new ComponenteEmpresa(mConnectionString);
                    // The company is read through a ComponenteEmpresa on its own connection
                    // string, apart from mContexto and its transaction.
                    var empresa = compEmpresa.EmpresaGet(rolemp.IdEmpresa);
                    rolEReturn.Empresa = empresa;

                    ComponenteAccionEntidadRolEmpresa compAccionEntidadRolEmpresa = new ComponenteAccionEntidadRolEmpresa(mConnectionString);

                    compAccionEntidadRolEmpresa.AccionEntidadRolEmpresaGetDeRol(rolEReturn.IdRolEmpresa);

                    //Hago una copia de las tablas relacionadas ya que por el equema de BD las journal guardan dichos valores
                    PermisosExplotados.PermisosUsuariosExplotados pue = new PermisosExplotados.PermisosUsuariosExplotados();
                    //dejo los campos relacionados en nulo para evitar problemas de update en entity
                    List<Usuario> listaLogEliminados = new List<Usuario>();
                    // Users are collected before the collection is cleared, so they can still be
                    // handed to RolEmpresaEliminar after the links are gone.
                    foreach (var ru in rolemp.RolEmpresaUsuario)
                    {
                        listaLogEliminados.Add(ru.Usuario);
                    }
                    rolemp.RolEmpresaUsuario.Clear();
                    rolemp.RolEmpresaAccionSistema.Clear();

                    // ToList copies the links, because the copy is used after SaveChanges and
                    // after the links are removed from the context.
                    List<AccionEntidadRolEmpresa> listaARErolEmpresaEliminados = rolemp.AccionEntidadRolEmpresa.ToList();
                    //En el diccionario guardo las claves y los valores de las accion entidad para poder borrar con integridad referencial
                    //estos datos se cargan luego de que se validen las operaciones correctamente.
                    Dictionary<long, AccionEntidad> dicAccionEntidadesEliminada = new Dictionary<long, AccionEntidad>();
                    foreach (AccionEntidadRolEmpresa ar in listaARErolEmpresaEliminados)
                    {
                        // The dictionary keeps each AccionEntidad keyed by IdAccionEntidad so it
                        // can be restored later; Add throws on a repeated id, which ends in the
                        // general catch as code 200.
                        dicAccionEntidadesEliminada.Add(ar.IdAccionEntidad, ar.AccionEntidad);
                        // Iterating over a copy is needed because Remove changes the navigation
                        // collection that is being walked.
                        foreach (var ard in ar.AccionEntidadRolEmpresaDato.ToList())
                        {

                            mContexto.AccionEntidadRolEmpresaDato.Remove(ard);
                        }
                        ar.AccionEntidadRolEmpresaDato.Clear();

                    }

                    // Saves are staged from child to parent: datos first, then action-entity
                    // links, then the role, so each delete happens after the rows that depend on
                    // it.
                    try
                    {
                        //(clave de versionado) no hay problema -> avanza y sobreescribe
                        ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                    }
                    catch (PsigException psigException)
                    {
                        throw new PsigException(ConstantesRolEmpresa.GetDescripcion(7), psigException, psigException.Codigo);
                    }

                    //Borro los hijos de la tabla
                    foreach (AccionEntidadRolEmpresa ar in listaARErolEmpresaEliminados)
                    {
                        //elimino la relación de accion entidades con el rol empresa desde el contexto de trabajo
                        mContexto.AccionEntidadRolEmpresa.Remove(ar);
                    }
                    //ejecuto los cambios para realizar los cambios de dependencia necesarios
                    try
                    {
                        //(clave de versionado) no hay problema -> avanza y sobreescribe
                        ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                    }
                    catch (PsigException psigException)
                    {
                        throw new PsigException(ConstantesRolEmpresa.GetDescripcion(7), psigException, psigException.Codigo);
                    }

                    try
                    {
                        //(clave de versionado) no hay problema -> avanza y sobreescribe
                        ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                    }
                    catch (PsigException psigException)
                    {
                        throw new PsigException(ConstantesRolEmpresa.GetDescripcion(7), psigException, psigException.Codigo);
                    }

                    //borro el rol empresa del contexto de trabajo 
                    mContexto.RolEmpresa.Remove(rolemp);
                    try
                    {
                        //(clave de versionado) no hay problema -> avanza y sobreescribe
                        ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                    }
                    catch (PsigException psigException)
                    {
                        // The description for code 355 is formatted with the value 403, while the
                        // inner exception keeps the code from the save.
                        throw new PsigException(string.Format(Constantes.GetDescripcion(355), 403), psigException, psigException.Codigo);
                    }

                    try
                    {
                        //Guardo los datos que son necesarios para luego de que se eliminaron lo registros, estos datos se pasan al explotador que esta
                        //dentro de la clase de permisosExplotados
                        foreach (AccionEntidadRolEmpresa ar in listaARErolEmpresaEliminados)
                        {
                            // The removed links get their role, company and AccionEntidad set
                            // again in memory, because RolEmpresaEliminar needs those navigations
                            // after the rows were deleted.
                            ar.RolEmpresa = rolEReturn;
                            ar.RolEmpresa.Empresa = empresa;
                            ar.AccionEntidad = dicAccionEntidadesEliminada[ar.IdAccionEntidad];

                        }
                        //Explota los permisos de la base generica para todas las bases de usuario cuyo basetrabaja = true en psig y comparten la misma IdInstalacion.
                        pue.RolEmpresaEliminar(mContexto, rolemp, listaARErolEmpresaEliminados, empresa, listaLogEliminados, mAssemblyLock);
                    }
                    catch (PsigException psignEx)
                    {
                        throw new PsigException(Constantes.GetDescripcion(33), psignEx, 33);
                    }
                    catch (Exception generalX)
                    {
                        throw new PsigException(Constantes.GetDescripcion(33), generalX, 33);
                    }
                    transaction.Commit();
                    //y hago el proceso de backup de los permisos y la empresa
                    if (trabajaEnSeven)
                    {
                        libero = false;
                        try
                        {
                            SevenAuthComponente.Peltezo.Rutina rProcesoPsig = new SevenAuthComponente.Peltezo.Rutina(empresaRol, mConnectionString);
                            // The export runs after the commit with the company id of the deleted
                            // role, so its errors only reach pValidaciones.
                            Tuple<string, Exception> error = rProcesoPsig.ExportarPermisosAEmpresa(mContexto, rolEliminar.IdEmpresa, true, true); //recupero el error que me pudo haber llegado
                            if (error == null)
                            {
                                error = this.BorrarPermisosExplotados(rolEliminar.IdEmpresa);

                                if (error != null)
                                {
                                    pValidaciones.Add(error);
                                }
                                else
                                {
                                    libero = true;
                                }
                            }
                            else
                            {
                                pValidaciones.Add(error);
                            }
                        }
                        catch (Exception ex)
                        {
                            string tituloMensaje = Recursos.Mensajes.Error_Importar;
                            pValidaciones.Add(new Tuple<string, Exception>(tituloMensaje, ex));
                        }
                    }
                }
                else
                {
                    // Unlike the update handlers, a failed lock here throws code 311, which rolls
                    // back the transaction.
                    throw new PsigException(Constantes.GetDescripcion(311), 311);
                }
                return rolEReturn;
            }
            catch (ArgumentNullException aNullX)
            {
                var msj = Constantes.GetDescripcion(204);
                excepcionPsig = new PsigException(msj, aNullX, 204);
                transaction.Rollback();
                throw new PsigException(msj, aNullX, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ocEx)
            {
                //levanto la excepción de base de datos desactualizada
                int codigoError = 121;
                var msj = Constantes.GetDescripcion(codigoError);
                excepcionPsig = new PsigException(msj, ocEx, codigoError);
                transaction.Rollback();
                throw new PsigException(msj, ocEx, codigoError);
            }
            catch (PsigException psEx)
            {
                excepcionPsig = psEx;
                transaction.Rollback();
                throw psEx;
            }
            catch (Exception generalX)
            {
                var msj = Constantes.GetDescripcion(200);
                excepcionPsig = new PsigException(msj, generalX, 200);
                transaction.Rollback();
                throw new PsigException(msj, generalX, 200);
            }
            finally
            {
                ManejoSemaforo.BorrarSemaforoExplotacion(empresaRol, mContexto, mAssemblyLock, pValidaciones, libero, excepcionPsig, trabajaEnSeven, mConnectionString);
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Adds every requested user to the role inside one transaction, saving each new link at
        /// once and recording it as an Insert; it then explodes permissions for the added users,
        /// commits and exports when TrabajaEnSeven is set. An empty request returns early with code
        /// 27 before any lock or semaphore check.
        /// </summary>
        private RolEmpresa RolEmpresaUsuarioAgregar(RolEmpresa pRolEmpresa,
            List<Tuple<string, Exception>> pValidaciones,
            List<ModificacionesEntidades> pDiccionario,
            string pPrograma)
        {
            if (pRolEmpresa.RolEmpresaUsuario.Count() == 0)
            {
                pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(27), null));
                return pRolEmpresa;
            }

            bool trabajaEnSeven = false;
            Empresa eRol = null;

            LoadAssemblyLock();
            RolEmpresa rolAEditar;
            try
            {
                // This preliminary read supplies the company for the semaphore check, the
                // lock-wait setting and the finally block.
                rolAEditar = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == pRolEmpresa.IdRolEmpresa).FirstOrDefault();
                if (rolAEditar == null)
                    throw new PsigException(ConstantesUsuario.GetDescripcion(105), 105);

                trabajaEnSeven = rolAEditar.Empresa.TrabajaEnSeven;
                eRol = rolAEditar.Empresa;

                string rExplotar = ManejoSemaforo.PuedoExplotar(rolAEditar.Empresa, mContexto, Usuario.IdUsuario, mAssemblyLock);
                if (!String.IsNullOrWhiteSpace(rExplotar))
                {
                    pValidaciones.Add(new Tuple<string, Exception>(rExplotar, null));
                    return pRolEmpresa;
                }

                //swico el estado de la entidad
                mContexto.Entry(rolAEditar).State = EntityState.Detached;
            }
            catch (Exception ex)
            {
                throw new PsigException(ConstantesUsuario.GetDescripcion(105), ex, 105);
            }

            DbTransaction transaction = null;
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref transaction);
            bool libero = true;
            PsigException excepcionPsig = null;

            try
            {
                //abro transaccion
                mContexto.Database.UseTransaction(transaction);

                //obtengo los datos del rol empresa
                int? segundosEspera = null;
                ComponenteParametroGlobalEmpresaUsuario compParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                ParametroGlobalEmpresaUsuario parGlobEmpUsu = compParametroGlobalEmpresaUsuario.ParametroGetPorNombre(eRol.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (parGlobEmpUsu != null)
                    segundosEspera = Convert.ToInt32(parGlobEmpUsu.Valor);

                string[] nombreItems = new string[1] { "IdRolEmpresa" };
                object[] valorItems = new object[1] { pRolEmpresa.IdRolEmpresa };
                RolEmpresa rEmpresa;
                var resultado = mAssemblyLock.EjecutarSentenciaLock<RolEmpresa>(mContexto, nombreItems, valorItems, out rEmpresa, segundosEspera);

                //actualizo
                mContexto.RolEmpresa.Attach(rEmpresa);
                // rolAEditar is switched to the locked instance; the finally block reads its
                // Empresa when releasing the semaphore.
                rolAEditar = rEmpresa;

                List<Usuario> usuarios = new List<Usuario>();
                foreach (RolEmpresaUsuario rolEmpresaUsuario in pRolEmpresa.RolEmpresaUsuario)
                {
                    // Each requested link only contributes its IdUsuario and MotivoCreate; the
                    // user must exist in mContexto.
                    Usuario usuario = mContexto.Usuario.Where(u => u.IdUsuario == rolEmpresaUsuario.IdUsuario).FirstOrDefault();
                    if (usuario != null)
                    {
                        RolEmpresaUsuario rolEmpUsuNuevo = new RolEmpresaUsuario()
                        {
                            IdUsuario = usuario.IdUsuario,
                            IdRolEmpresa = pRolEmpresa.IdRolEmpresa,
                            EsBase = false,
                            MotivoCreate = rolEmpresaUsuario.MotivoCreate
                        };
                        rEmpresa.RolEmpresaUsuario.Add(rolEmpUsuNuevo);

                        //si no tira excepción al guardar, seteo la lista para agregar json y log.
                        try
                        {
                            //Guardo los cambios generales del update
                            //(clave de versionado) no hay problema -> avanza y sobreescribe
                            ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                            // The Insert entry is recorded only after its save succeeded, so a
                            // failing user leaves no entry behind for itself.
                            ComponenteRolEmpresaUsuario compRolEmpUsuario = new ComponenteRolEmpresaUsuario(mContexto);
                            compRolEmpUsuario.CargarDatosEntidadADiccionario(rolEmpUsuNuevo, EntidadesBase<RolEmpresaUsuario>.Metodos.Insert, pDiccionario, pPrograma);
                        }
                        catch (PsigException psEx)
                        {
                            //Guardo los cambios generales del update
                            throw new PsigException(ConstantesRolEmpresaUsuario.GetDescripcion(psEx.Codigo), psEx, psEx.Codigo);
                        }
                        usuarios.Add(usuario);
                    }
                    else
                    {
                        // An unknown user throws, which rolls back the whole transaction,
                        // including links already saved for earlier users in this call.
                        throw new PsigException(ConstantesUsuario.GetDescripcion(3), 3);
                    }
                }

                //Explota los permisos de la base generica para todas las bases de usuario cuyo basetrabaja = true en psig y comparten la misma IdInstalacion.
                PermisosExplotados.PermisosUsuariosExplotados pue = new PermisosExplotados.PermisosUsuariosExplotados();
                try
                {
                    // Only the users actually added are passed to the explosion, which runs before
                    // the commit.
                    pue.RolEmpresaUsuarioAgregar(mContexto, rEmpresa, usuarios, mAssemblyLock);
                }
                catch (PsigException psignEx)
                {
                    throw new PsigException(Constantes.GetDescripcion(33), psignEx, 33);
                }
                catch (Exception generalX)
                {
                    throw new PsigException(Constantes.GetDescripcion(33), generalX, 33);
                }
                transaction.Commit();
                if (trabajaEnSeven)
                {
                    libero = false;
                    try
                    {
                        SevenAuthComponente.Peltezo.Rutina rProcesoPsig = new SevenAuthComponente.Peltezo.Rutina(rEmpresa.Empresa, mConnectionString);
                        // The export uses rEmpresa, the locked role instance, for both its company
                        // and its id.
                        Tuple<string, Exception> error = rProcesoPsig.ExportarPermisosAEmpresa(mContexto, rEmpresa.IdEmpresa, true, true); //recupero el error que me pudo haber llegado
                        if (error == null)
                        {
                            error = this.BorrarPermisosExplotados(rEmpresa.IdEmpresa);

                            if (error != null)
                            {
                                pValidaciones.Add(error);
                            }
                            else
                            {
                                libero = true;
                            }
                        }
                        else
                        {
                            pValidaciones.Add(error);
                        }
                    }
                    catch (Exception ex)
                    {
                        string tituloMensaje = Recursos.Mensajes.Error_Importar;
                        pValidaciones.Add(new Tuple<string, Exception>(tituloMensaje, ex));
                    }
                }
                return pRolEmpresa;
            }
            catch (ArgumentNullException aNullX)
            {
                var msj = Constantes.GetDescripcion(204);
                excepcionPsig = new PsigException(msj, aNullX, 204);
                transaction.Rollback();
                throw new PsigException(msj, aNullX, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ocEx)
            {
                //levanto la excepción de base de datos desactualizada
                var codigoError = 121;
                var msj = Constantes.GetDescripcion(codigoError);
                excepcionPsig = new PsigException(msj, ocEx, codigoError);
                transaction.Rollback();
                throw new PsigException(msj, ocEx, codigoError);
            }
            catch (PsigException psEx)
            {
                excepcionPsig = psEx;
                transaction.Rollback();
                throw psEx;
            }
            catch (Exception generalX)
            {
                var msj = Constantes.GetDescripcion(200);
                excepcionPsig = new PsigException(msj, generalX, 200);
                transaction.Rollback();
                throw new PsigException(msj, generalX, 200);
            }
            finally
            {
                ManejoSemaforo.BorrarSemaforoExplotacion(rolAEditar.Empresa, mContexto, mAssemblyLock, pValidaciones, libero, excepcionPsig, trabajaEnSeven, mConnectionString);
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Removes a single user link from the role under a row lock, records it as a Delete,
        /// explodes permissions for that user, commits, then exports for TrabajaEnSeven companies.
        /// A failed lock adds a validation and returns without committing.
        /// </summary>
        private RolEmpresa RolEmpresaUsuarioEliminar(RolEmpresa pRolEmpresa,
            List<Tuple<string, Exception>> pValidaciones,
            List<ModificacionesEntidades> pDiccionario,
            string pPrograma)
        {
            DbTransaction transaction = null;
            LoadAssemblyLock();


            bool trabajaEnSeven = false;
            RolEmpresa rolAEditar = null;
            try
            {
                // A missing role first raises code 3 from ConstantesRolEmpresa, but the catch
                // below wraps every failure here as ConstantesUsuario code 3.
                rolAEditar = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == pRolEmpresa.IdRolEmpresa).Include("Empresa").FirstOrDefault();
                if (rolAEditar == null)
                    throw new PsigException(ConstantesRolEmpresa.GetDescripcion(3), 3);

                trabajaEnSeven = rolAEditar.Empresa.TrabajaEnSeven;

                string rExplotar = ManejoSemaforo.PuedoExplotar(rolAEditar.Empresa, mContexto, Usuario.IdUsuario, mAssemblyLock);
                if (!String.IsNullOrWhiteSpace(rExplotar))
                {
                    pValidaciones.Add(new Tuple<string, Exception>(rExplotar, null));
                    return rolAEditar;
                }

                //swico el estado de la entidad
                mContexto.Entry(rolAEditar).State = EntityState.Detached;
            }
            catch (Exception ex)
            {
                throw new PsigException(ConstantesUsuario.GetDescripcion(3), ex, 3);
            }

            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref transaction);
            bool libero = true;
            PsigException excepcionPsig = null;

            try
            {
                //abro transaccion
                mContexto.Database.UseTransaction(transaction);

                // The role is read again inside the transaction; its Empresa.Instalacion supplies
                // the lock-wait setting.
                RolEmpresa rEmpresa = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == pRolEmpresa.IdRolEmpresa).FirstOrDefault<RolEmpresa>();
                // Only the first link of the request is used; an empty collection makes First
                // throw, which ends in the general catch as code 200 with a rollback.
                RolEmpresaUsuario rolEmpresaUsuario = pRolEmpresa.RolEmpresaUsuario.First<RolEmpresaUsuario>();

                int? segundosEspera = null;
                ComponenteParametroGlobalEmpresaUsuario compParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                ParametroGlobalEmpresaUsuario parGlobEmpUsu = compParametroGlobalEmpresaUsuario.ParametroGetPorNombre(rEmpresa.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (parGlobEmpUsu != null)
                    segundosEspera = Convert.ToInt32(parGlobEmpUsu.Valor);

                // Key names are matched with values by position, so IdUsuario must come first here
                // to match the values array.
                string[] nombreItems = new string[2] { "IdUsuario", "IdRolEmpresa" };
                object[] valorItems = new object[2] { rolEmpresaUsuario.IdUsuario, rolEmpresaUsuario.IdRolEmpresa };
                RolEmpresaUsuario rolEuser;
                var resultado = mAssemblyLock.EjecutarSentenciaLock<RolEmpresaUsuario>(mContexto, nombreItems, valorItems, out rolEuser, segundosEspera);
                if (resultado.Codigo == 0)
                {
                    //actualizo
                    mContexto.RolEmpresaUsuario.Attach(rolEuser);
                    //guardo los datos del usuario para después de que se elimine la relación poder mandar a exportar nuevamente el mismo con sus permisos luego de eliminada la relación.
                    //Al enviar el usuario desde el componente de cuentaUsuarioEmpresa solo se manda el iduser y eso trae error en la exportación.
                    Usuario ue = rolEuser.Usuario;
                    mContexto.RolEmpresaUsuario.Remove(rolEuser);
                    ComponenteRolEmpresaUsuario compRolEmpUsuario = new ComponenteRolEmpresaUsuario(mContexto);
                    // The caller's link object, not the locked row, is what gets recorded as the
                    // Delete entry in pDiccionario.
                    compRolEmpUsuario.CargarDatosEntidadADiccionario(rolEmpresaUsuario, EntidadesBase<RolEmpresaUsuario>.Metodos.Delete, pDiccionario, pPrograma);
                    try
                    {
                        //Guardo los cambios generales del update
                        //(clave de versionado) no hay problema -> avanza y sobreescribe
                        ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                    }
                    catch (PsigException psignEx)
                    {
                        //Guardo los cambios generales del update
                        throw new PsigException(Constantes.GetDescripcion(psignEx.Codigo), psignEx, psignEx.Codigo);
                    }
                    //Explota los permisos de la base generica para todas las bases de usuario cuyo basetrabaja = true en psig y comparten la misma IdInstalacion.
                    List<Usuario> usuariosEliminados = new List<Usuario>();
                    usuariosEliminados.Add(ue);
                    PermisosExplotados.PermisosUsuariosExplotados pue = new PermisosExplotados.PermisosUsuariosExplotados(); 
                    try
                    {
                        pue.RolEmpresaUsuarioEliminar(mContexto, rEmpresa, usuariosEliminados, mAssemblyLock);
                    }
                    catch (PsigException psignEx)
                    {
                        throw new PsigException(Constantes.GetDescripcion(33), psignEx, 33);
                    }
                    catch (Exception generalX)
                    {
                        throw new PsigException(Constantes.GetDescripcion(33), generalX, 33);
                    }
                    transaction.Commit();
                    //y hago el proceso de backup de los permisos y la empresa
                    if (trabajaEnSeven)
                    {
                        libero = false;
                        try
                        {
                            // The role was detached in the preliminary block, so it is read again
                            // with its company before exporting.
                            rolAEditar = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == pRolEmpresa.IdRolEmpresa).Include("Empresa").FirstOrDefault<RolEmpresa>();
                            SevenAuthComponente.Peltezo.Rutina rProcesoPsig = new SevenAuthComponente.Peltezo.Rutina(rolAEditar.Empresa, mConnectionString);
                            Tuple<string, Exception> error = rProcesoPsig.ExportarPermisosAEmpresa(mContexto, rolAEditar.IdEmpresa, true, true); //recupero el error que me pudo haber llegado
                            if (error == null)
                            {
                                error = this.BorrarPermisosExplotados(rolAEditar.IdEmpresa);

                                if (error != null)
                                {
                                    pValidaciones.Add(error);
                                }
                                else
                                {
                                    libero = true;
                                }
                            }
                            else
                            {
                                pValidaciones.Add(error);
                            }
                        }
                        catch (Exception ex)
                        {
                            string tituloMensaje = Recursos.Mensajes.Error_Importar;
                            pValidaciones.Add(new Tuple<string, Exception>(tituloMensaje, ex));
                        }
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(ConstantesRolEmpresaUsuario.GetDescripcion(resultado.Codigo), resultado.ExcepcionPsig));
                }
                // Returns the role read inside the transaction, both after a commit and after a
                // failed lock.
                return rEmpresa;

            }
            catch (ArgumentNullException aNullX)
            {
                var msj = Constantes.GetDescripcion(204);
                excepcionPsig = new PsigException(msj, aNullX, 204);
                transaction.Rollback();
                throw new PsigException(msj, aNullX, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ocEx)
            {
                //levanto la excepción de base de datos desactualizada
                int codigoError = 121;
                var msj = Constantes.GetDescripcion(codigoError);
                excepcionPsig = new PsigException(msj, ocEx, codigoError);
                transaction.Rollback();
                throw new PsigException(msj, ocEx, codigoError);
            }
            catch (PsigException psEx)
            {
                excepcionPsig = psEx;
                transaction.Rollback();
                throw psEx;
            }
            catch (Exception generalX)
            {
                var msj = Constantes.GetDescripcion(200);
                excepcionPsig = new PsigException(msj, generalX, 200);
                transaction.Rollback();
                throw new PsigException(msj, generalX, 200);
            }
            finally
            {
                ManejoSemaforo.BorrarSemaforoExplotacion(rolAEditar.Empresa, mContexto, mAssemblyLock, pValidaciones, libero, excepcionPsig, trabajaEnSeven, mConnectionString);
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Changes the EsBase flag of one user link. When the new value is true, every other base
        /// link of that user in the same company is reset first, so this link becomes the user's
        /// only base role there. Permissions are exploded and exported only when EsBase actually
        /// changed.
        /// </summary>
        private RolEmpresa RolEmpresaUsuarioEditar(RolEmpresa pRolEmpresa,
            List<Tuple<string, Exception>> pValidaciones,
            List<ModificacionesEntidades> pDiccionario,
            string pPrograma)
        {
            bool trabajaEnSeven = false;
            bool estaEllogueado = false;
            LoadAssemblyLock();
            RolEmpresa rolAEditar = null;
            Empresa rAEditarEmpresa = null;
            try
            {
                //recupero el rol en el contexto con su empresa y todas las entidades relacionadas
                rolAEditar = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == pRolEmpresa.IdRolEmpresa).Include("Empresa").FirstOrDefault();
                rAEditarEmpresa = rolAEditar.Empresa;
                if (rolAEditar == null)
                    throw new PsigException(ConstantesRolEmpresa.GetDescripcion(3), 3);
                //guardo las flags para los procesos de commit rollback que actualizan las bases de datos psig y empresa
                if (pRolEmpresa.RolEmpresaUsuario.Single().EsBase != rolAEditar.RolEmpresaUsuario.Where(reu => reu.IdRolEmpresa == pRolEmpresa.IdRolEmpresa && reu.IdUsuario == pRolEmpresa.RolEmpresaUsuario.Single().IdUsuario).Single().EsBase)
                {
                    estaEllogueado = true;
                }
                trabajaEnSeven = rolAEditar.Empresa.TrabajaEnSeven;
                string rExplotar = ManejoSemaforo.PuedoExplotar(rolAEditar.Empresa, mContexto, Usuario.IdUsuario, mAssemblyLock);
                if (!String.IsNullOrWhiteSpace(rExplotar))
                {
                    pValidaciones.Add(new Tuple<string, Exception>(rExplotar, null));
                    return rolAEditar;
                }

                //swico el estado de la entidad
                mContexto.Entry(rolAEditar.RolEmpresaUsuario.Where(reu => reu.IdRolEmpresa == pRolEmpresa.IdRolEmpresa && reu.IdUsuario == pRolEmpresa.RolEmpresaUsuario.Single().IdUsuario).Single()).State = EntityState.Detached;
                mContexto.Entry(rolAEditar).State = EntityState.Detached;
            }
            catch (Exception ex)
            {
                throw new PsigException(ConstantesUsuario.GetDescripcion(3), ex, 3);
            }

            DbTransaction transaction = null;
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref transaction);
            bool libero = true;
            PsigException excepcionPsig = null;

            try
            {
                //abro transaccion
                mContexto.Database.UseTransaction(transaction);

                int? segundosEspera = null;
                ComponenteParametroGlobalEmpresaUsuario compParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                ParametroGlobalEmpresaUsuario parGlobEmpUsu = compParametroGlobalEmpresaUsuario.ParametroGetPorNombre(rAEditarEmpresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (parGlobEmpUsu != null)
                    segundosEspera = Convert.ToInt32(parGlobEmpUsu.Valor);

                // Here IdRolEmpresa comes first, matching the order of the values array on the
                // next line.
                string[] nombreItems = new string[2] { "IdRolEmpresa", "IdUsuario" };
                object[] valorItems = new object[2] { pRolEmpresa.IdRolEmpresa, pRolEmpresa.RolEmpresaUsuario.Single().IdUsuario };
                RolEmpresaUsuario rolEuser;
                var resultado = mAssemblyLock.EjecutarSentenciaLock<RolEmpresaUsuario>(mContexto, nombreItems, valorItems, out rolEuser, segundosEspera);
                if (resultado.Codigo == 0)
                {
                    //actualizo
                    mContexto.RolEmpresaUsuario.Attach(rolEuser);
                    //valido que las versiones de filas sean iguales -> valido con las versiones de pObjeto 
                    rolAEditar = rolEuser.RolEmpresa;
                    // Versions are compared against the single link of the request; a mismatch
                    // adds code 9 and skips every change.
                    if (rolEuser.EqualsVersionFila(pRolEmpresa.RolEmpresaUsuario.Single()))
                    {
                        //guardo en la base el cambio
                        //Si está tildado en el viejo ponerlo en falso
                        if (pRolEmpresa.RolEmpresaUsuario.Single().EsBase)
                        {
                            // Example: the user is base in role A and this edit marks role B as
                            // base. The query returns A's link, it is reset to false and saved,
                            // and B is set to true below.
                            var listaReu = RolEmpresaUsuarioGetRolesPrioritarios(rolEuser.IdUsuario, rolEuser.RolEmpresa.IdEmpresa);
                            foreach (var i in listaReu)
                            {
                                i.EsBase = false;
                            }
                            try
                            {
                                //Guardo los cambios generales del update
                                //(clave de versionado) no hay problema -> avanza y sobreescribe
                                ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                            }
                            catch (PsigException psEx)
                            {
                                //Guardo los cambios generales del update
                                throw new PsigException(Constantes.GetDescripcion(psEx.Codigo), psEx, psEx.Codigo);
                            }
                        }
                        rolEuser.EsBase = pRolEmpresa.RolEmpresaUsuario.Single().EsBase;
                        // Bumping VersionFila makes later edits that still hold the old version
                        // fail the EqualsVersionFila check.
                        rolEuser.VersionFila++;
                        // An empty RolEmpresa is recorded as the Update entry, not the edited
                        // link.
                        CargarDatosEntidadADiccionario(new RolEmpresa(), Metodos.Update, pDiccionario, pPrograma);
                        try
                        {
                            //Guardo los cambios generales del update
                            //(clave de versionado) no hay problema -> avanza y sobreescribe
                            ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                        }
                        catch (PsigException psEx)
                        {
                            throw new PsigException(Constantes.GetDescripcion(psEx.Codigo), psEx, psEx.Codigo);
                        }
                        // The explosion runs only when EsBase changed; a save with the same value
                        // commits without re-exploding.
                        if (estaEllogueado)
                        {
                            PermisosExplotados.PermisosUsuariosExplotados pue = new PermisosExplotados.PermisosUsuariosExplotados();
                            Usuario pUsuario = rolEuser.Usuario;
                            try
                            {
                                pue.RolEmpresaUsuarioEditar(mContexto, rolEuser.RolEmpresa, pUsuario, mConnectionString, mAssemblyLock);
                            }
                            catch (Exception ex)
                            {
                                throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                            }
                        }
                        transaction.Commit();
                        // The export also requires both an EsBase change and a company with
                        // TrabajaEnSeven set.
                        if (estaEllogueado)
                        {
                            if (trabajaEnSeven)
                            {
                                libero = false;
                                try
                                {
                                    //no requiere explotación porque esto es una UPDATE y lo que estamos cambiando es la relación del rol, no las entidades relacionadas en si mismas
                                    SevenAuthComponente.Peltezo.Rutina rProcesoPsig = new SevenAuthComponente.Peltezo.Rutina(rolEuser.RolEmpresa.Empresa, mConnectionString);
                                    Tuple<string, Exception> error = rProcesoPsig.ExportarPermisosAEmpresa(mContexto, rolEuser.RolEmpresa.IdEmpresa, true, true); //recupero el error que me pudo haber llegado
                                    if (error == null)
                                    {
                                        error = this.BorrarPermisosExplotados(rolEuser.RolEmpresa.IdEmpresa);

                                        if (error != null)
                                        {
                                            pValidaciones.Add(error);
                                        }
                                        else
                                        {
                                            libero = true;
                                        }
                                    }
                                    else
                                    {
                                        pValidaciones.Add(error);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    string tituloMensaje = Recursos.Mensajes.Error_Importar;
                                    pValidaciones.Add(new Tuple<string, Exception>(tituloMensaje, ex));
                                }
                            }
                        }
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(9), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(resultado.Codigo), resultado.ExcepcionPsig));
                }
                // Returns the locked link's role, read through rolEuser's navigation.
                return rolEuser.RolEmpresa;
            }
            catch (ArgumentNullException aNullX)
            {
                var msj = Constantes.GetDescripcion(204);
                excepcionPsig = new PsigException(msj, aNullX, 204);
                transaction.Rollback();
                throw new PsigException(msj, aNullX, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ocEx)
            {
                //levanto la excepción de base de datos desactualizada
                var codigoError = 121;
                var msj = Constantes.GetDescripcion(codigoError);
                excepcionPsig = new PsigException(msj, ocEx, codigoError);
                transaction.Rollback();
                throw new PsigException(msj, ocEx, codigoError);
            }
            catch (PsigException psEx)
            {
                excepcionPsig = psEx;
                transaction.Rollback();
                throw psEx;
            }
            catch (Exception generalX)
            {
                var msj = Constantes.GetDescripcion(200);
                excepcionPsig = new PsigException(msj, generalX, 200);
                transaction.Rollback();
                throw new PsigException(msj, generalX, 200);
            }
            finally
            {
                ManejoSemaforo.BorrarSemaforoExplotacion(rolAEditar.Empresa, mContexto, mAssemblyLock, pValidaciones, libero, excepcionPsig, trabajaEnSeven, mConnectionString); 
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Returns every link of the user whose role belongs to the company and whose EsBase is
        /// true, materialised as a list so callers can change and save them.
        /// </summary>
        private List<RolEmpresaUsuario> RolEmpresaUsuarioGetRolesPrioritarios(long pIdUsurio, long pIdEmpresa)
        {
            try
            {
                return mContexto.RolEmpresaUsuario.Where(reu => reu.IdUsuario == pIdUsurio && reu.RolEmpresa.IdEmpresa == pIdEmpresa && reu.EsBase == true).ToList();
            }
            catch (System.InvalidOperationException ioEx)
            {
                throw new PsigException(Constantes.GetDescripcion(201), ioEx, 201);
            }
            catch (Exception generalX)
            {
                throw new PsigException(Constantes.GetDescripcion(200), generalX, 200);
            }
        }
        /// <summary>
        /// Returns null when the user has no link to the role; InvalidOperationException is
        /// reported as code 201 and any other failure as code 200.
        /// </summary>
        public RolEmpresaUsuario RolEmpresaUsuarioGet(long pIdRolEmpresa, long pIdUsuario)
        {
            try
            {
                return mContexto.RolEmpresaUsuario.FirstOrDefault<RolEmpresaUsuario>(reu => reu.IdUsuario == pIdUsuario && reu.IdRolEmpresa == pIdRolEmpresa);
            }
            catch (System.InvalidOperationException ioEx)
            {
                throw new PsigException(Constantes.GetDescripcion(201), ioEx, 201);
            }
            catch (Exception generalX)
            {
                throw new PsigException(Constantes.GetDescripcion(200), generalX, 200);
            }
        }

    }
}
