/*
 * Reads and changes the links between company roles and entity actions (AccionEntidadRolEmpresa
 * rows) and their per-value data rows (AccionEntidadRolEmpresaDato), working through the Entity
 * Framework context inherited from EntidadesBase. The public batch operations share one sequence:
 * load the role, ask ManejoSemaforo whether the company may be exploded, open a connection and a
 * transaction, and loop over the base Insert, Update or Delete. They commit only when no
 * validation was recorded. For companies with TrabajaEnSeven they then export permissions and
 * clear exploded permissions, and in every case they release the semaphore and close the
 * connection. The row-level Do methods lock one row through mAssemblyLock, compare VersionFila,
 * change the data rows and keep PermisosUsuariosExplotados in step. ListaAccionesSobreDatos is set
 * by the batch methods before they call Update and is read by the update helpers, so it must be
 * assigned first.
 */
namespace SevenAuthComponente
{
    using UtilesGenerales;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SevenDatos;
    using System.Data.Entity;
    using System.Data.Common;
    using System.Data.Entity.Core;
    using UtilesGenerales.Excepciones;
    using SevenUtilidades;
    using SevenUtilidades.AuthComponente;
    using GenericClases;
    using System.Collections;
    using UtilesLogEntidad;
    using SevenAuthComponente.Peltezo;
    using SevenAuthComponente.PermisosExplotados;
    using PsigInterfaces;
    using System.Data.Entity.Core.Common.CommandTrees;
    using System.Diagnostics.Contracts;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
	/// Clase de componente para trabajar con AccionEntidadRolEmpresa
    /// </summary>
    public partial class ComponenteAccionEntidadRolEmpresa : EntidadesBase<AccionEntidadRolEmpresa>, IDisposable 
	{
        #region Constructores
        /// <summary>
        /// Inicializa una nueva instancia de la clase <see cref="ComponenteAccionEntidadRolEmpresa"/>.
        /// </summary>
        /// <param name="pConnectionString">Cadena conexion referente a la empresa</param>
        public ComponenteAccionEntidadRolEmpresa(string pConnectionString)
            : base(pConnectionString)
        { 
        }


        /// <summary>
        /// Inicializa una instancia de la clase <see cref="ComponenteAccionEntidadRolEmpresa"/>.
        /// </summary>
        /// <param name="pConnectionString">Cadena conexión referente a la empresa.</param>
        /// <param name="pFullClassNameLockMotor">Nombre del assemby que se usará para cargar la clase para el lock.</param>
        /// <param name="pEsPsig6">True si el motor de la aplicación es PSIG6. False en caso contrario.</param>
        public ComponenteAccionEntidadRolEmpresa(string pConnectionString, string pFullClassNameLockMotor, bool pEsPsig6) : base(pConnectionString, pFullClassNameLockMotor)
        { }


        /// <summary>
        /// Inicializa una nueva instancia de la clase <see cref="ComponenteAccionEntidadRolEmpresa"/>.
        /// </summary>
        /// <param name="pContext">El contexto.</param>
        /// <param name="pConnectionStringSistema">Cadena conexion referente al sistema</param>
        public ComponenteAccionEntidadRolEmpresa(SevenAuthEntities pContext, string pConnectionStringSistema)
            : base(pContext)
        {
            // This constructor reuses an existing context and keeps the system connection string.
            // The later steps that build ComponenteParametroGlobalEmpresaUsuario,
            // ComponenteRolEmpresa and Rutina read it from mConnectionString, so leaving it unset
            // here would break them.
            this.mConnectionString = pConnectionStringSistema;
        }

        #endregion

        /// <summary>
        /// Gets or sets the lista acciones sobre datos.
        /// </summary>
        /// <value>
        /// The lista acciones sobre datos.
        /// </value>
        private List<AccionesSobreDatos> ListaAccionesSobreDatos { get; set; }
        #region Get's

