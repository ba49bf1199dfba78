/*
 * Deletes users and adds company roles to users while holding a per-company semaphore, and answers
 * permission checks for users within a company. Deletion and role assignment follow the same
 * sequence. First, ManejoSemaforo.PuedoExplotar is asked for each affected company. Then a
 * connection and transaction are opened, the rows are changed and saved through mAssemblyLock,
 * PermisosUsuariosExplotados is updated, and the transaction is committed. After that, each
 * company with TrabajaEnSeven gets Rutina.ExportarPermisosAEmpresa followed by
 * BorrarPermisosExplotados, and the finally block releases the semaphores, closes the connection
 * and rethrows any stored exception. The permission checks read either the company context chosen
 * by GetContextoEmpresa or the central tables of mContexto, and fall back to buffered criteria
 * when no explicit row exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.Common;

using UtilesGenerales.Excepciones;
using System.Data.Entity;
using UtilesGenerales;
using System.Data.Entity.Validation;

using SevenDatos;
using SevenUtilidades;
using SevenAuthComponente.PermisosExplotados;
using SevenAuthComponente.Peltezo;
using SevenAuthComponente.TipoRetornoNegocio;
using GenericClases;
using SevenAuthComponente;
using PsigInterfaces;
using UtilesLogEntidad;

namespace SevenAuthComponente
{    
    #region class ComponenteUsuario

    public partial class ComponenteUsuario : EntidadesBase<Usuario>, IDisposable
    {
        #region  "Public Methods"
        /// <summary>
        /// Returns pObjeto, detached, when the delete commits. Returns null when
        /// EjecutarSentenciaLock answers with a non-OK code. Returns a fresh UsuarioGet result when
        /// a company refuses its semaphore. Problems that don't stop the delete are added to
        /// pValidaciones instead of being thrown.
        /// </summary>
        protected override Usuario DoDelete(Usuario pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            DbTransaction mTransaction = null;
            Usuario retorno = null;
            // Runs first so that mAssemblyLock is loaded before PuedoExplotar,
            // EjecutarSentenciaLock and SaveChanges use it below.
            LoadAssemblyLock();
            // Materialized once so every later loop walks the same companies in the same order,
            // which the positions in listaExplot depend on.
            List<Empresa> listaEmpresaAExplotar = UsuarioGetEmpresas(pObjeto.IdUsuario).ToList();

            if (listaEmpresaAExplotar.Count > 0)
            {
                foreach (var item in listaEmpresaAExplotar)
                {
                    // Reloads the company by id from mContexto so the semaphore call works on the
                    // entity this context tracks.
                    Empresa unaEmpresa = mContexto.Empresa.Where(e => e.IdEmpresa == item.IdEmpresa).FirstOrDefault();
                    try
                    {
                        // A non-blank result is treated as a refusal for this company. A blank or
                        // whitespace result lets the loop go on to the next company.
                        String validacion = ManejoSemaforo.PuedoExplotar(unaEmpresa, mContexto, Usuario.IdUsuario, mAssemblyLock);
                        
                        if (!string.IsNullOrWhiteSpace(validacion))
                        {
                            
                            pValidaciones.Add(new Tuple<string, Exception>(validacion, null));
                            
                            // TakeWhile stops at the refused item, so only the companies granted
                            // earlier in this loop are released. For example, with [A, B, C] and B
                            // refusing, only A is released. The comparison is by reference, which
                            // works because the items come from the same list.
                            foreach (Empresa tomada in listaEmpresaAExplotar.TakeWhile(e => e != item))
                                ManejoSemaforo.BorrarSemaforoExplotacion(tomada, mContexto, mAssemblyLock, pValidaciones, true, null, tomada.TrabajaEnSeven, mConnectionString);
                            // No connection or transaction has been opened yet, so returning the
                            // current stored user leaves nothing to roll back or close.
                            return UsuarioGet(pObjeto.IdUsuario);
                        }
                        
                        // Stops tracking the company read here, so it is not carried into the
                        // SaveChanges calls of the transaction below.
                        mContexto.Entry(unaEmpresa).State = EntityState.Detached;
                    }
                    catch (Exception ex)
                    {
                        // An unexpected error releases the already granted companies in the same
                        // way, then wraps the error under the UsuarioModificarEnEmpresa code.
                        foreach (Empresa tomada in listaEmpresaAExplotar.TakeWhile(e => e != item))
                            ManejoSemaforo.BorrarSemaforoExplotacion(tomada, mContexto, mAssemblyLock, pValidaciones, true, null, tomada.TrabajaEnSeven, mConnectionString);
                        throw new PsigException(ConstantesUsuario.GetDescripcion(105), ex, (int)ConstantesUsuario.Errores.UsuarioModificarEnEmpresa);
                    }


                }
            }

            // The connection is opened and the transaction begun only after every company has
            // granted its semaphore.
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref mTransaction);

            // One flag per company, in list order, later passed to BorrarSemaforoExplotacion. All
            // start true. The flag of a TrabajaEnSeven company is set to false before its export
            // and goes back to true only when both the export and BorrarPermisosExplotados
            // succeed. For example, [A in Seven, B not in Seven] with A's export failing ends as
            // [false, true].
            bool[] listaExplot = new bool[listaEmpresaAExplotar.Count];
            for (int j = 0; j < listaExplot.Length; j++)
            {
                listaExplot[j] = true;
            }

            // Holds the exception that the finally block hands to each semaphore release and then
            // rethrows once the connection is closed.
            PsigException excepcionFinally = null;


            try
            {
                // Enlists the context in the DbTransaction so the SaveChanges calls below run
                // inside it.
                mContexto.Database.UseTransaction(mTransaction);

                var camposObjetoAEliminar = new string[] { "IdUsuario" };
                var valoresObjetoAEliminar = new object[] { pObjeto.IdUsuario };
                Usuario usuarioAEliminar;

                // Loads the user by IdUsuario through the lock into usuarioAEliminar. Any code
                // other than OK skips the whole delete.
                RetornoNegocio retorno1 = mAssemblyLock.EjecutarSentenciaLock(mContexto, camposObjetoAEliminar, valoresObjetoAEliminar, out usuarioAEliminar);
                if (retorno1.Codigo == (int)ConstantesGenerales.eCodigoRetorno.OK)
                {
                    // Users recognized by SoyUsuarioSystem or SoyUsuarioActu can't be deleted.
                    // Error 51 is thrown, and the catch below rolls the transaction back.
                    if (SoyUsuarioSystem(usuarioAEliminar) || SoyUsuarioActu(usuarioAEliminar))
                    {
                        throw new PsigException(ConstantesUsuario.GetDescripcion(51), 51);
                    }
                    else
                    {
                        retorno = pObjeto;
                        // The incoming object is detached first so that attaching the loaded copy,
                        // which has the same key, does not clash in the context.
                        mContexto.Entry(retorno).State = EntityState.Detached;
                        mContexto.Usuario.Attach(usuarioAEliminar);
                        // Empties the user's company, role-company and installation collections on
                        // the tracked entity before it is removed.
                        usuarioAEliminar.EmpresaUsuario.Clear();
                        usuarioAEliminar.RolEmpresaUsuario.Clear();
                        usuarioAEliminar.InstalacionUsuario.Clear();
                        // Copies each listed field of the user into an archive row, built from the
                        // loaded entity rather than the caller's object.
                        var usuarioEliminado = new UsuariosEliminados()
                        {
                            IdUsuario = usuarioAEliminar.IdUsuario,
                            Email = usuarioAEliminar.Email,
                            Password = usuarioAEliminar.Password,
                            Nombre = usuarioAEliminar.Nombre,
                            Apellido = usuarioAEliminar.Apellido,
                            UsuarioPsig = usuarioAEliminar.UsuarioPsig,
                            EstadoRegistracion = usuarioAEliminar.EstadoRegistracion,
                            Rol = usuarioAEliminar.Rol,
                            FechaRegistro = usuarioAEliminar.FechaRegistro,
                            Hash = usuarioAEliminar.Hash,
                            Cultura = usuarioAEliminar.Cultura,
                            VersionFila = usuarioAEliminar.VersionFila,
                            Tema = usuarioAEliminar.Tema,
                            FechaPassword = usuarioAEliminar.FechaPassword,
                            IntentosLoginRealizados = usuarioAEliminar.IntentosLoginRealizados,
                            FechaUltimoIntento = usuarioAEliminar.FechaUltimoIntento
                        };
                        // The archive component is built on the same mContexto and carries this
                        // component's Notificacion. The last argument labels the insert.
                        new ComponenteUsuariosEliminados(mContexto, mConnectionString) { Notificacion = this.Notificacion }.Insert(usuarioEliminado, pValidaciones, "Eliminación Usuario");
                        mContexto.Usuario.Remove(usuarioAEliminar);

                        try
                        {
                            // A PsigException from the save is rethrown with the ConstantesUsuario
                            // description of its own code, keeping that code.
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException ex)
                        {
                            throw new PsigException(ConstantesUsuario.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }

                        PermisosUsuariosExplotados permisosUsuariosExplotados = new PermisosUsuariosExplotados();
                        try
                        {
                            // Removes the user's exploded permissions for all listed companies
                            // before commit. Any failure here is rethrown under code 33, which
                            // rolls everything back.
                            permisosUsuariosExplotados.BorrarPermisosDelUsuario(mContexto, listaEmpresaAExplotar, retorno.IdUsuario,mAssemblyLock);
                        }
                        catch (PsigException ex1)
                        {
                            throw new PsigException(Constantes.GetDescripcion(33), ex1, 33);
                        }
                        catch (Exception ex)
                        {
                            throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                        }

                        // From this commit on, the delete stands. Export problems for each company
                        // are only recorded in pValidaciones.
                        mTransaction.Commit();
                        // Index into listaExplot. It is advanced in both the success and the catch
                        // path so it stays aligned with the company list.
                        int cont = 0;
                        foreach (Empresa item in listaEmpresaAExplotar)
                        {
                            try
                            {
                                Empresa unaEmpresa = mContexto.Empresa.Where(e => e.IdEmpresa == item.IdEmpresa).FirstOrDefault();
                                // Only companies working in Seven get the export. The flag drops
                                // to false first so any failure below leaves it false.
                                if (unaEmpresa.TrabajaEnSeven == true)
                                {
                                    listaExplot[cont] = false;
                                    Rutina rutina = new Rutina(unaEmpresa, mConnectionString);
                                    // A null result is taken as success, and only then is
                                    // BorrarPermisosExplotados run for the same company. A
                                    // non-null tuple is recorded as a validation.
                                    Tuple<string, Exception> tuplaActu = rutina.ExportarPermisosAEmpresa(mContexto, unaEmpresa.IdEmpresa, true, true);
                                    if (tuplaActu == null)
                                    {
                                        tuplaActu = BorrarPermisosExplotados(unaEmpresa.IdEmpresa);
                                        if (tuplaActu != null)
                                        {
                                            pValidaciones.Add(tuplaActu);
                                        }
                                        else
                                        {
                                            listaExplot[cont] = true;
                                        }
                                    }
                                    else
                                    {
                                        pValidaciones.Add(tuplaActu);
                                    }
                                }
                                cont = cont + 1;
                            }
                            catch (Exception ex)
                            {
                                // The loop goes on to the next company after recording the
                                // Error_Importar message together with the exception.
                                String encodeado = Recursos.Mensajes.Error_Importar;
                                pValidaciones.Add(new Tuple<string, Exception>(encodeado, ex));
                                cont = cont + 1;
                            }
                        }
                    }

                }
                else
                {
                    // The lock's exception and description are recorded, and retorno stays null.
                    // Nothing is committed, and the finally block still releases the semaphores
                    // and closes the connection.
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retorno1.Codigo), retorno1.ExcepcionPsig));
                }
                return retorno;

            }
            catch (Exception ex)
            {
                // A PsigException is kept as it is. Any other exception is mapped to a return code
                // and wrapped.
                mTransaction.Rollback();
                if (ex is PsigException)
                {
                    excepcionFinally = (PsigException)ex;
                    throw ex;
                }
                else
                {
                    // Starts as ErrorDesconocido. The checks below aren't exclusive, so each
                    // matching type replaces the code in the order written.
                    int code = (int)ConstantesGenerales.eCodigoRetorno.ErrorDesconocido;
                    if (ex is System.Data.Entity.Core.OptimisticConcurrencyException)
                    {
                        code = (int)ConstantesGenerales.eCodigoRetorno.CambioObjetoModificado;
                    }
                    if (ex is System.ArgumentNullException)
                    {
                        code = (int)ConstantesGenerales.eCodigoRetorno.NullOEmpty;
                    }
                    if (ex is System.NotSupportedException)
                    {
                        code = (int)ConstantesGenerales.eCodigoRetorno.NoSoportado;
                    }
                    if (ex is System.ObjectDisposedException)
                    {
                        code = (int)ConstantesGenerales.eCodigoRetorno.ObjectoReferenciadoDispose;
                    }
                    if (ex is System.InvalidOperationException)
                    {
                        code = (int)ConstantesGenerales.eCodigoRetorno.ErrorDeOperacion;
                    }
                    String errorMessage = String.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(400));
                    // Stored before throwing because the finally block rethrows excepcionFinally,
                    // and an exception thrown from a finally block replaces the one in flight.
                    excepcionFinally = new PsigException(errorMessage, ex, code); //Hubo un error al eliminar el Usuario. | 400 => Usuario
                    throw new PsigException(errorMessage, ex, code);
                }
            }
            finally
            {
                // Runs on every path that entered the try, including success and a non-OK lock
                // result. The early returns above happen before the try, so this block does not
                // run for them.
                int cont = 0;
                foreach (Empresa unaEmpre in listaEmpresaAExplotar)
                {
                    // Each company is released in its own try so one failing release doesn't stop
                    // the others. The latest failure becomes excepcionFinally.
                    try
                    {
                        Empresa eSave = mContexto.Empresa.Where(e => e.IdEmpresa == unaEmpre.IdEmpresa).FirstOrDefault();
                        // The company is reloaded from the context before release. The release
                        // receives the company's flag and any pending exception.
                        ManejoSemaforo.BorrarSemaforoExplotacion(eSave, mContexto, mAssemblyLock, pValidaciones, listaExplot[cont], excepcionFinally, eSave.TrabajaEnSeven, mConnectionString);
                        cont++;

                    }
                    catch (PsigException ex)
                    {
                        excepcionFinally = ex;
                    }


                }

                // Closes the connection opened before the transaction. Because of the check below,
                // a failed release still surfaces as an exception even after a successful commit.
                mContexto.Database.Connection.Close();
                if (excepcionFinally != null)
                {
                    throw excepcionFinally;
                }
            }
        }

        /// <summary>
        /// Inserts a RolEmpresaUsuario row for each entry in pUsuario.RolEmpresaUsuario and
        /// explodes the permissions of those roles. Only the company of the first entry is locked
        /// by the semaphore. Returns pUsuario in every non-throwing path.
        /// </summary>
        private Usuario RolEmpresaUsuarioAgregar(Usuario pUsuario, List<Tuple<string, Exception>> pValidaciones,
            List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            LoadAssemblyLock();
            #region Explotacion y Semaforo
            try
            {
                Int64 idRolEmpresaAux = pUsuario.RolEmpresaUsuario.First().IdRolEmpresa;  // se que tiene que tener 1, porque lo acabo de crear en el FE
                // A missing role throws inside this try, so the catch below wraps it again under
                // the same UsuarioModificarEnEmpresa code, with the first exception as the inner
                // one.
                RolEmpresa rolDeEmpresa = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == idRolEmpresaAux).FirstOrDefault();

                if (rolDeEmpresa == null)
                {
                    throw new PsigException(ConstantesUsuario.GetDescripcion((int)ConstantesUsuario.Errores.UsuarioModificarEnEmpresa), (int)ConstantesUsuario.Errores.UsuarioModificarEnEmpresa);
                }

                // A refusal returns before any transaction is started, so the finally block below
                // never runs for it and nothing needs releasing.
                String validacion = ManejoSemaforo.PuedoExplotar(rolDeEmpresa.Empresa, mContexto, Usuario.IdUsuario, mAssemblyLock);
                
                if (!string.IsNullOrWhiteSpace(validacion))
                {
                    
                    pValidaciones.Add(new Tuple<string, Exception>(validacion, null));
                    
                    return pUsuario;
                }
                
                // Stops tracking the role read here before the transaction starts.
                mContexto.Entry(rolDeEmpresa).State = EntityState.Detached;
            }
            catch (Exception ex)
            {
                throw new PsigException(ConstantesUsuario.GetDescripcion((int)ConstantesUsuario.Errores.UsuarioModificarEnEmpresa), ex, (int)ConstantesUsuario.Errores.UsuarioModificarEnEmpresa);
            }
            #endregion Explotacion
            DbTransaction mTransaction = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref mTransaction);
            // Release flag for the single semaphore taken above. It stays true unless the export
            // loop after commit leaves it false.
            bool banderaDesexplot = true;
            // Set by each catch so the finally block can hand it to the semaphore release and
            // rethrow it.
            PsigException Excepcion = null;

            try
            {
                // Enlists the context in the transaction so each SaveChanges in the loop can be
                // rolled back together.
                mContexto.Database.UseTransaction(mTransaction);

                //Modificación de Usuarios
                //Creo el rol que estoy agregando en la tabla de rolesempresausuario y guardo las referencias para explotar los permisos.

                List<RolEmpresa> rolesndoCrear = new List<RolEmpresa>();
                
                // Each role is saved separately. If a later role is missing, RolNoExiste is thrown
                // and the rollback also undoes the roles already saved in this loop.
                foreach (var rolEmpresaUsuario in pUsuario.RolEmpresaUsuario)
                {
                    RolEmpresa rolReferencia = mContexto.RolEmpresa.Where(rE => rE.IdRolEmpresa == rolEmpresaUsuario.IdRolEmpresa).FirstOrDefault();
                    if (rolReferencia != null)
                    {
                        // A new base role first clears EsBase on the user's existing base rows.
                        // Those changes are saved with the next SaveChanges, so the new row
                        // becomes the base one.
                        if (rolEmpresaUsuario.EsBase == true)
                        {
                            foreach (var unRolEmpUsuario in mContexto.RolEmpresaUsuario.Where(rEU => rEU.IdUsuario == rolEmpresaUsuario.IdUsuario && rEU.EsBase == true).ToList())
                            {
                                unRolEmpUsuario.EsBase = false;
                            }

                        }


                        // A new entity is built from the referenced role and the user's id, rather
                        // than attaching the incoming one. It is added through the role's
                        // navigation collection.
                        var insertarRol = new RolEmpresaUsuario()
                        {
                            IdUsuario = pUsuario.IdUsuario,
                            IdRolEmpresa = rolReferencia.IdRolEmpresa,
                            EsBase = rolEmpresaUsuario.EsBase,
                            MotivoCreate = rolEmpresaUsuario.MotivoCreate
                        };


                        rolReferencia.RolEmpresaUsuario.Add(insertarRol);
                        try
                        {
                            // The change is recorded in pDiccionario as an Insert tagged with
                            // pPrograma only after the save succeeds.
                            mAssemblyLock.SaveChanges(mContexto);
                            ComponenteRolEmpresaUsuario componenteRolEmpresaUsuario = new ComponenteRolEmpresaUsuario(mContexto);
                            componenteRolEmpresaUsuario.CargarDatosEntidadADiccionario(insertarRol, EntidadesBase<RolEmpresaUsuario>.Metodos.Insert, pDiccionario, pPrograma);

                        }
                        catch (PsigException ex)
                        {
                            throw new PsigException(ConstantesRolEmpresaUsuario.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }
                        // Collects only the roles whose row was saved. This list feeds the
                        // permission explosion and the exports after commit.
                        rolesndoCrear.Add(rolReferencia);


                    }
                    else
                    {
                        throw new PsigException(ConstantesRol.GetDescripcion((int)ConstantesRol.Errores.RolNoExiste), (int)ConstantesRol.Errores.RolNoExiste);
                    }
                }
                
                PermisosUsuariosExplotados permisosUsuariosExplotados = new PermisosUsuariosExplotados();
                
                try
                {
                    // Any failure while exploding the permissions of the new roles is rethrown
                    // under code 33, which rolls back all inserts.
                    permisosUsuariosExplotados.UsuarioRolEmpresaAgregar(mContexto, rolesndoCrear, pUsuario, mAssemblyLock);
                }
                catch (PsigException ex1)
                {
                    throw new PsigException(Constantes.GetDescripcion(33), ex1, 33);
                }
                catch (Exception ex)
                {
                    throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                }

                // After this commit the roles stay assigned. Problems with the company exports are
                // only added to pValidaciones.
                mTransaction.Commit();
                foreach (var rolEmpresaUsuario in pUsuario.RolEmpresaUsuario)
                {
                    RolEmpresa rolDeEmpresa = mContexto.RolEmpresa.Where(rE => rE.IdRolEmpresa == rolEmpresaUsuario.IdRolEmpresa).FirstOrDefault();
                    // Only roles whose company works in Seven trigger an export. The flag drops to
                    // false before each attempt.
                    if (rolDeEmpresa != null && rolDeEmpresa.Empresa != null && rolDeEmpresa.Empresa.TrabajaEnSeven == true)
                    {
                        banderaDesexplot = false;
                        try
                        {
                            Rutina rutina = new Rutina(rolesndoCrear.First().Empresa, mConnectionString);
                            // The export and the deletion of exploded permissions both target the
                            // company of the first role in rolesndoCrear.
                            Tuple<string, Exception> tuplaActu = rutina.ExportarPermisosAEmpresa(mContexto, rolesndoCrear.First().Empresa.IdEmpresa, true, true);
                            if (tuplaActu == null)
                            {
                                tuplaActu = BorrarPermisosExplotados(rolesndoCrear.First().Empresa.IdEmpresa);
                                if (tuplaActu != null)
                                {
                                    pValidaciones.Add(tuplaActu);
                                }
                                else
                                {
                                    // The flag goes back to true only when the entry being handled
                                    // matches the last entry of pUsuario.RolEmpresaUsuario and its
                                    // export and deletion both succeed. For example, with roles
                                    // [R1, R2], R1 succeeding leaves it false and R2 succeeding
                                    // sets it true.
                                    if (rolEmpresaUsuario.IdRolEmpresa == pUsuario.RolEmpresaUsuario.Last().IdRolEmpresa && rolEmpresaUsuario.IdUsuario == pUsuario.RolEmpresaUsuario.Last().IdUsuario)
                                    {
                                        banderaDesexplot = true;
                                    }
                                }
                            }
                            else
                            {
                                pValidaciones.Add(tuplaActu);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error on one role is recorded with the Error_Importar message,
                            // and the loop continues with the next role.
                            String encodeado = Recursos.Mensajes.Error_Importar;
                            pValidaciones.Add(new Tuple<string, Exception>(encodeado, ex));
                        }
                    }
                }
                return pUsuario;
            }
            catch (System.ArgumentNullException ex)
            {
                // Each catch maps the exception to a PsigException and stores it in Excepcion
                // before rolling back, so the finally block passes it to the semaphore release.
                Excepcion = new PsigException(Constantes.GetDescripcion((int)ConstantesGenerales.eCodigoRetorno.NullOEmpty), ex, (int)ConstantesGenerales.eCodigoRetorno.NullOEmpty);
                mTransaction.Rollback();
                throw Excepcion;
            }
            
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                int code = (int)ConstantesGenerales.eCodigoRetorno.CambioObjetoModificado;
                Excepcion = new PsigException(Constantes.GetDescripcion((int)ConstantesGenerales.eCodigoRetorno.CambioObjetoModificado), ex, code);
                mTransaction.Rollback();
                throw Excepcion;
            }
            catch (PsigException ex)
            {
                // A PsigException from inside the try, such as RolNoExiste or code 33, is kept
                // unchanged.
                Excepcion = ex;
                mTransaction.Rollback();
                throw ex;
            }
            catch (Exception ex)
            {
                Excepcion = new PsigException(Constantes.GetDescripcion((int)ConstantesGenerales.eCodigoRetorno.ErrorDesconocido), ex, (int)ConstantesGenerales.eCodigoRetorno.ErrorDesconocido);
                mTransaction.Rollback();

                throw Excepcion;
            }
            finally
            {
                try
                {
                    // Re-reads the first role's company, the same one whose semaphore was granted
                    // before the transaction, and releases it with banderaDesexplot.
                    Int64 idRolEmpresaAux = pUsuario.RolEmpresaUsuario.First().IdRolEmpresa;  // se que tiene que tener 1, porque lo acabo de crear en el FE
                    RolEmpresa rolDeEmpresa = mContexto.RolEmpresa.Where(re => re.IdRolEmpresa == idRolEmpresaAux).FirstOrDefault();

                    ManejoSemaforo.BorrarSemaforoExplotacion(rolDeEmpresa.Empresa, mContexto, mAssemblyLock, pValidaciones, banderaDesexplot, Excepcion, rolDeEmpresa.Empresa.TrabajaEnSeven, mConnectionString);

                    
                }
                catch (PsigException Ex2)
                {
                    // A failed release replaces any pending exception, so only the release error
                    // is rethrown.
                    Excepcion = Ex2;
                }
                
                
                // Closes the connection. A stored exception is rethrown even when the transaction
                // committed, so a failed release still reaches the caller.
                mContexto.Database.Connection.Close();
                if (Excepcion != null)
                {
                    throw Excepcion;
                }
            }

        }

        /// <summary>
        /// Método que devuelve true si el behavior de password expiration está habilitado y el password del usuario expiró
        /// </summary>
        /// <param name="pUsuario"></param>
        public bool CambioContraseña(Usuario pUsuario)
        {
            // The expiry date is FechaPassword plus the shortest DuracionPassword among the user's
            // companies.
            DateTime dtFechaPassword = pUsuario.FechaPassword;

            // Int32.MaxValue marks that no company has set a duration. Companies with a null
            // DuracionPassword are skipped.
            int cantidadDiasExpiracion = Int32.MaxValue;

            if (pUsuario.EmpresaUsuario.Count > 0)
            {
                //Si está dado de alta en alguna empresa, usar el menor de los días de vencimiento de cada empresa
                foreach (var itemEmpre in pUsuario.EmpresaUsuario)
                {
                    if (itemEmpre.Empresa.DuracionPassword != null && itemEmpre.Empresa.DuracionPassword < cantidadDiasExpiracion)
                    {
                        cantidadDiasExpiracion = Convert.ToInt32(itemEmpre.Empresa.DuracionPassword);
                    }
                }
                // For example, companies with 90, 30 and null days give 30, so the result is true
                // once FechaPassword plus 30 days is at or before the current time. A user with no
                // companies, or with all durations null, gets false.
                if (cantidadDiasExpiracion < Int32.MaxValue)
                {
                    //Si se encontró un menor se calcula la fecha del password más la cantidad de días
                    dtFechaPassword = dtFechaPassword.AddDays(cantidadDiasExpiracion);
                    return (dtFechaPassword <= DateTime.Now);
                }
                else
                {
                    //Si no encontró nada devolver false
                    return false;
                }
            }
            else
            {
                //Si no pertenece a ninguna a empresa--->false
                return false;
            }
        }

        public List<String> ListaMails()
        {
            try
            {
                // Returns the emails of users linked to at least one company. An
                // ArgumentNullException is wrapped with code NullOEmpty and anything else with
                // ErrorDesconocido, both under the ErrorNuloOVacio description.
                return mContexto.Usuario.Where(u => u.EmpresaUsuario.Count > 0).Select(u => u.Email).ToList();
            }
            catch (System.ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion((int)ConstantesGenerales.eCodigoRetorno.ErrorNuloOVacio), ex, (int)ConstantesGenerales.eCodigoRetorno.NullOEmpty);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion((int)ConstantesGenerales.eCodigoRetorno.ErrorNuloOVacio), ex, (int)ConstantesGenerales.eCodigoRetorno.ErrorDesconocido);
            }
        }

        /// <summary>
        /// EsValido and ValorDeterminado both start true, so a system user is allowed without any
        /// lookup. ValorDeterminado becomes false only when no explicit row matches and a buffered
        /// criterion decides instead.
        /// </summary>
        public RetornoValidarPermiso UsuarioValidarPermisoDato(Int64 idUsuario, Int64 pIdEmpresa, String pCodigoEntidad, String pAccion, String pDato)
        {
            Usuario usuario;
            RetornoValidarPermiso ret = new RetornoValidarPermiso();
            ret.EsValido = true;
            ret.ValorDeterminado = true;
            try
            {
                usuario = UsuarioGet(idUsuario);
                if (!SoyUsuarioSystem(usuario))
                {
                    // GetContextoEmpresa is called only when the company differs from the one in
                    // mIdEmpresaPermiso. Otherwise the mContextoEmpresa already set is reused.
                    if (mIdEmpresaPermiso != pIdEmpresa)
                    {
                        GetContextoEmpresa(pIdEmpresa);
                    }
                    if (mContextoEmpresa == null)
                    {
                        // With no company context, the central table is searched by user, company,
                        // entity, action and value. The company column is needed because that
                        // table holds rows for every company.
                        PermisoDatoExplotado permisoEncontrado = mContexto.PermisoDatoExplotado.Where(pde => pde.IdUsuario == idUsuario && pde.IdEmpresa == pIdEmpresa
                            && pde.EntidadCodigo == pCodigoEntidad && pde.Accion == pAccion && pde.Valor == pDato).FirstOrDefault();
                        if (permisoEncontrado == null)
                        {
                            // For example, if there is no row for the given value, EsValido comes
                            // from GetBufferCriterioDato for the same user, company, entity and
                            // action, and ValorDeterminado is false.
                            ret.EsValido = GetBufferCriterioDato(idUsuario,pIdEmpresa,pCodigoEntidad,pAccion);
                            ret.ValorDeterminado = false;
                        }
                        else
                        {
                            ret.EsValido = permisoEncontrado.CriterioAuthPositivo;
                        }
                    }
                    else
                    {
                        // The company context's table is searched without a company filter, and a
                        // missing row falls back to GetBufferCriterioDatoEnEmpresa.
                        var permisoEncontrado = mContextoEmpresa.permisodatoexplotado.Where(pde => pde.idusuario == idUsuario 
                            && pde.entidadcodigo == pCodigoEntidad && pde.accion == pAccion && pde.valor == pDato).FirstOrDefault();
                        if (permisoEncontrado == null)
                        {
                            ret.EsValido = GetBufferCriterioDatoEnEmpresa(idUsuario,pIdEmpresa,pCodigoEntidad,pAccion);
                            ret.ValorDeterminado = false;
                        }
                        else
                        {
                            ret.EsValido = (bool)permisoEncontrado.criterioauthpositivo;
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including from UsuarioGet or the context switch, is wrapped with
                // description 357 and code ErrorDesconocido.
                throw new PsigException(Constantes.GetDescripcion(357), ex, (int)ConstantesGenerales.eCodigoRetorno.ErrorDesconocido);
            }
            return ret;
        }

        /// <summary>
        /// Returns the actions the user may run in the company. An unknown user gets an empty list,
        /// and a system user gets the same list instance that was passed in.
        /// </summary>
        public List<AccionSistema> UsuarioValidarPermisoAccionSistema(Int64 pIdUsuario, Int64 pIdEmpresa, List<AccionSistema> pListaAValidar)
        {
            List<AccionSistema> retorno = new List<AccionSistema>();
            try
            {
                var usuario = mContexto.Usuario.Where(u => u.IdUsuario == pIdUsuario).FirstOrDefault();
                if (usuario != null)
                {
                    if (!SoyUsuarioSystem(usuario))
                    {
                        // The company context is resolved once for the whole list, and the null
                        // check on mContextoEmpresa is repeated for each action.
                        if (mIdEmpresaPermiso != pIdEmpresa)
                        {
                            GetContextoEmpresa(pIdEmpresa);
                        }
                        foreach (var accion in pListaAValidar)
                        {
                            if (mContextoEmpresa == null)
                            {
                                // Without a company context, an explicit central row decides
                                // through CriterioAuthAccionSistema. With no row,
                                // GetBufferCriterioAccionSistema decides.
                                var permisoEncontrado = mContexto.PermisoAccionSistemaExplotado.Where(pa => pa.IdUsuario == pIdUsuario && pa.IdEmpresa == pIdEmpresa
                                    && pa.ControladorPsig == accion.ControladorPsig && pa.AccionPsig == accion.AccionPsig).FirstOrDefault();
                                if (permisoEncontrado == null)
                                {
                                    if (GetBufferCriterioAccionSistema(pIdUsuario, pIdEmpresa,accion.ControladorPsig,accion.AccionPsig))
                                    {
                                        retorno.Add(accion);
                                    }
                                }
                                else
                                {
                                    if (permisoEncontrado.CriterioAuthAccionSistema)
                                    {
                                        retorno.Add(accion);
                                    }
                                }
                            }
                            else
                            {
                                // With a company context, its own table is matched on user,
                                // controller and action. With no row,
                                // GetBufferCriterioAccionSistemaEnEmpresa decides.
                                var permisoEncontrado = mContextoEmpresa.permisoaccionsistemaexplotado.Where(pa => pa.idusuario == pIdUsuario 
                                    && pa.controladorpsig == accion.ControladorPsig && pa.accionpsig == accion.AccionPsig).FirstOrDefault();
                                if (permisoEncontrado == null)
                                {
                                    if (GetBufferCriterioAccionSistemaEnEmpresa(pIdUsuario,pIdEmpresa,accion.ControladorPsig,accion.AccionPsig))
                                    {
                                        retorno.Add(accion);
                                    }
                                }
                                else
                                {
                                    if (permisoEncontrado.criterioauthaccion)
                                    {
                                        retorno.Add(accion);
                                    }
                                }
                                
                            }
                        }
                    }
                    else
                    {
                        retorno = pListaAValidar;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is wrapped with description 357 and code ErrorDesconocido, so no
                // partial list is returned.
                throw new PsigException(Constantes.GetDescripcion(357), ex, (int)ConstantesGenerales.eCodigoRetorno.ErrorDesconocido);
            }
            return retorno;
        }
        public bool CheckConnnection()
        {
            try
            {
                // Count forces a query of at most one row against the database. Its value is
                // discarded, and reaching the return means the round trip worked.
                mContexto.Empresa.Select(x => x.TrabajaBD).Take(1).Count();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public String GetIdProceso()
        {
            try
            {
                // Returns the string from UtilesGral.GetFechaStringConFormato. A PsigException
                // passes through unchanged, and other errors are wrapped under the ErrorNuloOVacio
                // description with code NullOEmpty or ErrorDesconocido.
                return UtilesGral.GetFechaStringConFormato();
            }
            catch (System.ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion((int)ConstantesGenerales.eCodigoRetorno.ErrorNuloOVacio), ex, (int)ConstantesGenerales.eCodigoRetorno.NullOEmpty);
            }
            catch (PsigException ex)
            {
                throw (ex);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion((int)ConstantesGenerales.eCodigoRetorno.ErrorNuloOVacio), ex, (int)ConstantesGenerales.eCodigoRetorno.ErrorDesconocido);
            }

        }
        #endregion  "Public Methods"

    }

    #endregion class ComponenteUsuario

}