        /// <summary>
        /// Gets / Obtiene las entidades que tiene un rol determinado
        /// </summary>
        /// <param name="pIdRolEmpresa">Id del rol por el cual buscar</param>
        /// <returns>List</returns>
        public List<Entidad> AccionEntidadRolEmpresaGetEntidades(long pIdRolEmpresa)
        {
            // Every failure in this read, including lazy loading of the navigation properties
            // inside the loop, is rethrown as a PsigException: code 204 for ArgumentNullException
            // and 200 for anything else.
            try
            {
                // All links of the role are loaded into memory first, because the de-duplication
                // below walks navigation properties that the query does not project.
                List<AccionEntidadRolEmpresa> lAere = mContexto.AccionEntidadRolEmpresa.Where(aere => aere.IdRolEmpresa == pIdRolEmpresa).ToList();
                List<Entidad> listaEntidades = new List<Entidad>();
                foreach (AccionEntidadRolEmpresa unaAere in lAere)
                {
                    // Entities are de-duplicated by Codigo and the first link seen wins. Example:
                    // links on actions Alta and Baja of entity "A" plus one on entity "B" give the
                    // list [A, B].
                    if (!listaEntidades.Exists(en => en.Codigo == unaAere.AccionEntidad.Entidad.Codigo))
                        listaEntidades.Add(unaAere.AccionEntidad.Entidad);
                }
                // The result is sorted by Codigo, so the caller's order does not depend on the
                // order of the links in the database.
                return listaEntidades.OrderBy(x => x.Codigo).ToList();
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
        /// Gets / Obtiene las entidades disponibles para un rol determinado
        /// </summary>
        /// <param name="pIdRolEmpresa">Id del rol por el cual buscar</param>
        /// <returns>List</returns>
        public List<Entidad> AccionEntidadRolEmpresaGetEntidadesDisponibles(long pIdRolEmpresa)
        {
            // The same two-code wrapping of exceptions applies here: 204 for
            // ArgumentNullException, 200 for the rest.
            try
            {
                // This loads the role's links so the set of entity ids already in use can be built
                // in memory.
                List<AccionEntidadRolEmpresa> lAere = mContexto.AccionEntidadRolEmpresa.Where(aere => aere.IdRolEmpresa == pIdRolEmpresa).ToList();
                List<long> listaEntidades = new List<long>();
                foreach (AccionEntidadRolEmpresa unaAere in lAere)
                {
                    // Only distinct IdEntidad values are kept. Duplicates would not change the
                    // result, but they would lengthen the id list sent to the database.
                    if (!listaEntidades.Contains(unaAere.AccionEntidad.IdEntidad))
                        listaEntidades.Add(unaAere.AccionEntidad.IdEntidad);
                }
                // This is the complement query: Contains on the local list becomes a NOT IN
                // filter. Example: a role with actions on entities 3 and 5 gets every entity
                // except 3 and 5, and a role with no links gets every entity.
                return mContexto.Entidad.Where(en => !listaEntidades.Contains(en.IdEntidad)).ToList();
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
        /// Gets/Obtiene las AccionesEntidad del Rol seleccionado y la Entidad seleccionada
        /// </summary>
        /// <param name="pIdRolEmpresa">Id del rol</param>
        /// <param name="pIdEntidad">Id de la Entidad</param>
        /// <returns>List de AccionEntidad</returns>
        public List<AccionEntidad> AccionEntidadRolEmpresaGetAccionesDeEntidad(long pIdRolEmpresa, long pIdEntidad)
        {
            try
            {
                // Both conditions run in the database, so only links of this role whose action
                // belongs to the given entity are loaded.
                List<AccionEntidadRolEmpresa> lAere = mContexto.AccionEntidadRolEmpresa.Where(aere => 
                                                                                            aere.IdRolEmpresa == pIdRolEmpresa && 
                                                                                            aere.AccionEntidad.IdEntidad == pIdEntidad).ToList();
                List<AccionEntidad> listaAr = new List<AccionEntidad>();
                foreach (AccionEntidadRolEmpresa unaAere in lAere)
                {
                    // Actions are de-duplicated by IdAccionEntidad and returned in query order,
                    // not sorted.
                    if (!listaAr.Exists(en => en.IdAccionEntidad == unaAere.IdAccionEntidad))
                        listaAr.Add(unaAere.AccionEntidad);
                }
                return listaAr;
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
        /// Inserta la AccionEntidadRolEmpresa pasada por parametro
        /// </summary>
        /// <param name="pObjeto">Objeto a insertar</param>
        /// <param name="pValidaciones">Lista de validaciones que se realizaron en el componente</param>
        /// <param name="InsertActivacionSinLink">Indica si la insercion es de una activacion sin link</param>
        /// <returns>Retorna la AccionEntidadRolEmpresa insertada</returns>
        override protected AccionEntidadRolEmpresa DoInsert(AccionEntidadRolEmpresa pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            // The new link is added to the context, and the save goes through mAssemblyLock rather
            // than straight to the context. Inside a batch method, this save enlists in that
            // method's transaction.
            mContexto.AccionEntidadRolEmpresa.Add(pObjeto);
            try
            {
                mAssemblyLock.SaveChanges(mContexto);
            }
            catch (PsigException exIG)
            {
                // The lock layer's error code is kept, and its description is taken from the
                // ConstanteAccionSistemaRolEmpresa table for that same code.
                throw new PsigException(ConstanteAccionSistemaRolEmpresa.GetDescripcion(exIG.Codigo), exIG, exIG.Codigo);
            } 
            // The same instance that was passed in is returned.
            return (pObjeto);
        } 
        #endregion

        #region Update's

        /// <summary>
        /// Realiza el update de pObjeto
        /// </summary>
        /// <param name="pObjeto">Objeto a actualizar</param>
        /// <param name="pContante">Contante que me indica el tipo de actualizacion a realizar</param>
        /// <param name="pValidaciones">Lista de validaciones que se realizaron en el componente</param>
        /// <param name="pDiccionario">Para cargar atributos de una entidad</param>
        /// <returns>Retorna AccionEntidadRolEmpresa</returns>
        override protected AccionEntidadRolEmpresa DoUpdate(AccionEntidadRolEmpresa pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            // The constant chooses which routine applies the edit. Each batch method passes its
            // own constant through the base Update: "Entidad" for criterion changes, and the two
            // Dato constants for adding or removing data values.
            switch (pContante)
            {
                case "Entidad":
                    {
                        // The literal string is passed on as the program name under which the
                        // change is recorded in pDiccionario.
                        return AccionEntidadRolEmpresaModificar(pObjeto, pValidaciones, pDiccionario, "Modificar Accion Entidad Rol Empresa");
                    }
                case "AgregarDatoEnAccionEntidadRolEmpresa":
                    {
                        // Adding data values reads the shared ListaAccionesSobreDatos, so the
                        // caller must have set it before Update.
                        return AgregarDatosEnEstructura(pObjeto, pValidaciones, pDiccionario, "Agregar Accion Entidad Rol Empresa");
                    }
                case "EliminarDatoEnAccionEntidadRolEmpresa":
                    {
                        // Removing data values uses the data rows carried by pObjeto itself, not
                        // the shared list.
                        return EliminarDatosEnEstructura(pObjeto, pValidaciones, pDiccionario, "Elimminar Accion Entidad Rol Empresa");
                    }
            }
            // An unknown constant changes nothing and yields null.
            return null;
        }
        #endregion
        #region Delete's
        /// <summary>
        /// Delete objeto
        /// </summary>
        /// <param name="pObjeto">Objeto a borrar</param>
        /// <param name="pValidaciones">Lista de validaciones que se realizaron en el componente</param>
        /// <returns>Retorna el objeto</returns>
        override protected AccionEntidadRolEmpresa DoDelete(AccionEntidadRolEmpresa pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            // The lock attempt count stays null unless the global parameter exists. What null
            // means is left to EjecutarSentenciaLock.
            int? vIntentosPermitidos = null;
            ComponenteParametroGlobalEmpresaUsuario componenteParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(this.mConnectionString);
            // The parameter is looked up by the installation's generic company and the name
            // "IntentosBloqueoRegistro". The navigation chain from RolEmpresa to Instalacion must
            // be loadable on pObjeto.
            ParametroGlobalEmpresaUsuario vParametroGlobalEmpresaUsuario = componenteParametroGlobalEmpresaUsuario.ParametroGetPorNombre(pObjeto.RolEmpresa.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
            if (vParametroGlobalEmpresaUsuario != null)
            {
                // The stored text is converted with Convert.ToInt32, so a non-numeric value throws
                // a FormatException.
                vIntentosPermitidos = Convert.ToInt32(vParametroGlobalEmpresaUsuario.Valor);
            }

            // The column-name and column-value arrays are parallel, so each position pairs a
            // column with the value it must equal in the lock statement.
            string[] vNombreCampoCondicion = new String[] { "IdAccionEntidadRolEmpresa" };
            Object[] vValorCampoCondicion = new Object[] { pObjeto.IdAccionEntidadRolEmpresa };
            AccionEntidadRolEmpresa unAccionEntidadRolEmpresaLock;

            // marca interna
            if (this.mAssemblyLock.EjecutarSentenciaLock<AccionEntidadRolEmpresa>(mContexto, vNombreCampoCondicion, vValorCampoCondicion, out unAccionEntidadRolEmpresaLock, vIntentosPermitidos).Codigo == 0)
            {
                // The row returned by the lock is attached to, or replaced by, the instance the
                // context already tracks, so the removal below acts on a tracked entity.
                AttachToOrGet<AccionEntidadRolEmpresa>("AccionEntidadRolEmpresa", ref unAccionEntidadRolEmpresaLock);
                // A copy is taken before anything is cleared, so the caller gets back the link as
                // it was, data rows included.
                AccionEntidadRolEmpresa unAccionEntidadRolEmpresaBackup = unAccionEntidadRolEmpresaLock.CrearCopia();
                // The child data rows are removed first and saved in their own step, so that the
                // parent row is deleted only after its dependants are gone.
                unAccionEntidadRolEmpresaLock.AccionEntidadRolEmpresaDato.Clear();

                try
                {
                    // If saving the child rows fails, the caller's catch blocks roll back the
                    // surrounding transaction.
                    mAssemblyLock.SaveChanges(mContexto);
                }
                catch (PsigException ex)
                {
                    // The message is fixed at description 35, but the inner error code is kept.
                    throw new PsigException(ConstanteAccionEntidadRolEmpresa.GetDescripcion(35), ex, ex.Codigo);
                }

                try
                {
                    // The parent is removed and saved separately, and any failure is reported with
                    // description 355 filled in with description 407.
                    mContexto.AccionEntidadRolEmpresa.Remove(unAccionEntidadRolEmpresaLock);
                    mAssemblyLock.SaveChanges(mContexto);
                }
                catch (PsigException ex)
                {
                    throw new PsigException(string.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(407)), ex, ex.Codigo);
                }
                // The caller receives the pre-delete copy; EliminarEntidades collects these copies
                // to remove the matching exploded permissions.
                return unAccionEntidadRolEmpresaBackup;
            }
            else
            {
                // A non-zero lock result means the row could not be locked, and the delete ends
                // with code 311.
                throw new PsigException(Constantes.GetDescripcion(311), 311);
            }
        }

        /// <summary>
        /// Eliminar ACCIÓN ENTIDAD ROL EMPRESA y Entidades
        /// </summary>
        /// <param name="pListaAccionEntidadRolEmpresa">ACCIÓN ENTIDAD ROL EMPRESA a descartar</param>
        /// <param name="pRolEmpresa">ROL EMPRESA al que se eliminaran las ENTIDADES</param>
        /// <param name="pValidaciones">validaciones</param>
        /// <param name="pPrograma">Programa</param>
        public void EliminarEntidades(List<AccionEntidadRolEmpresa> pListaAccionEntidadRolEmpresa,
                                RolEmpresa pRolEmpresa,
                                List<Tuple<string, Exception>> pValidaciones, string pPrograma)
        {
            // The transaction stays null until BeginTransaction fills it through the ref argument.
            DbTransaction vTransaccion = null;
            // The lock helper must be loaded before mAssemblyLock is used by the semaphore check
            // and by the saves.
            LoadAssemblyLock();
            // This flag is captured before the transaction so that the finally block can tell the
            // semaphore release whether the company takes the export path.
            bool vEsVisorGatewayPermisosUsuarios = false;
            // Failures in this preparation phase happen before any connection or transaction is
            // opened, so nothing has to be rolled back here.
            try
            {
                // A missing role is rejected with code 105, and the catch below wraps it again
                // under the same code.
                if (pRolEmpresa == null)
                {
                    throw new PsigException(Constantes.GetDescripcion(105), 105);
                }

                // TrabajaEnSeven decides whether permissions are exported to the company after the
                // commit.
                vEsVisorGatewayPermisosUsuarios = pRolEmpresa.Empresa.TrabajaEnSeven;               
                // PuedoExplotar returns a message when the company's permissions cannot be
                // exploded now, and an empty or blank string when they can.
                string vPuedeExplotar = ManejoSemaforo.PuedoExplotar(pRolEmpresa.Empresa, this.mContexto, this.Usuario.IdUsuario, this.mAssemblyLock);
                if (!string.IsNullOrWhiteSpace(vPuedeExplotar))
                {
                    pValidaciones.Add(new Tuple<string, Exception>(vPuedeExplotar, null));
                    // When blocked, the message goes into pValidaciones and the method returns
                    // before opening a connection. The semaphore is then not released here.
                    return;
                }

                //Hago un attach de la EMPRESA, para que quede registrado en el contexto, y no matcheano el TAG con el recien abierto
                mContexto.Entry(pRolEmpresa).State = EntityState.Unchanged;
            }
            catch (Exception ex)
            {
                // Every preparation error, including the PsigException raised for a null role,
                // surfaces as code 105.
                throw new PsigException(Constantes.GetDescripcion(105), ex, 105);
            }

            // The connection is opened explicitly so that the transaction started next stays on it
            // for every save in the loop.
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref vTransaccion);
            // The export flag starts true. It drops to false when the export path begins and
            // returns to true only if both the export and the clearing of exploded permissions
            // succeed; the semaphore release receives its final value.
            bool vExportar_ = true;
            // The error is remembered here so the finally block can pass it to the semaphore
            // release even though the exception is rethrown.
            PsigException vErrorPsig = null;
            try
            {
                // The context is told to use this transaction, so every SaveChanges made through
                // Delete and DoDelete joins it.
                mContexto.Database.UseTransaction(vTransaccion);
                List<AccionEntidadRolEmpresa> vListaAereEliminados = new List<AccionEntidadRolEmpresa>();

                // Each link is deleted through the base Delete. Lock failures or other validations
                // land in pValidaciones instead of stopping the loop.
                foreach (AccionEntidadRolEmpresa unaAere in pListaAccionEntidadRolEmpresa)
                {
                    AccionEntidadRolEmpresa vAereEliminado = Delete(unaAere, pValidaciones, pPrograma);

                    // Only links whose delete returned a copy are used to clean exploded
                    // permissions.
                    if (vAereEliminado != null)
                    {
                        vListaAereEliminados.Add(vAereEliminado);
                    }
                }

                // The check runs on the caller's list, so any entry in it, even one present before
                // the call, prevents the commit and the permission clean-up.
                if (pValidaciones.Count == 0)
                {
                    if (vTransaccion != null)
                    {
                        ///Borrar accion entidad en la lista de explotados
                        PermisosUsuariosExplotados vPermisosExplotados = new PermisosUsuariosExplotados();

                        try
                        {
                            // Exploded permissions for the deleted links are removed inside the
                            // same transaction, so they are rolled back together with the deletes
                            // if anything fails.
                            vPermisosExplotados.BorrarEntidadesAccionEntidadRolEmpresa(mContexto, pRolEmpresa, vListaAereEliminados, mAssemblyLock);
                        }
                        catch (PsigException ef)
                        {
                            // Any failure while clearing exploded permissions surfaces as code 33.
                            // The outer PsigException catch then rolls the transaction back.
                            throw new PsigException(Constantes.GetDescripcion(33), ef, 33);
                        }
                        catch (Exception ex)
                        {
                            throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                        }

                        // The commit happens before the export, so export problems are reported as
                        // validations and no longer undo the deletes.
                        vTransaccion.Commit();

                        // Only companies with TrabajaEnSeven take the export path; for the rest
                        // the export flag stays true.
                        if (vEsVisorGatewayPermisosUsuarios)
                        {
                            //Importar permisos
                            vExportar_ = false;
                            // Errors in this block are caught and added to pValidaciones rather
                            // than thrown, because the data is already committed.
                            try
                            {
                                Rutina vRutinaEmpresa = new Rutina(pRolEmpresa.Empresa, this.mConnectionString);
                                // A null return from the export means success; otherwise the
                                // returned message and exception are recorded.
                                Tuple<string, Exception> vRetorno = vRutinaEmpresa.ExportarPermisosAEmpresa(this.mContexto, pRolEmpresa.IdEmpresa, true, true);
                                if (vRetorno == null)
                                {
                                    // After a successful export, the company's exploded
                                    // permissions are cleared, and again a null result means
                                    // success.
                                    vRetorno = BorrarPermisosExplotados(pRolEmpresa.IdEmpresa);

                                    if (vRetorno != null)
                                    {
                                        pValidaciones.Add(vRetorno);
                                    }
                                    else
                                    {
                                        vExportar_ = true;
                                    }                                    
                                }
                                else
                                {
                                    pValidaciones.Add(vRetorno);
                                }
                            }
                            catch (Exception ex)
                            {
                                // An unexpected exception during the export is recorded with the
                                // Error_Importar message plus the exception.
                                string msj = Recursos.Mensajes.Error_Importar;
                                pValidaciones.Add(new Tuple<string, Exception>(msj, ex));
                            }                            
                        }
                    }
                }
            }
            catch (ArgumentNullException ex)
            {
                // Each catch records the error for the finally block, rolls back, and rethrows a
                // PsigException: 204 for null arguments, 121 for concurrency conflicts, the
                // original PsigException unchanged, and 200 for anything else.
                vErrorPsig = new PsigException(Constantes.GetDescripcion(204), ex, 204);
                vTransaccion.Rollback();// Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (OptimisticConcurrencyException ex)
            {
                // A concurrency conflict from Entity Framework becomes code 121.
                int vCodigo = 121;
                vErrorPsig = new PsigException(Constantes.GetDescripcion(vCodigo), ex, vCodigo);
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(vCodigo), ex, vCodigo);
            }
            catch (PsigException ex)
            {
                // A PsigException is stored and rethrown as is, so its original code, such as 33
                // or 311, reaches the caller.
                vErrorPsig = ex;
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other exception becomes code 200 after the rollback.
                vErrorPsig = new PsigException(Constantes.GetDescripcion(200), ex, 200);
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
            finally
            {
                // The semaphore release runs after success and after failure, and receives the
                // export flag, the recorded error and whether the company takes the export path.
                ManejoSemaforo.BorrarSemaforoExplotacion(pRolEmpresa.Empresa, this.mContexto, this.mAssemblyLock, pValidaciones, vExportar_, vErrorPsig, vEsVisorGatewayPermisosUsuarios, this.mConnectionString);
                // The connection opened for the transaction is closed on every exit from the
                // transactional phase.
                this.mContexto.Database.Connection.Close();
            }
        }

        #endregion

        #region Testing
        /// <summary>
        /// Agregar ENTIDADES seleccionadas
        /// </summary>
        /// <param name="pIdRolEmpresa">Id del ROL EMPRESA al que se agregaran las ENTIDADES</param>
        /// <param name="pListaIdEntidades">lista con los Ids de las ENTIDADES seleccionadas para agregar al ROL EMPRESA</param>
        /// <param name="pCriterioGeneral">Criterio del campo Positivo en ACCIÓN ENTIDAD ROL EMPRESA</param>
        /// <param name="pValidaciones">Lista de validaciones que se producen en el método</param>
        /// <returns>Devuelve una cadena vacía si la operación es exitosa o un mensaje de error</returns>
        public string AgregarEntidades(long pIdRolEmpresa, List<long> pListaIdEntidades, Nullable<bool> pCriterioGeneral, List<Tuple<string, Exception>> pValidaciones)
        {
            // An empty id list is reported with ConstantesEntidad 27 and null is returned, before
            // the lock helper, the semaphore or any connection is touched.
            if (pListaIdEntidades.Count == 0)
            {
                pValidaciones.Add(new Tuple<string, Exception>(ConstantesEntidad.GetDescripcion(27), null));
                return null;
            }
            // The lock helper must be loaded here because the inserts save through mAssemblyLock.
            LoadAssemblyLock();
            // This value is never assigned afterwards, so a completed run returns null, while a
            // blocked semaphore returns an empty string.
            string vMensajeRetorno = null;

            // This counter numbers the requested ids in order, so a missing entity can be reported
            // by position.
            int vCantidadRegistrosCopiados = 0;
            DbTransaction vTransaccion = null;
            RolEmpresa vRolEmpresa;
            bool vExportar = true;
            bool vEsGatewayGuardaPermisosUsuarios = false;
            PsigException vErrorPsig = null;
            try
            {
                // The role is read once here only to check the semaphore and to decide the export
                // path.
                vRolEmpresa = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == pIdRolEmpresa).FirstOrDefault();

                // A missing role raises code 105, and the catch below rewraps it as 105.
                if (vRolEmpresa == null)
                {
                    throw new PsigException(ConstantesUsuario.GetDescripcion(105), 105);
                }

                // TrabajaEnSeven decides the export after the commit, but only when a general
                // criterion was given.
                vEsGatewayGuardaPermisosUsuarios = vRolEmpresa.Empresa.TrabajaEnSeven;
                string vPuedeExplotar = ManejoSemaforo.PuedoExplotar(vRolEmpresa.Empresa, this.mContexto, this.Usuario.IdUsuario, this.mAssemblyLock);
                if (!string.IsNullOrWhiteSpace(vPuedeExplotar))
                {
                    pValidaciones.Add(new Tuple<string, Exception>(vPuedeExplotar, null));
                    // When the semaphore blocks, the message is recorded and an empty string is
                    // returned with no transaction opened.
                    return "";
                }

                //Hago un attach del ITEM, para que quede registrado en el contexto, y no matcheano el TAG con el recien abierto
                mContexto.Entry(vRolEmpresa).State = EntityState.Unchanged;
            }
            catch (Exception ex)
            {
                throw new PsigException(ConstantesUsuario.GetDescripcion(105), ex, 105);
            }

            // The connection is opened and the transaction begun before any insert, so every row
            // added for every entity is committed or rolled back together.
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref vTransaccion);

            try
            {
                // All saves from Insert and DoInsert below join this transaction.
                mContexto.Database.UseTransaction(vTransaccion);
                List<AccionEntidadRolEmpresa> vListaAereCopiados = new List<AccionEntidadRolEmpresa>();
                // The role is read again inside the transaction and replaces the earlier instance,
                // which the finally block later uses.
                RolEmpresa vRolEmpresaAux = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == pIdRolEmpresa).FirstOrDefault();
                vRolEmpresa = vRolEmpresaAux;
                if (vRolEmpresaAux != null)
                {
                    // Each requested id is processed in list order, and its position feeds the
                    // missing-entity message.
                    foreach (int IdEntidad in pListaIdEntidades)
                    {
                        Entidad vEntidad = mContexto.Entidad.Where(en => en.IdEntidad == IdEntidad).FirstOrDefault();
                        
                        if (vEntidad != null)
                        {
                            // One link is created for every action of the entity. Example: an
                            // entity with actions Alta, Baja and Consulta gives three new links
                            // for the role.
                            foreach (AccionEntidad unaAccionEntidad in vEntidad.AccionEntidad)
                            {
                                AccionEntidadRolEmpresa vAccionEntidadRolEmpresa = new AccionEntidadRolEmpresa();
                                vAccionEntidadRolEmpresa.AccionEntidad = unaAccionEntidad;
                                vAccionEntidadRolEmpresa.IdRolEmpresa = pIdRolEmpresa;
                                // The nullable general criterion is copied to each link as given,
                                // so null stores null.
                                vAccionEntidadRolEmpresa.CriterioAuthPositivo = pCriterioGeneral;
                                // Each link goes through the base Insert with the program name,
                                // and the new rows are also collected for the exploded-permission
                                // update.
                                this.Insert(vAccionEntidadRolEmpresa, pValidaciones, "Agregar Accion Entidad Rol Empresa");
                                vListaAereCopiados.Add(vAccionEntidadRolEmpresa);
                            }
                        }
                        else
                        {   
                            // The ordinal uses the counter before it is incremented. Example: for
                            // ids [7, 99] where 99 does not exist, the message is formatted with
                            // "1º".
                            pValidaciones.Add(new Tuple<string, Exception>(
                                string.Format(ConstantesEntidad.GetDescripcion(3), vCantidadRegistrosCopiados + "º"), null));
                        }
                        // The counter advances for found and missing ids alike, so positions match
                        // the caller's list.
                        vCantidadRegistrosCopiados++;
                    }
                }
                else
                {
                    // If the role vanished between the two reads, ConstantesRolEmpresa 3 is
                    // recorded and nothing is committed.
                    pValidaciones.Add(new Tuple<string, Exception>(
                                string.Format(ConstantesRolEmpresa.GetDescripcion(3)), null));
                }
                if (pValidaciones.Count == 0)
                {
                    if (vTransaccion != null)
                    {
                        // Exploded permissions are added only when a general criterion was given;
                        // with null, the links are committed without any explosion.
                        if (pCriterioGeneral.HasValue)
                        {
                            //Copiar permisos
                            PermisosUsuariosExplotados vPermisosExplotados = new PermisosUsuariosExplotados();

                            try
                            {
                                // This runs before the commit, so a failure here, reported as code
                                // 33, rolls back the inserted links too.
                                vPermisosExplotados.AgregarEntidadesAccionEntidadRolEmpresa(mContexto, vRolEmpresa, vListaAereCopiados, mAssemblyLock);
                            }
                            catch (PsigException ef)
                            {
                                throw new PsigException(Constantes.GetDescripcion(33), ef, 33);
                            }
                            catch (Exception ex)
                            {
                                throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                            }
                        }

                        // The links and their exploded permissions are committed together.
                        vTransaccion.Commit();

                        // The export after the commit follows the same condition: a criterion must
                        // be present and the company must have TrabajaEnSeven.
                        if (pCriterioGeneral.HasValue)
                        {
                            if (vEsGatewayGuardaPermisosUsuarios)
                            {
                                //Importar permisos
                                vExportar = false;
                                try{ 
                                SevenAuthComponente.Peltezo.Rutina vRutina = new SevenAuthComponente.Peltezo.Rutina(vRolEmpresa.Empresa, this.mConnectionString);
                                // Here the export is called with both flags true, the same as
                                // after deleting entities.
                                Tuple<string, Exception> vRetorno = vRutina.ExportarPermisosAEmpresa(this.mContexto, vRolEmpresa.IdEmpresa, true, true);
                                if (vRetorno == null)
                                {
                                    // A successful export is followed by clearing exploded
                                    // permissions, and only when both return null is the export
                                    // flag set back to true.
                                    vRetorno = BorrarPermisosExplotados(vRolEmpresa.IdEmpresa);
                                    if (vRetorno != null)
                                    {
                                        pValidaciones.Add(vRetorno);
                                    }
                                    else
                                    {
                                        vExportar = true;
                                    }
                                }
                                else
                                {
                                    pValidaciones.Add(vRetorno);
                                }
                            }
                            catch (Exception ex)
                            {
                                string msj = Recursos.Mensajes.Error_Importar;
                                pValidaciones.Add(new Tuple<string, Exception>(msj, ex));
                            }                                
                            }
                        }
                    }
                }
                // The return value is null in every completed run; the outcome is carried in
                // pValidaciones.
                return (vMensajeRetorno);
            }
            catch (ArgumentNullException ex)
            {
                // As in the other batch methods, each catch records the error, rolls back and
                // rethrows with code 204, 121, the original code, or 200.
                vErrorPsig = new PsigException(Constantes.GetDescripcion(204), ex, 204);
                vTransaccion.Rollback();// Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (OptimisticConcurrencyException ex)
            {
                int vCodigo = 121;
                vErrorPsig = new PsigException(Constantes.GetDescripcion(vCodigo), ex, vCodigo);
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(vCodigo), ex, vCodigo);
            }
            catch (PsigException ex)
            {
                vErrorPsig = ex;
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw ex;
            }
            catch (Exception ex)
            {
                vErrorPsig = new PsigException(Constantes.GetDescripcion(200), ex, 200);
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
            finally
            {
                // The semaphore is released through the role read inside the transaction, along
                // with the export flag and any recorded error.
                ManejoSemaforo.BorrarSemaforoExplotacion(vRolEmpresa.Empresa, this.mContexto, this.mAssemblyLock, pValidaciones, vExportar, vErrorPsig, vEsGatewayGuardaPermisosUsuarios, this.mConnectionString);
                this.mContexto.Database.Connection.Close();

            }
        }
        #endregion

        /// <summary>
        /// Método que lista las AccionEntidadRolEmpresa de un rol para la Entidad pasada por parámetro.
        /// </summary>		
        /// <param name="pIdRolEmpresa">Id del Rol a buscar</param>
        /// <param name="pIdEntidad">Id de la Entidad a buscar</param>
        /// <returns>Retorna las AccionEntidadRolEmpresa del rol y la entidad pasados por parámetro.</returns>
        public List<AccionEntidadRolEmpresa> AccionEntidadRolEmpresaGet(long pIdRolEmpresa, long pIdEntidad)
        {
            try
            {
                // The list is neither de-duplicated nor sorted; each row pairs this role with one
                // action of the entity.
                return mContexto.AccionEntidadRolEmpresa.Where(aere => aere.IdRolEmpresa == pIdRolEmpresa && aere.AccionEntidad.IdEntidad == pIdEntidad).ToList();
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
        /// Gets/Obtiene las AccionEntidadRolEmpresa con criterio de seguridad por Id
        /// </summary>
        /// <param name="pIdAccionEntidadRolEmpresa">Id AccionEntidadRolEmpresa</param>
        /// <returns>AccionEntidadRolEmpresa</returns>
        public AccionEntidadRolEmpresa AccionEntidadRolEmpresaGet(long pIdAccionEntidadRolEmpresa)
        {
            try
            {
                // This returns the single link with this id, or null when none exists.
                return mContexto.AccionEntidadRolEmpresa
                    .Where(aere => aere.IdAccionEntidadRolEmpresa == pIdAccionEntidadRolEmpresa)
                    .FirstOrDefault();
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
        /// Gets/Obtiene las AccionEntidadRolEmpresa con criterio de seguridad
        /// </summary>
        /// <param name="pIdRolEmpresa">Id del Rol a buscar</param>
        /// <param name="pIdEntidad">Id de la Entidad a buscar</param>
        /// <param name="pCodigo">Código de la Accion a buscar con criterio de seguridad</param>
        /// <returns>AccionEntidadRolEmpresa con criterio de seguridad</returns>
        public List<AccionEntidadRolEmpresa> AccionEntidadRolEmpresaGet(long pIdRolEmpresa, long pIdEntidad, string pCodigo)
        {
            try
            {
                // All links of the role for the entity are loaded, together with their data rows
                // through navigation.
                List<AccionEntidadRolEmpresa> vListaAccionEntidadRolEmpresa = mContexto.AccionEntidadRolEmpresa
                    .Where(aere => aere.IdRolEmpresa == pIdRolEmpresa && aere.AccionEntidad.IdEntidad == pIdEntidad).ToList();

                foreach (AccionEntidadRolEmpresa unaAere in vListaAccionEntidadRolEmpresa)
                {
                    // For each link, the data row whose Valor equals pCodigo is looked for; when
                    // several match, the first one wins.
                    AccionEntidadRolEmpresaDato vLista = unaAere.AccionEntidadRolEmpresaDato.Where(aered => aered.Valor == pCodigo).FirstOrDefault();

                    if (vLista != null)
                    {
                        // The data row's criterion overwrites the link's criterion on the tracked
                        // entity. Example: a link with true and a data row "X" with false, queried
                        // with "X", comes back with false. This change is only in memory, and a
                        // later SaveChanges on the same context would store it.
                        unaAere.CriterioAuthPositivo = vLista.CriterioAuthPositivo;
                    }
                }

                return vListaAccionEntidadRolEmpresa;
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
        /// Método que devuelve los AccionEntidadRolEmpresa de un rol seleccionado.
        /// </summary>
        /// <param name="pIdRolEmpresa">Id RolEmpresa.</param>
        /// <returns>List AccionEntidadRolEmpresa</returns>
        public List<AccionEntidadRolEmpresa> AccionEntidadRolEmpresaGetDeRol(long pIdRolEmpresa)
        {
            try
            {
                // This returns every link of the role, without filtering by entity or sorting.
                return mContexto.AccionEntidadRolEmpresa.Where(aere => aere.IdRolEmpresa == pIdRolEmpresa).ToList();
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
        /// Método que busca una AccionEntidadRolEmpresa por id
        /// </summary>
        /// <param name="pIdAccionEntidadRolEmpresa">id de la AccionEntidadRolEmpresa</param>
        /// <returns>AccionEntidadRolEmpresa</returns>
        public AccionEntidadRolEmpresa AccionEntidadRolEmpresaGetUna(long pIdAccionEntidadRolEmpresa)
        {
            try
            {
                // This lookup behaves like AccionEntidadRolEmpresaGet with a single id and returns
                // null when the link is absent.
                return mContexto.AccionEntidadRolEmpresa
                            .Where(aere => aere.IdAccionEntidadRolEmpresa == pIdAccionEntidadRolEmpresa)
                            .FirstOrDefault();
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
        /// Modificar el campo "Criterio seguridad" en cada AccionEntidadRolEmpresaDato
        /// </summary>
        /// <param name="pAccionEntidadRolEmpresaLock">AccionEntidadRolEmpresa bajo lock</param>
        /// <param name="pListaAccionesSobreDatos">Lista con las acciones a realizar</param>
        /// <param name="pDiccionario">Diccionario para modificar atributos</param>
        /// <param name="pPrograma">Programa</param>
        /// <returns>Lista de AccionEntidadRolEmpresaDato</returns>
        private List<AccionEntidadRolEmpresaDato> ModificarCriterioDeDatos(AccionEntidadRolEmpresa pAccionEntidadRolEmpresaLock, List<AccionesSobreDatos> pListaAccionesSobreDatos, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            // This collects every data row that was created, updated or removed, so the caller can
            // pass them on to PermisosUsuariosExplotados.
            List<AccionEntidadRolEmpresaDato> vDatosEnAere = new List<AccionEntidadRolEmpresaDato>();

            foreach (AccionesSobreDatos unaAccionSobreDatos in pListaAccionesSobreDatos)
            {
                // Only the first entry of the shared list that targets this locked link is
                // processed.
                if (unaAccionSobreDatos.IdAccionEntidadRolEmpresa == pAccionEntidadRolEmpresaLock.IdAccionEntidadRolEmpresa)
                {
                    foreach (DatoSeleccionado unDatoSeleccionado in unaAccionSobreDatos.ListaDatos)
                    {
                        // Data rows are matched by Valor within the locked link's own collection.
                        AccionEntidadRolEmpresaDato vDatoEnAere = pAccionEntidadRolEmpresaLock.AccionEntidadRolEmpresaDato.Where(aere => aere.Valor == unDatoSeleccionado.Dato).FirstOrDefault();
                        if (vDatoEnAere == null)
                        {
                            // An absent value is created only when IsSelected has a value; a null
                            // IsSelected for an absent value is ignored.
                            if (unDatoSeleccionado.IsSelected != null)
                            {
                                vDatoEnAere = new AccionEntidadRolEmpresaDato();
                                vDatoEnAere.IdAccionEntidadRolEmpresa = pAccionEntidadRolEmpresaLock.IdAccionEntidadRolEmpresa;
                                vDatoEnAere.Valor = unDatoSeleccionado.Dato;
                                // The selection is converted with Convert.ToBoolean, so true and
                                // false become the positive or negative criterion.
                                vDatoEnAere.CriterioAuthPositivo = Convert.ToBoolean(unDatoSeleccionado.IsSelected);
                                pAccionEntidadRolEmpresaLock.AccionEntidadRolEmpresaDato.Add(vDatoEnAere);

                                try
                                {
                                    // The new row is saved at once through mAssemblyLock, inside
                                    // the caller's transaction, before it is recorded in the
                                    // dictionary.
                                    mAssemblyLock.SaveChanges(mContexto);
                                }
                                catch (PsigException ex)
                                {
                                    throw new PsigException(ConstanteAccionEntidadRolEmpresa.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                                }
                                ComponenteAccionEntidadRolEmpresaDato vComponenteAccionEntidadRolEmpresaDato= new ComponenteAccionEntidadRolEmpresaDato(this.mContexto);
                                // The new data row is recorded in pDiccionario as an Insert under
                                // the program name.
                                vComponenteAccionEntidadRolEmpresaDato.CargarDatosEntidadADiccionario(vDatoEnAere, EntidadesBase<AccionEntidadRolEmpresaDato>.Metodos.Insert, pDiccionario, pPrograma);
                            }
                        }
                        else
                        {
                            // For an existing row, the criterion is rewritten only when it
                            // differs; a null IsSelected converts to false.
                            if (vDatoEnAere.CriterioAuthPositivo != Convert.ToBoolean(unDatoSeleccionado.IsSelected))
                                vDatoEnAere.CriterioAuthPositivo = Convert.ToBoolean(unDatoSeleccionado.IsSelected);

                            // A null IsSelected on an existing value means removal: it is recorded
                            // as a Delete in pDiccionario and then taken out of the link's
                            // collection.
                            if (unDatoSeleccionado.IsSelected == null)
                            {
                                ComponenteAccionEntidadRolEmpresaDato vComponenteAccionEntidadRolEmpresaDato= new ComponenteAccionEntidadRolEmpresaDato(this.mContexto);
                                vComponenteAccionEntidadRolEmpresaDato.CargarDatosEntidadADiccionario(vDatoEnAere, EntidadesBase<AccionEntidadRolEmpresaDato>.Metodos.Delete, pDiccionario, "Elimminar Accion Entidad Rol Empresa");
                                pAccionEntidadRolEmpresaLock.AccionEntidadRolEmpresaDato.Remove(vDatoEnAere);
                            }
                        }

                        // Every row that exists or was created is returned, removed ones included.
                        // Example: "A" absent with true is created, "B" present with null is
                        // removed, and "C" absent with null is skipped, so the result is [A, B].
                        if (vDatoEnAere != null)
                            vDatosEnAere.Add(vDatoEnAere);
                    }
                    // The used entry is taken out of the shared list and the loop stops at once.
                    // Without the break, the foreach would go on over a list it has just changed.
                    pListaAccionesSobreDatos.Remove(unaAccionSobreDatos);
                    break;
                }
            }

            return (vDatosEnAere);
        }
        
        /// <summary>
        /// Guardar cambios en ACCIÓN ENTIDAD ROL EMPRESA
        /// </summary>
        /// <param name="pAccionEntidadRolEmpresaEditadas">Lista de ACCIONES ENTIDAD ROL EMPRESA a modificar</param>
        /// <param name="pListaAccionesSobreDatos">Lista de acciones a realizar sobre los datos</param>
        /// <param name="pValidaciones">validaciones</param>
        public void GuardarCambiosEnAccionEntidadRolEmpresa(List<AccionEntidadRolEmpresa> pAccionEntidadRolEmpresaEditadas,
            List<AccionesSobreDatos> pListaAccionesSobreDatos,
            List<Tuple<string, Exception>> pValidaciones)
        {
            // The role is loaded from the first edited link and reused for every link in the list.
            RolEmpresa vRolEmpresaAux;
            LoadAssemblyLock();

            // The company stays null until the preparation succeeds, and the finally block below
            // passes it to the semaphore release.
            Empresa vEmpresa = null;
            bool vEsGatewayGuardaPermisosUsuarios = false;
            try
            {
                // The first element decides the role, so an empty list fails here and surfaces as
                // code 105.
                long vIdAccionEntidadRolEmpresa = pAccionEntidadRolEmpresaEditadas[0].IdAccionEntidadRolEmpresa;
                // The stored link is read again to get its IdRolEmpresa, rather than trusting the
                // edited copy.
                AccionEntidadRolEmpresa vAccionEntidadRolEmpresaAux = mContexto.AccionEntidadRolEmpresa.Where(re => re.IdAccionEntidadRolEmpresa == vIdAccionEntidadRolEmpresa).FirstOrDefault();
                vRolEmpresaAux = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == vAccionEntidadRolEmpresaAux.IdRolEmpresa).FirstOrDefault();

                if (vRolEmpresaAux == null)
                {
                    throw new PsigException(ConstantesUsuario.GetDescripcion(105), 105);
                }
                // TrabajaEnSeven decides the export after the commit, as in the other batch
                // methods.
                vEsGatewayGuardaPermisosUsuarios = vRolEmpresaAux.Empresa.TrabajaEnSeven;
                string vPuedeExplotar = ManejoSemaforo.PuedoExplotar(vRolEmpresaAux.Empresa, this.mContexto, this.Usuario.IdUsuario, this.mAssemblyLock);
                if (!string.IsNullOrWhiteSpace(vPuedeExplotar))
                {
                    pValidaciones.Add(new Tuple<string, Exception>(vPuedeExplotar, null));
                    // A blocked semaphore is recorded and the method returns before any connection
                    // or transaction is opened.
                    return;
                }
                // The company is captured for the finally block and for attaching to each edited
                // link.
                vEmpresa = vRolEmpresaAux.Empresa;
                //Hago un attach del ITEM, para que quede registrado en el contexto, y no matcheano el TAG con el recien abierto
                mContexto.Entry(vRolEmpresaAux).State = EntityState.Unchanged;
            }
            catch (Exception ex)
            {
                throw new PsigException(ConstantesUsuario.GetDescripcion(105), ex, 105);
            }

            // The transaction covers every link update, so all criterion and data changes commit
            // or roll back together.
            DbTransaction vTransaccion = null;
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref vTransaccion);

            bool vExportar = true;
            PsigException vErrorPsig = null;
            try
            {
                mContexto.Database.UseTransaction(vTransaccion);
                // The shared list must be set before Update, because
                // AccionEntidadRolEmpresaModificar reads it and consumes its entries.
                ListaAccionesSobreDatos = pListaAccionesSobreDatos;
                foreach (AccionEntidadRolEmpresa unaAereEditada in pAccionEntidadRolEmpresaEditadas)
                {
                    // The tracked role and company are attached to each edited link, so the chain
                    // to Instalacion used for the lock parameter resolves in the context.
                    unaAereEditada.RolEmpresa = vRolEmpresaAux;
                    unaAereEditada.RolEmpresa.Empresa = vEmpresa;
                    // The "Entidad" constant routes the update to
                    // AccionEntidadRolEmpresaModificar.
                    this.Update(unaAereEditada, pValidaciones, "Entidad");
                }

                // A stale row version or a failed lock shows up in pValidaciones, which prevents
                // the commit.
                if (pValidaciones.Count == 0)
                {
                    vTransaccion.Commit();
                    if (vEsGatewayGuardaPermisosUsuarios)
                    {
                        //Importar permisos
                        vExportar = false;

                        try
                        {
                            // The company is read again from the context to build the export
                            // routine.
                            SevenAuthComponente.Peltezo.Rutina vRutina = new SevenAuthComponente.Peltezo.Rutina(mContexto.Empresa.Where(e => e.IdEmpresa == vRolEmpresaAux.IdEmpresa).FirstOrDefault(), this.mConnectionString);
                            // This export passes true and then false, unlike AgregarEntidades and
                            // EliminarEntidades, which pass true twice.
                            Tuple<string, Exception> vRetorno = vRutina.ExportarPermisosAEmpresa(this.mContexto, vRolEmpresaAux.IdEmpresa, true, false);
                            if (vRetorno == null)
                            {
                                // Clearing exploded permissions follows a successful export, and
                                // only when both succeed is the export flag set back to true.
                                vRetorno = BorrarPermisosExplotados(vRolEmpresaAux.IdEmpresa);
                                if (vRetorno != null)
                                {
                                    pValidaciones.Add(vRetorno);
                                }
                                else
                                {
                                    vExportar = true;
                                }
                            }
                            else
                            {
                                pValidaciones.Add(vRetorno);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An unexpected export failure is recorded with Error_Importar,
                            // because the data is already committed.
                            string msj = Recursos.Mensajes.Error_Importar;
                            pValidaciones.Add(new Tuple<string, Exception>(msj, ex));
                        }
                        
                    }
                }
            }
            catch (ArgumentNullException ex)
            {
                // Each catch records the error, rolls back, and rethrows with code 204, 121, the
                // original code, or 200.
                vErrorPsig = new PsigException(Constantes.GetDescripcion(204), ex, 204);
                vTransaccion.Rollback();// Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (OptimisticConcurrencyException ex)
            {
                int vCodigo = 121;
                vErrorPsig = new PsigException(Constantes.GetDescripcion(vCodigo), ex, vCodigo);
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(vCodigo), ex, vCodigo);
            }
            catch (PsigException ex)
            {
                vErrorPsig = ex;
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw ex;
            }
            catch (Exception ex)
            {
                vErrorPsig = new PsigException(Constantes.GetDescripcion(200), ex, 200);
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
            finally
            {
                // The semaphore is released with the company captured during preparation.
                ManejoSemaforo.BorrarSemaforoExplotacion(vEmpresa, this.mContexto, this.mAssemblyLock, pValidaciones, vExportar, vErrorPsig, vEsGatewayGuardaPermisosUsuarios, this.mConnectionString);
                this.mContexto.Database.Connection.Close();

            }
        }


        /// <summary>
        /// Update / Modificar el criterio de la AccionEntidadRolEmpresa y de sus datos
        /// </summary>
        /// <param name="pAccionEntidadRolEmpresa">AccionEntidadRolEmpresa a modificar</param> 
        /// <param name="pValidaciones">Lista Validaciones</param> 
        /// <param name="pDiccionario">Para cargar atributos de una entidad</param>
        /// <param name="pPrograma">Programa</param>
        /// <returns>La AccionEntidadRolEmpresa modificada, o la recibida si no se pudo modificar</returns>
        private AccionEntidadRolEmpresa AccionEntidadRolEmpresaModificar(AccionEntidadRolEmpresa pAccionEntidadRolEmpresa, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            // This method runs from inside a batch method, and it loads the lock helper again
            // before locking.
            LoadAssemblyLock();
            bool vActualizar;
            // The attempt count comes from the "IntentosBloqueoRegistro" parameter of the
            // installation's generic company; when it is missing it stays null.
            int? vIntentosPermitidos = null;

            ComponenteParametroGlobalEmpresaUsuario componenteParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(this.mConnectionString);
            // The navigation chain starts at the RolEmpresa that the batch method assigned to the
            // link before Update.
            ParametroGlobalEmpresaUsuario vParametroGlobalEmpresaUsuario = componenteParametroGlobalEmpresaUsuario.ParametroGetPorNombre(pAccionEntidadRolEmpresa.RolEmpresa.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
            if (vParametroGlobalEmpresaUsuario != null)
            {
                vIntentosPermitidos = Convert.ToInt32(vParametroGlobalEmpresaUsuario.Valor);
            }

            // The lock is requested on the single key column IdAccionEntidadRolEmpresa with the
            // link's id.
            string[] vNombreCampoCondicion = new String[] { "IdAccionEntidadRolEmpresa" };
            Object[] vValorCampoCondicion = new Object[] { pAccionEntidadRolEmpresa.IdAccionEntidadRolEmpresa };
            AccionEntidadRolEmpresa unaAccionEntidadRolEmpresaLock;

            //Marca interna
            RetornoNegocio vResultado = this.mAssemblyLock.EjecutarSentenciaLock<AccionEntidadRolEmpresa>(mContexto, vNombreCampoCondicion, vValorCampoCondicion, out unaAccionEntidadRolEmpresaLock, vIntentosPermitidos);

            // Code 0 means the row was locked; any other code is reported as a validation with its
            // description and exception.
            if (vResultado.Codigo == 0)
            {
                // The locked row is reconciled with the context's tracked instance before it is
                // compared and changed.
                AttachToOrGet<AccionEntidadRolEmpresa>("AccionEntidadRolEmpresa", ref unaAccionEntidadRolEmpresaLock);
                // The caller's copy must carry the same VersionFila as the locked row; otherwise
                // description 9 is recorded and nothing changes.
                if (pAccionEntidadRolEmpresa.EqualsVersionFila(unaAccionEntidadRolEmpresaLock))
                {
                    // This flag tells the exploded-permission update whether the link's own
                    // criterion changed.
                    vActualizar = false;

                    // The link row changes only when its criterion differs from the caller's copy.
                    if (pAccionEntidadRolEmpresa.CriterioAuthPositivo != unaAccionEntidadRolEmpresaLock.CriterioAuthPositivo)
                    {
                        unaAccionEntidadRolEmpresaLock.CriterioAuthPositivo = pAccionEntidadRolEmpresa.CriterioAuthPositivo;
                        // The row version is raised by hand when the criterion changes. Example:
                        // VersionFila 4 becomes 5, so any copy still holding 4 fails the check
                        // above later.
                        unaAccionEntidadRolEmpresaLock.VersionFila++;
                        vActualizar = true;
                        // The change is recorded in pDiccionario as an Update under the program
                        // name.
                        CargarDatosEntidadADiccionario(unaAccionEntidadRolEmpresaLock, Metodos.Update, pDiccionario, pPrograma);
                    }          
          
                    // The data values for this link are applied from the shared list, and the
                    // touched rows are returned for the permission update.
                    List<AccionEntidadRolEmpresaDato> listadoDatos = ModificarCriterioDeDatos(unaAccionEntidadRolEmpresaLock, ListaAccionesSobreDatos, pDiccionario, pPrograma);

                    try
                    {
                        // The criterion and data changes are saved inside the caller's
                        // transaction, and the lock layer's error code is kept.
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex)
                    {
                        throw new PsigException(ConstanteAccionEntidadRolEmpresa.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                    }
                    PermisosUsuariosExplotados vPermisosExplotados = new PermisosUsuariosExplotados();
                    try
                    {
                        // Exploded permissions are brought in line with the link, using the
                        // changed flag and the touched data rows; any failure becomes code 33 and
                        // rolls back the batch.
                        vPermisosExplotados.GuardarCambiosEnAccionEntidadRolEmpresa(mContexto, unaAccionEntidadRolEmpresaLock, vActualizar, listadoDatos, mAssemblyLock);
                    }
                    catch (PsigException ex)
                    {
                        throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                    }
                    catch (Exception ex)
                    {
                        throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                    }

                    // On success the locked, tracked instance is returned.
                    return unaAccionEntidadRolEmpresaLock;
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(9), null));
                }
            }
            else
            {
                // A lock failure keeps the lock result's code and exception in the validation.
                pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(vResultado.Codigo), vResultado.ExcepcionPsig));
            }

            // When the version check or the lock fails, the input is returned unchanged.
            return pAccionEntidadRolEmpresa;
        }

        /// <summary>
        /// Método que indica si existe una AccionEntidadRolEmpresa por id
        /// </summary>
        /// <param name="pIdAccionEntidadRolEmpresa">id de la AccionEntidadRolEmpresa</param>
        /// <returns>True si existe la AccionEntidadRolEmpresa</returns>
        public bool AccionEntidadRolEmpresaExiste(long pIdAccionEntidadRolEmpresa)
        {
            try
            {
                // This is true exactly when a link with the id exists. InvalidOperationException
                // maps to 201 and any other error to 200.
                return (mContexto.AccionEntidadRolEmpresa.Where(aere => (aere.IdAccionEntidadRolEmpresa == pIdAccionEntidadRolEmpresa))
                            .FirstOrDefault() == null) ? false : true;
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(201), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Agregar Dato en ACCIÓN ENTIDAD ROL EMPRESA más el dato en la estructura
        /// </summary>
        /// <param name="pAccionEntidadRolEmpresaEditadas">Lista de ACCIONES ENTIDAD ROL EMPRESA a editar</param>
        /// <param name="pListaAccionesSobreDatos">Lista de acciones a realizar sobre los datos</param>
        /// <param name="pValidaciones">validaciones</param>
        public void AgregarDatoEnAccionEntidadRolEmpresa(List<AccionEntidadRolEmpresa> pAccionEntidadRolEmpresaEditadas,
            List<AccionesSobreDatos> pListaAccionesSobreDatos,
            List<Tuple<string, Exception>> pValidaciones)
        {
            LoadAssemblyLock();
            bool vEsGatewayGuardaPermisosUsuarios = false;
            RolEmpresa vRolEmpresa;
            try
            {
                // The first link decides the role for the whole list, so an empty list fails here
                // with code 105.
                long vIdRolEmpresa = pAccionEntidadRolEmpresaEditadas[0].IdRolEmpresa;

                vRolEmpresa = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == vIdRolEmpresa).FirstOrDefault();

                if (vRolEmpresa == null)
                {
                    throw new PsigException(ConstantesUsuario.GetDescripcion(105), 105);
                }
                // TrabajaEnSeven decides the export after the commit.
                vEsGatewayGuardaPermisosUsuarios = vRolEmpresa.Empresa.TrabajaEnSeven;
                string vPuedeExplotar = ManejoSemaforo.PuedoExplotar(vRolEmpresa.Empresa, this.mContexto, this.Usuario.IdUsuario, this.mAssemblyLock);
                if (!string.IsNullOrWhiteSpace(vPuedeExplotar))
                {
                    pValidaciones.Add(new Tuple<string, Exception>(vPuedeExplotar, null));
                    // A blocked semaphore is recorded and the method returns before any
                    // transaction is opened.
                    return;
                }
                //Hago un attach del ITEM, para que quede registrado en el contexto, y no matcheano el TAG con el recien abierto
                mContexto.Entry(vRolEmpresa).State = EntityState.Unchanged;
            }
            catch (Exception ex)
            {
                throw new PsigException(ConstantesUsuario.GetDescripcion(105), ex, 105);
            }

            DbTransaction vTransaccion = null;

            // Every link update below shares this transaction.
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);
            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref vTransaccion);

            bool vExportar = true;
            PsigException vErrorPsig = null;
            try
            {
                // The shared list is set before Update, because AgregarDatosEnEstructura reads it
                // through AgregarDato.
                ListaAccionesSobreDatos = pListaAccionesSobreDatos;
                mContexto.Database.UseTransaction(vTransaccion);
                foreach (AccionEntidadRolEmpresa unaAereEditada in pAccionEntidadRolEmpresaEditadas)
                {
                    // Only the role is attached; its company and installation are reached through
                    // navigation when the lock parameter is looked up.
                    unaAereEditada.RolEmpresa = vRolEmpresa;
                    // The constant routes the update to AgregarDatosEnEstructura.
                    this.Update(unaAereEditada, pValidaciones, "AgregarDatoEnAccionEntidadRolEmpresa");
                }

                if (pValidaciones.Count == 0)
                {
                    // The commit happens only when no validation, from this call or from before
                    // it, is in pValidaciones.
                    vTransaccion.Commit();
                    if (vEsGatewayGuardaPermisosUsuarios)
                    {
                        //Importar permisos
                        vExportar = false;

                        try
                        {
                            long vIdRolEmpresa = pAccionEntidadRolEmpresaEditadas[0].IdRolEmpresa;
                            // The role is read again after the commit for the export routine, and
                            // the finally block then uses this instance.
                            vRolEmpresa = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == vIdRolEmpresa).FirstOrDefault();
                            SevenAuthComponente.Peltezo.Rutina vRutina = new SevenAuthComponente.Peltezo.Rutina(vRolEmpresa.Empresa, this.mConnectionString);
                            // As with criterion changes, the export passes true and then false.
                            Tuple<string, Exception> vRetorno = vRutina.ExportarPermisosAEmpresa(this.mContexto, vRolEmpresa.IdEmpresa, true, false);
                            if (vRetorno == null)
                            {
                                // Exploded permissions are cleared after a successful export, and
                                // the export flag returns to true only if this also succeeds.
                                vRetorno = BorrarPermisosExplotados(vRolEmpresa.IdEmpresa);

                                if (vRetorno != null)
                                {
                                    pValidaciones.Add(vRetorno);
                                }
                                else
                                {
                                    vExportar = true;
                                }
                            }
                            else
                            {
                                pValidaciones.Add(vRetorno);
                            }
                        }
                        catch (Exception ex)
                        {
                            string msj = Recursos.Mensajes.Error_Importar;
                            pValidaciones.Add(new Tuple<string, Exception>(msj, ex));
                        }
                    }
                }
            }
            catch (ArgumentNullException ex)
            {
                // Each catch records the error, rolls back, and rethrows with code 204, 121, the
                // original code, or 200.
                vErrorPsig = new PsigException(Constantes.GetDescripcion(204), ex, 204);
                vTransaccion.Rollback();// Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (OptimisticConcurrencyException ex)
            {
                int vCodigo = 121;
                vErrorPsig = new PsigException(Constantes.GetDescripcion(vCodigo), ex, vCodigo);
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(vCodigo), ex, vCodigo);
            }
            catch (PsigException ex)
            {
                vErrorPsig = ex;
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw ex;
            }
            catch (Exception ex)
            {
                vErrorPsig = new PsigException(Constantes.GetDescripcion(200), ex, 200);
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
            finally
            {
                // The semaphore is released through the role, which may be the one read again
                // after the commit.
                ManejoSemaforo.BorrarSemaforoExplotacion(vRolEmpresa.Empresa, this.mContexto, this.mAssemblyLock, pValidaciones, vExportar, vErrorPsig, vEsGatewayGuardaPermisosUsuarios, this.mConnectionString);
                this.mContexto.Database.Connection.Close();
            }
        }        

        /// <summary>
        /// Agregar Dato en ACCIÓN ENTIDAD ROL EMPRESA más el dato en la estructura
        /// </summary>
        /// <param name="unaAccionEntidadRolEmpresa">ACCIONES ENTIDAD ROL EMPRESA a editar</param>
        /// <param name="pValidaciones">validaciones</param>
        /// <param name="pDiccionario">Para cargar atributos de una entidad</param>
        /// <param name="pPrograma">Programa</param>
        private AccionEntidadRolEmpresa AgregarDatosEnEstructura(AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            int? vIntentosPermitidos = null;
            ComponenteParametroGlobalEmpresaUsuario componenteParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(this.mConnectionString);
            // The installation is reached through the RolEmpresa that
            // AgregarDatoEnAccionEntidadRolEmpresa attached to the link.
            ParametroGlobalEmpresaUsuario vParametroGlobalEmpresaUsuario = componenteParametroGlobalEmpresaUsuario.ParametroGetPorNombre(unaAccionEntidadRolEmpresa.RolEmpresa.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
            if (vParametroGlobalEmpresaUsuario != null)
            {
                vIntentosPermitidos = Convert.ToInt32(vParametroGlobalEmpresaUsuario.Valor);
            }

            string[] vNombreCampoCondicion = new String[] { "IdAccionEntidadRolEmpresa" };
            // The lock targets this link's id alone.
            Object[] vValorCampoCondicion = new Object[] { unaAccionEntidadRolEmpresa.IdAccionEntidadRolEmpresa };
            AccionEntidadRolEmpresa unaAccionEntidadRolEmpresaLock;
            
            //Marca interna
            RetornoNegocio vResultado = this.mAssemblyLock.EjecutarSentenciaLock<AccionEntidadRolEmpresa>(mContexto, vNombreCampoCondicion, vValorCampoCondicion, out unaAccionEntidadRolEmpresaLock, vIntentosPermitidos);
            
            // Code 0 means the row was locked; other codes are recorded with their description and
            // exception.
            if (vResultado.Codigo == 0)
            {
                // The locked row is reconciled with the tracked instance before its data
                // collection is changed.
                AttachToOrGet<AccionEntidadRolEmpresa>("AccionEntidadRolEmpresa", ref unaAccionEntidadRolEmpresaLock);
                // A VersionFila mismatch records description 9; adding data does not raise the
                // version.
                if (unaAccionEntidadRolEmpresa.EqualsVersionFila(unaAccionEntidadRolEmpresaLock))
                {
                    // The values are applied to the locked link in memory, and the touched rows
                    // are returned.
                    List<AccionEntidadRolEmpresaDato> listadoDatos = AgregarDato(unaAccionEntidadRolEmpresaLock, ListaAccionesSobreDatos);
                    // This save is not wrapped, so its PsigException reaches the batch method's
                    // catch and rolls back.
                    mAssemblyLock.SaveChanges(mContexto);
                    ComponenteAccionEntidadRolEmpresaDato vComponenteAccionEntidadRolEmpresaDato= new ComponenteAccionEntidadRolEmpresaDato(this.mContexto);
                    foreach(AccionEntidadRolEmpresaDato dato in listadoDatos)
                    {
                        // Every returned row is recorded in pDiccionario as an Insert, including
                        // existing rows that were updated or removed.
                        vComponenteAccionEntidadRolEmpresaDato.CargarDatosEntidadADiccionario(dato, EntidadesBase<AccionEntidadRolEmpresaDato>.Metodos.Insert, pDiccionario, pPrograma);
                    }
                    PermisosUsuariosExplotados vPermisosExplotados = new PermisosUsuariosExplotados();
                    try
                    {
                        // The flag false tells the permission update that the link's own criterion
                        // did not change; only the data rows are passed.
                        vPermisosExplotados.GuardarCambiosEnAccionEntidadRolEmpresa(mContexto, unaAccionEntidadRolEmpresaLock, false, listadoDatos, mAssemblyLock);
                        // A second save stores the changes that the exploded-permission update
                        // made in the context.
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex)
                    {
                        throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                    }
                    catch (Exception ex)
                    {
                        throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                    }
                    return unaAccionEntidadRolEmpresaLock;
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(9), null));
                }
            }
            else
            {
                pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(vResultado.Codigo), vResultado.ExcepcionPsig));
            }

            // On a lock or version failure, the input is returned unchanged.
            return unaAccionEntidadRolEmpresa;
        }

        /// <summary>
        /// Adding data 
        /// </summary>
        /// <param name="pAccionEntidadRolEmpresaLock">AccionEntidadRolEmpresa bajo lock</param>
        /// <param name="pListaAccionesSobreDatos">List to do AccionesSobreDatos.</param>
        private List<AccionEntidadRolEmpresaDato> AgregarDato(AccionEntidadRolEmpresa pAccionEntidadRolEmpresaLock, List<AccionesSobreDatos> pListaAccionesSobreDatos)
        {
            // Unlike ModificarCriterioDeDatos, this neither saves nor records anything and leaves
            // the shared list untouched, so the same entry can be applied again.
            List<AccionEntidadRolEmpresaDato> vDatosEnAere = new List<AccionEntidadRolEmpresaDato>();
            foreach (AccionesSobreDatos unaAccionSobreDatos in pListaAccionesSobreDatos)
            {
                // Only the first entry for this link is applied, and the break below stops the
                // search.
                if (unaAccionSobreDatos.IdAccionEntidadRolEmpresa == pAccionEntidadRolEmpresaLock.IdAccionEntidadRolEmpresa)
                {
                    foreach (DatoSeleccionado unDatoSeleccionado in unaAccionSobreDatos.ListaDatos)
                    {
                        AccionEntidadRolEmpresaDato vDatoEnAere = pAccionEntidadRolEmpresaLock.AccionEntidadRolEmpresaDato.Where(aere => aere.Valor == unDatoSeleccionado.Dato).FirstOrDefault();
                        if (vDatoEnAere == null)
                        {
                            // An absent value is added only when IsSelected has a value.
                            if (unDatoSeleccionado.IsSelected != null)
                            {
                                vDatoEnAere = new AccionEntidadRolEmpresaDato();
                                vDatoEnAere.IdAccionEntidadRolEmpresa = pAccionEntidadRolEmpresaLock.IdAccionEntidadRolEmpresa;
                                vDatoEnAere.Valor = unDatoSeleccionado.Dato;
                                vDatoEnAere.CriterioAuthPositivo = Convert.ToBoolean(unDatoSeleccionado.IsSelected);
                                // The new row is added to the locked link's collection and saved
                                // later by the caller.
                                pAccionEntidadRolEmpresaLock.AccionEntidadRolEmpresaDato.Add(vDatoEnAere);
                                vDatosEnAere.Add(vDatoEnAere);
                            }
                        }
                        else
                        {
                            // An existing row's criterion is always overwritten; a null IsSelected
                            // converts to false before the row is removed.
                            vDatoEnAere.CriterioAuthPositivo = Convert.ToBoolean(unDatoSeleccionado.IsSelected);
                            if (unDatoSeleccionado.IsSelected == null)
                            {
                                pAccionEntidadRolEmpresaLock.AccionEntidadRolEmpresaDato.Remove(vDatoEnAere);
                            }
                            // Existing rows are returned whether updated or removed. Example: "A"
                            // absent with true is added, "B" present with false becomes false, and
                            // "C" present with null is removed, giving [A, B, C].
                            vDatosEnAere.Add(vDatoEnAere);
                        }
                    }
                    break;
                }
            }
            return (vDatosEnAere);
        }

        /// <summary>
        /// Removes the data values carried by each incoming link, which need not be tracked by this
        /// context, inside one transaction, then exports permissions for TrabajaEnSeven companies.
        /// </summary>
        public void EliminarDatoEnAccionEntidadRolEmpresa(List<AccionEntidadRolEmpresa> pAccionEntidadRolEmpresaNoContexto, List<Tuple<string, Exception>> pValidaciones)
        {
            // The lock helper must be loaded before the semaphore check and the saves.
            LoadAssemblyLock();

            Empresa vEmpresa = null;
            bool vEsGatewayGuardaPermisosUsuarios = false;
            RolEmpresa  vRolEmpresaAux;
            try
            {
                // The first link decides the role, so an empty list fails here with code 105.
                long vIdRolEmpresa = pAccionEntidadRolEmpresaNoContexto[0].IdRolEmpresa;
                
                // The company is loaded eagerly with the role, since the semaphore check and
                // TrabajaEnSeven read it right away.
                vRolEmpresaAux = mContexto.RolEmpresa
                    .Include("Empresa")
                    .Where(re => re.IdRolEmpresa == vIdRolEmpresa).FirstOrDefault();
                
                if (vRolEmpresaAux == null)
                {
                    throw new PsigException(ConstantesUsuario.GetDescripcion(105), 105);
                }

                vEsGatewayGuardaPermisosUsuarios = vRolEmpresaAux.Empresa.TrabajaEnSeven;
                string vPuedeExplotar = ManejoSemaforo.PuedoExplotar(vRolEmpresaAux.Empresa, this.mContexto, this.Usuario.IdUsuario, this.mAssemblyLock);
                if (!string.IsNullOrWhiteSpace(vPuedeExplotar))
                {
                    pValidaciones.Add(new Tuple<string, Exception>(vPuedeExplotar, null));
                    return;
                }
                // The company is captured for the finally block, which passes it to the semaphore
                // release.
                vEmpresa = vRolEmpresaAux.Empresa;
                //Hago un attach del ITEM, para que quede registrado en el contexto, y no matcheano el TAG con el recien abierto
                mContexto.Entry(vRolEmpresaAux).State = EntityState.Unchanged;
            }
            catch (Exception ex)
            {
                throw new PsigException(ConstantesUsuario.GetDescripcion(105), ex, 105);
            }

            DbTransaction vTransaccion = null;
            // One transaction covers every data removal below.
            UtilesGenerales.UtilesConexion.OpenConnection(mContexto);

            UtilesGenerales.UtilesConexion.BeginTransaction(mContexto, ref vTransaccion);

            PsigException vErrorPsig = null;
            bool vExportar = true;
            try
            {
                mContexto.Database.UseTransaction(vTransaccion);
                foreach (AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in pAccionEntidadRolEmpresaNoContexto)
                {
                    // The constant routes each update to EliminarDatosEnEstructura; no shared list
                    // is needed, because the values come on the link itself.
                    this.Update(unaAccionEntidadRolEmpresa, pValidaciones, "EliminarDatoEnAccionEntidadRolEmpresa");
                }

                if (pValidaciones.Count == 0)
                {
                    // The commit requires an empty pValidaciones, including entries present before
                    // the call.
                    vTransaccion.Commit();
                    // The export and the clearing run once for every link in the input, not once
                    // per company. Example: three links cause three exports.
                    foreach (AccionEntidadRolEmpresa unaAccionEntidadRolEmpresa in pAccionEntidadRolEmpresaNoContexto)
                    {
                        try
                        {
                            // Export failures are recorded per link instead of thrown, because the
                            // removals are already committed.
                            if (vEsGatewayGuardaPermisosUsuarios)
                            {
                                //Importar permisos
                                vExportar = false;
                                // The company is read again on each pass and replaces the captured
                                // one used by the finally block.
                                vEmpresa = mContexto.Empresa.Where(e => e.IdEmpresa == vRolEmpresaAux.IdEmpresa).FirstOrDefault();
                                SevenAuthComponente.Peltezo.Rutina vRutina = new SevenAuthComponente.Peltezo.Rutina(vEmpresa, this.mConnectionString);
                                Tuple<string, Exception> vRetorno = vRutina.ExportarPermisosAEmpresa(this.mContexto, vRolEmpresaAux.IdEmpresa, true, false);
                                if (vRetorno == null)
                                {
                                    vRetorno = BorrarPermisosExplotados(vRolEmpresaAux.IdEmpresa);

                                    if (vRetorno != null)
                                    {
                                        pValidaciones.Add(vRetorno);
                                    }
                                    else if (unaAccionEntidadRolEmpresa.IdAccionEntidadRolEmpresa == pAccionEntidadRolEmpresaNoContexto.Last().IdAccionEntidadRolEmpresa)
                                    {
                                        vExportar = true;
                                    }
                                }
                                else
                                {
                                    pValidaciones.Add(vRetorno);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            string msj = Recursos.Mensajes.Error_Importar;
                            pValidaciones.Add(new Tuple<string, Exception>(msj, ex));
                        }
                    }
                }
            }
            catch (ArgumentNullException ex)
            {
                // Each catch records the error, rolls back, and rethrows with code 204, 121, the
                // original code, or 200.
                vErrorPsig = new PsigException(Constantes.GetDescripcion(204), ex, 204);
                vTransaccion.Rollback();// Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (OptimisticConcurrencyException ex)
            {
                int vCodigo = 121;
                vErrorPsig = new PsigException(Constantes.GetDescripcion(vCodigo), ex, vCodigo);
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(vCodigo), ex, vCodigo);
            }
            catch (PsigException ex)
            {
                vErrorPsig = ex;
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw ex;
            }
            catch (Exception ex)
            {
                vErrorPsig = new PsigException(Constantes.GetDescripcion(200), ex, 200);
                vTransaccion.Rollback(); // Volvemos atras la transaccion
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
            finally
            {
                // The semaphore is released through the company from the last export pass, or from
                // preparation when no export ran.
                ManejoSemaforo.BorrarSemaforoExplotacion(vEmpresa, this.mContexto, this.mAssemblyLock, pValidaciones, vExportar, vErrorPsig, vEsGatewayGuardaPermisosUsuarios, this.mConnectionString);
                this.mContexto.Database.Connection.Close();

            }
        }
        
        
        /// <summary>
        /// Eliminar DATO en ACCIÓN ENTIDAD ROL EMPRESA más el dato en la estructura
        /// </summary>
        /// <param name="unaAccionEntidadRolEmpresaNoContexto">ACCION ENTIDAD ROL EMPRESA fuera del contexto con los datos a eliminar</param>
        /// <param name="pValidaciones">validaciones</param>
        /// <param name="pDiccionario">Para cargar atributos de una entidad</param>
        /// <param name="pPrograma">Programa</param>
        private AccionEntidadRolEmpresa EliminarDatosEnEstructura(AccionEntidadRolEmpresa unaAccionEntidadRolEmpresaNoContexto, 
            List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            int? vIntentosPermitidos = null;
            // The incoming link carries only ids, so the role is fetched through its own component
            // to reach the installation's generic company.
            ComponenteRolEmpresa componenterolempresa = new ComponenteRolEmpresa(mConnectionString);
            RolEmpresa RolEmpresa = componenterolempresa.RolEmpresaGet(unaAccionEntidadRolEmpresaNoContexto.IdRolEmpresa);
            
            ComponenteParametroGlobalEmpresaUsuario componenteParametroGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(this.mConnectionString);
            // The attempt count comes from "IntentosBloqueoRegistro"; when the parameter is
            // missing it stays null.
            ParametroGlobalEmpresaUsuario vParametroGlobalEmpresaUsuario = componenteParametroGlobalEmpresaUsuario.ParametroGetPorNombre(RolEmpresa.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
            if (vParametroGlobalEmpresaUsuario != null)
            {
                vIntentosPermitidos = Convert.ToInt32(vParametroGlobalEmpresaUsuario.Valor);
            }

            string[] vNombreCampoCondicion = new String[] { "IdAccionEntidadRolEmpresa" };
            Object[] vValorCampoCondicion = new Object[] { unaAccionEntidadRolEmpresaNoContexto.IdAccionEntidadRolEmpresa };
            AccionEntidadRolEmpresa unaAccionEntidadRolEmpresaLock;
            
            // The lock targets the link's id, and a non-zero code is recorded as a validation.
            RetornoNegocio vResultado = this.mAssemblyLock.EjecutarSentenciaLock<AccionEntidadRolEmpresa>(mContexto, vNombreCampoCondicion, vValorCampoCondicion, out unaAccionEntidadRolEmpresaLock, vIntentosPermitidos);
            
            if (vResultado.Codigo == 0)
            {
                // The locked row is reconciled with the tracked instance before data rows are
                // removed from it.
                AttachToOrGet<AccionEntidadRolEmpresa>("AccionEntidadRolEmpresa", ref unaAccionEntidadRolEmpresaLock);
                
                // No VersionFila comparison is made here; the removal goes ahead once the lock
                // succeeds.
                List<AccionEntidadRolEmpresaDato> datosQueSeEliminaron = EliminarDatos(unaAccionEntidadRolEmpresaLock, unaAccionEntidadRolEmpresaNoContexto);
                CargarDatosEntidadADiccionario(new AccionEntidadRolEmpresa(), Metodos.Update, pDiccionario, pPrograma);
                // This save is not wrapped, so its errors reach the batch method's catch and roll
                // back.
                mAssemblyLock.SaveChanges(mContexto);
                
                PermisosUsuariosExplotados vPermisosExplotados = new PermisosUsuariosExplotados();
                // Exploded permissions are updated from the removed rows, with false because the
                // link's criterion is unchanged, and are then saved.
                vPermisosExplotados.GuardarCambiosEnAccionEntidadRolEmpresa(mContexto, unaAccionEntidadRolEmpresaLock, false, datosQueSeEliminaron, mAssemblyLock);
                mAssemblyLock.SaveChanges(mContexto);

                // On success the locked instance is returned; on lock failure the incoming one is
                // returned.
                return unaAccionEntidadRolEmpresaLock;
            }
            else
            {
                pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(vResultado.Codigo), vResultado.ExcepcionPsig));
            }

            return unaAccionEntidadRolEmpresaNoContexto;
        }

        /// <summary>
        /// Eliminar dato de la estructura.
        /// </summary>
        /// <param name="pAccionEntidadRolEmpresaLock">AccionEntidadRolEmpresa bajo lock</param>
        /// <param name="pAccionEntidadRolEmpresaFueraContexto">AccionEntidadRolEmpresa fuera del contexto con los datos a eliminar</param>
        private List<AccionEntidadRolEmpresaDato> EliminarDatos(AccionEntidadRolEmpresa pAccionEntidadRolEmpresaLock, AccionEntidadRolEmpresa pAccionEntidadRolEmpresaFueraContexto)
        {
            // This collects only rows that were actually removed from the locked link.
            List<AccionEntidadRolEmpresaDato> vDatosEnAere = new List<AccionEntidadRolEmpresaDato>();
            // A snapshot of the incoming data rows is iterated, so changes to the tracked
            // collections cannot disturb the loop.
            foreach (AccionEntidadRolEmpresaDato unAereDato in pAccionEntidadRolEmpresaFueraContexto.AccionEntidadRolEmpresaDato.ToList())
            {
                // The value is copied into a local for the lambda that matches it against the
                // locked link's rows.
                string unDato = unAereDato.Valor;
                AccionEntidadRolEmpresaDato vDatoEnAere = pAccionEntidadRolEmpresaLock.AccionEntidadRolEmpresaDato.Where(aere => aere.Valor == unDato).FirstOrDefault();
                // Values absent from the locked link are skipped. Example: incoming ["A", "Z"] on
                // a link holding ["A", "B"] removes and returns only A.
                if (vDatoEnAere != null)
                {
                    pAccionEntidadRolEmpresaLock.AccionEntidadRolEmpresaDato.Remove(vDatoEnAere);
                    vDatosEnAere.Add(vDatoEnAere);
                }
            }
            return (vDatosEnAere);
        }
        #region Dato del Csv

        /// <summary>
        /// Método que busca un/a AccionEntidadRolEmpresaDato
        /// </summary>
        /// <param name="pIdAccionEntidadRolEmpresa">Id de Acción Entidad Rol Empresa a buscar</param>
        /// <param name="pValor">Dato a buscar</param>
        /// <returns>AccionEntidadRolEmpresaDato</returns>
        public AccionEntidadRolEmpresaDato AccionEntidadRolEmpresaDatoGet(long pIdAccionEntidadRolEmpresa, string pValor)
        {
            try
            {
                // This returns the data row for this link and value, or null;
                // InvalidOperationException maps to 201.
                return mContexto.AccionEntidadRolEmpresaDato.Where(d => d.IdAccionEntidadRolEmpresa == pIdAccionEntidadRolEmpresa && d.Valor == pValor).FirstOrDefault();
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(201), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Método que busca la cantidad de registros en la Entidad AccionEntidadRolEmpresaDato por un conjunto de AccionEntidadRolEmpresa
        /// </summary>
        /// <param name="pListaAccionEntidadRolEmpresa">Lista de Acciones Entidad Rol Empresa</param>
        /// <param name="pDatoLike">Dato a Buscar opcional</param>
        /// <returns>Cantidad de AccionEntidadRolEmpresaDato</returns>
        public int AccionEntidadRolEmpresaDatoConjuntoCantidad(List<AccionEntidadRolEmpresa> pListaAccionEntidadRolEmpresa, string pDatoLike)
        {
            try
            {
                //Si pListaAccionEntidadRolEmpresa = null, el linq no funciona bien
                IQueryable<AccionEntidadRolEmpresaDato> vConjuntoAereDato = null;
                // The query is built by chaining one Union per link. With an empty list it stays
                // null, the call to Distinct then throws ArgumentNullException, and the result is
                // code 204.
                foreach (AccionEntidadRolEmpresa unaAere in pListaAccionEntidadRolEmpresa)
                {
                    if (vConjuntoAereDato == null)
                    {
                        // Each subquery captures its own loop variable, so every branch filters by
                        // a different link id.
                        vConjuntoAereDato = mContexto.AccionEntidadRolEmpresaDato.Where(aereDato => aereDato.IdAccionEntidadRolEmpresa == unaAere.IdAccionEntidadRolEmpresa);
                    }
                    else
                    {
                        vConjuntoAereDato = vConjuntoAereDato.Union(mContexto.AccionEntidadRolEmpresaDato.Where(aereDato => aereDato.IdAccionEntidadRolEmpresa == unaAere.IdAccionEntidadRolEmpresa));
                    }
                }
                // Results are brought into memory and de-duplicated by Valor. Example: links 1 and
                // 2 that both hold "A" count it once.
                IEnumerable<AccionEntidadRolEmpresaDato> vConjuntoAereDatoSinRepetir = vConjuntoAereDato.AsEnumerable<AccionEntidadRolEmpresaDato>().Distinct(new PropertyComparer<AccionEntidadRolEmpresaDato>("Valor"));

                if (pDatoLike != null)
                {
                    // The prefix filter runs in memory with string.StartsWith, after
                    // de-duplication.
                    vConjuntoAereDatoSinRepetir = vConjuntoAereDatoSinRepetir.Where(aere => aere.Valor.StartsWith(pDatoLike));
                }
            
                // The count covers the distinct values, after the optional prefix filter.
                return vConjuntoAereDatoSinRepetir.Count();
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
        /// Método que busca la cantidad de registros en la Entidad AccionEntidadRolEmpresaDato por un conjunto de AccionEntidadRolEmpresa
        /// </summary>
        /// <param name="pListaAccionEntidadRolEmpresa">Lista de Acciones Entidad Rol Empresa</param>
        /// <param name="cantidad">Cantidad de registros que estamos pidiendo en la página</param>
        /// <param name="pagina">Cúal es la página que queremos mostrar</param> 
        /// <param name="pDatoLike">Dato a Buscar opcional</param>
        /// <returns>AccionEntidadRolEmpresaDato</returns>
        public List<CodigoDescripcion> AccionEntidadRolEmpresaDatoConjunto(List<AccionEntidadRolEmpresa> pListaAccionEntidadRolEmpresa, int cantidad, int pagina, string pDatoLike, string pDatoLikeRubro)
        {
            try
            {
                //Si pListaAccionEntidadRolEmpresa = null, el linq no funciona bien

                List<CodigoDescripcion> vRetorno = new List<CodigoDescripcion>();

                // The same chained-Union query as in the count method is built here, so both
                // methods agree on the set of values.
                IQueryable<AccionEntidadRolEmpresaDato> vConjuntoAereDato = null;
                foreach (AccionEntidadRolEmpresa unaAere in pListaAccionEntidadRolEmpresa)
                {
                    if (vConjuntoAereDato == null)
                    {
                        vConjuntoAereDato = mContexto.AccionEntidadRolEmpresaDato.Where(aereDato => aereDato.IdAccionEntidadRolEmpresa == unaAere.IdAccionEntidadRolEmpresa);
                    }
                    else
                    {
                        vConjuntoAereDato = vConjuntoAereDato.Union(mContexto.AccionEntidadRolEmpresaDato.Where(aereDato => aereDato.IdAccionEntidadRolEmpresa == unaAere.IdAccionEntidadRolEmpresa));
                    }
                }

                // Values are de-duplicated by Valor in memory before filtering and paging.
                IEnumerable<AccionEntidadRolEmpresaDato> vConjuntoAereDatoSinRepetir = vConjuntoAereDato.AsEnumerable<AccionEntidadRolEmpresaDato>().Distinct(new PropertyComparer<AccionEntidadRolEmpresaDato>("Valor"));
                // With both filters, a value must start with the rubro and contain a comma
                // followed by the data text. Example: rubro "10" and data "5" keep "10,57" but
                // drop "11,57".
                if (pDatoLike != null && pDatoLikeRubro != null)
                {
                    vConjuntoAereDatoSinRepetir = vConjuntoAereDatoSinRepetir.Where(aere => aere.Valor.StartsWith(pDatoLikeRubro) && aere.Valor.Contains("," + pDatoLike));
                }
                else if (pDatoLike != null)
                {
                    // A rubro given without a data text applies no filter at all.
                    vConjuntoAereDatoSinRepetir = vConjuntoAereDatoSinRepetir.Where(aere => aere.Valor.StartsWith(pDatoLike));
                }

                // Pages are numbered from one. Example: page 3 with 20 per page skips 40 values;
                // page 0 gives a negative offset, which Skip treats as zero.
                int regDesde = (pagina * cantidad) - cantidad;

                // Values are ordered by Valor before paging, so the pages stay stable between
                // calls.
                foreach (AccionEntidadRolEmpresaDato unValor in vConjuntoAereDatoSinRepetir.OrderBy(aereDato => aereDato.Valor).Skip(regDesde).Take(cantidad).ToList())
                {
                    CodigoDescripcion vCodigoDescripcion = new CodigoDescripcion();
                    // Only Codigo is filled with the value; the description is left unset.
                    vCodigoDescripcion.Codigo = unValor.Valor;
                    vRetorno.Add(vCodigoDescripcion);
                }
                return vRetorno;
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

        #region Testing
        /// <summary>
        /// Método que busca un/a AccionEntidadRolEmpresaDato
        /// </summary>
        /// <param name="pIdAccionEntidadRolEmpresa">Id de Acción Entidad Rol Empresa a buscar</param>
        /// <param name="pValor">Dato a buscar</param>
        /// <returns>Si existe o no el AccionEntidadRolEmpresaDato</returns>
        public bool AccionEntidadRolEmpresaDatoExiste(long pIdAccionEntidadRolEmpresa, string pValor)
        {
            try
            {
                // This is true exactly when a data row with this link id and value exists;
                // InvalidOperationException maps to 201.
                return (mContexto.AccionEntidadRolEmpresaDato.Where(d => d.IdAccionEntidadRolEmpresa == pIdAccionEntidadRolEmpresa && d.Valor == pValor)
                            .FirstOrDefault() == null) ? false : true;
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(201), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }
        #endregion
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Disposal is left entirely to the base class, which owns the context.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

        #endregion
    }
}
