/*
 * Rebuilds and removes "exploded" permission rows, the per-user results worked out from companies,
 * roles and users, by sending each change to PermisosAccionSistema (system actions) and
 * PermisosDato (data). The two company-wide methods open their own context:
 * ExplotarPermisoAccionSistema runs in one transaction, and ExplotarPermisoDatos runs one thread
 * per company user. For a company with TrabajaEnSeven set, both then export through Peltezo.Rutina
 * and clear the company's log tables once the export succeeds. The remaining methods work on a
 * context the caller supplies, and each one persists its work by casting pAssemblyLock to
 * IGestorMotor and calling SaveChanges. Every caller must therefore pass an object that implements
 * that interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using System.Diagnostics;
using System.Transactions;
using System.Data.SqlClient;
using System.Data;
using System.Threading;
using PsigInterfaces;

namespace SevenAuthComponente.PermisosExplotados
{
    public class PermisosUsuariosExplotados
    {
        /// <summary>
        /// Deletes all PermisoAccionSistemaLog and PermisoDatoLog rows of the company through a
        /// separate context, with one SaveChanges for both tables. It returns null on success and a
        /// message-plus-exception tuple on any error; it never throws.
        /// </summary>
        private Tuple<string, Exception> BorrarPermisosExplotados(long pIdEmpresa, string pConnectionString)
        {
            try
            {
                using (var ctx = SevenAuthEntities.GetSevenAuthEntities(pConnectionString))
                {
                    foreach (var unPAS in ctx.PermisoAccionSistemaLog.Where(pas => pas.IdEmpresa == pIdEmpresa))
                        ctx.PermisoAccionSistemaLog.Remove(unPAS);
                    foreach (var unPDE in ctx.PermisoDatoLog.Where(pde => pde.IdEmpresa == pIdEmpresa))
                        ctx.PermisoDatoLog.Remove(unPDE);
                    ctx.SaveChanges();
                }
                return null;
            }
            catch (Exception e)
            {
                return new Tuple<string, Exception>("Error borrando permisos explotados en la base de datos del sistema", e);
            }
        }

        /// <summary>
        /// Re-explodes system-action permissions for every user of the company. It returns null on
        /// success, or a tuple when the company is missing or the export or log cleanup fails.
        /// Failures while opening the connection, starting the transaction or exploding permissions
        /// are thrown, wrapped in a new Exception.
        /// </summary>
        public Tuple<string, Exception> ExplotarPermisoAccionSistema(long pIdEmpresa, string pConnectionStringSistema)
        {
            Tuple<string, Exception> returnValue = null;

            SevenAuthEntities ctx;
            try
            {
                // CommandTimeout is in seconds, so a value of 2147483 lets each command run for
                // about 24.8 days.
                ctx = SevenAuthEntities.GetSevenAuthEntities(pConnectionStringSistema);
                ctx.Database.CommandTimeout = 2147483;

                //Abro conexión
                ctx.Database.Connection.Open();
            }
            catch (Exception ex)
            {
                // The connection is opened by hand so the transaction begun below can be attached
                // to the context through UseTransaction.
                throw new Exception("Error abriendo conexión.", ex);
            }

            System.Data.Common.DbTransaction trans;
            try
            {
                //Inicio Transacción
                trans = ctx.Database.Connection.BeginTransaction();
            }
            catch (Exception ex)
            {
                // No transaction exists yet, so the connection is only closed here before the
                // error is rethrown.
                ctx.Database.Connection.Close();
                throw new Exception("Error iniciando transacción.", ex);
            }
            try
            {
                // Attaching the transaction makes the SaveChanges below run inside it, so the
                // explosion for all users is committed or rolled back as one unit.
                ctx.Database.UseTransaction(trans);


                var unaEmpresa = ctx.Empresa.Where(em => em.IdEmpresa == pIdEmpresa).FirstOrDefault();
                if (unaEmpresa != null)
                {
                    PermisosAccionSistema permisos = new PermisosAccionSistema();

                    //Por cada usuario de la empresa dada.
                    foreach (EmpresaUsuario eu in ctx.EmpresaUsuario.Where(eu => eu.IdEmpresa == unaEmpresa.IdEmpresa).ToList())
                    {
                        // The list is materialized with ToList before the loop, so ExplotarUsuario
                        // can use ctx while the users are being iterated.
                        permisos.ExplotarUsuario(eu.Usuario, unaEmpresa, ctx, true);
                    }
                    ctx.SaveChanges();
                    // The commit happens before the export, so exploded permissions stay in the
                    // system database even when the export or the cleanup fails. Those failures
                    // are returned as a tuple and are not thrown.
                    trans.Commit();

                    if (unaEmpresa.TrabajaEnSeven)
                    {
                        // PSIG - Exportar permisos
                        try
                        {
                            var rt = new SevenAuthComponente.Peltezo.Rutina(unaEmpresa, ctx);

                            // The boolean arguments here are false, true; ExplotarPermisoDatos
                            // passes them as true, false. A null result means the export
                            // succeeded.
                            var result = rt.ExportarPermisosAEmpresa(ctx, unaEmpresa.IdEmpresa, false, true);

                            // BORRAR PERMISOS EXPLOTADOS AHORA YA SINCRONIZADOS CON VERSION PLAYA.

                            if (result == null)
                            {
                                // Cleanup runs only after a successful export and uses a new
                                // context on the same connection string, not ctx.
                                var borrarLog = BorrarPermisosExplotados(unaEmpresa.IdEmpresa, pConnectionStringSistema);

                                if (borrarLog != null)
                                {
                                    returnValue = borrarLog;
                                }

                            }
                            else returnValue = result;
                        }
                        catch (Exception e)
                        {
                            // Export errors are caught here and returned, so they never reach the
                            // outer catch that rolls back.
                            returnValue = new Tuple<string, Exception>(@"Error al sincronizar permisos con la base de datos de la empresa", e);
                        }
                    }
                }
                else returnValue = new Tuple<string, Exception>(@"La empresa no existe", null);


            }
            catch (Exception ex)
            {
                // The outer catch is reached only by failures before or during the commit, such as
                // a failure in ExplotarUsuario or SaveChanges.
                trans.Rollback();
                throw new Exception("Error explotando permisos sobre Procesos.", ex);
            }
            finally
            {
                // The finally block closes and disposes ctx on every path, including the early "La
                // empresa no existe" return value.
                ctx.Database.Connection.Close();
                ctx.Dispose();
            }

            return returnValue;
        }

        /// <summary>
        /// Data-permission counterpart of ExplotarPermisoAccionSistema. It uses no transaction and
        /// runs the per-user explosion on parallel threads, then follows the same
        /// export-and-cleanup step and the same return convention.
        /// </summary>
        public Tuple<string, Exception> ExplotarPermisoDatos(long pIdEmpresa, string pConnectionStringSistema)
        {

            Tuple<string, Exception> returnValue = null;

            SevenAuthEntities ctx;

            try
            {
                ctx = SevenAuthEntities.GetSevenAuthEntities(pConnectionStringSistema);
                ctx.Database.CommandTimeout = 2147483;

                //Abro conexión
                ctx.Database.Connection.Open();
            }
            catch (Exception ex)
            {
                throw new Exception("Error abriendo conexión.", ex);
            }


            try
            {

                var unaEmpresa = ctx.Empresa.Where(em => em.IdEmpresa == pIdEmpresa).FirstOrDefault();
                if (unaEmpresa != null)
                {
                    PermisosDato permisoSobreDatos = new PermisosDato();

                    // ToList fixes the user count, which sizes the thread array. For example, five
                    // company users start five threads.
                    var listaEmpresaUsuario = ctx.EmpresaUsuario.Where(eu => eu.IdEmpresa == unaEmpresa.IdEmpresa).ToList();

                    Stopwatch sw = Stopwatch.StartNew();

                    Thread[] workers2 = new Thread[listaEmpresaUsuario.Count()];
                    int j = 0;
                    foreach (var unaEmpresaUsuario in listaEmpresaUsuario)
                    {
                        // hacer ctx local para cada thread
                        SevenAuthEntities ctx2;
                        try
                        {
                            // Each thread gets its own context, because the main ctx is not shared
                            // across threads. The context is opened here on the calling thread,
                            // and the thread's finally block closes and disposes it.
                            ctx2 = SevenAuthEntities.GetSevenAuthEntities(pConnectionStringSistema);
                            ctx2.Database.CommandTimeout = 2147483;

                            //Abro conexión
                            ctx2.Database.Connection.Open();
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("Error abriendo conexión.", ex);
                        }

                        // The company and user are loaded again through ctx2, so the entities
                        // passed to ExplotarUsuarioDatos belong to the context the thread will
                        // use. The user is matched by IdUsuario.
                        var unaEmpresa2 = ctx2.Empresa.Where(em => em.IdEmpresa == pIdEmpresa).FirstOrDefault();
                        var unaEmpresaUsuario2 = unaEmpresa2.EmpresaUsuario.Where(EU => EU.IdUsuario == unaEmpresaUsuario.IdUsuario).FirstOrDefault();
                        // The lambda captures ctx2, unaEmpresa2 and unaEmpresaUsuario2, which are
                        // declared inside the loop body, so each thread gets its own copies.
                        var myThreadDelegate = new ThreadStart(() =>
                        {
                            try
                            {
                                permisoSobreDatos.ExplotarUsuarioDatos(unaEmpresaUsuario2.Usuario, unaEmpresa2, ctx2);
                            }
                            finally
                            {
                                ctx2.Database.Connection.Close();
                                ctx2.Dispose();
                            }
                        });
                        workers2[j] = new Thread(myThreadDelegate);

                        workers2[j].Start();
                        j++;
                    }

                    // Joining every thread means the export below starts only after all per-user
                    // explosions have finished. The elapsed time is then written to the console.
                    for (int i = 0; i < workers2.Length; i++)
                    {
                        workers2[i].Join();
                    }


                    Console.WriteLine("DONE: {0}", sw.ElapsedMilliseconds);
                    ctx.SaveChanges();

                    if (unaEmpresa.TrabajaEnSeven)
                    {
                        // PSIG - Exportar permisos
                        try
                        {
                            var rt = new SevenAuthComponente.Peltezo.Rutina(unaEmpresa, ctx);
                            // The boolean arguments here are true, false, the reverse of
                            // ExplotarPermisoAccionSistema. A null result leads to the log
                            // cleanup.
                            var result = rt.ExportarPermisosAEmpresa(ctx, unaEmpresa.IdEmpresa, true, false);

                            // BORRAR PERMISOS EXPLOTADOS AHORA YA SINCRONIZADOS CON VERSION PLAYA.
                            if (result == null)
                            {
                                var borrarLog = BorrarPermisosExplotados(unaEmpresa.IdEmpresa, pConnectionStringSistema);

                                if (borrarLog != null)
                                {
                                    returnValue = borrarLog;
                                }

                            }
                            else returnValue = result;

                        }
                        catch (Exception e)
                        {
                            returnValue = new Tuple<string, Exception>(@"Error al sincronizar permisos con la base de datos de la empresa", e);
                        }
                    }
                }
                else returnValue = new Tuple<string, Exception>(@"La empresa no existe", null);

            }
            catch (Exception ex)
            {
                // Without a transaction there is nothing to roll back here; anything each thread
                // already saved stays in place.
                throw new Exception("Error explotando permisos sobre Datos.", ex);
            }
            finally
            {
                ctx.Database.Connection.Close();
                ctx.Dispose();
            }

            return returnValue;
        }

        /// <summary>
        /// Removes a role from several users. For each user, it deletes the system-action
        /// permissions that came from that role, then re-explodes the role's action-entity list so
        /// permissions granted by other roles are restored. It saves after each user and always
        /// returns true; failures surface as exceptions.
        /// </summary>
        public bool RolEmpresaUsuarioEliminar(SevenAuthEntities pCtx, RolEmpresa pRolEmpresa, List<Usuario> pListaUsuario, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;
            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;

            // The role's action entities are read once, and the same list is reused for every
            // user.
            var lstAccionEntidadRolEmpresa = pRolEmpresa.AccionEntidadRolEmpresa.ToList();

            foreach (Usuario unUsuario in pListaUsuario)
            {
                //Borrar permisos del que se quitó el rol.
                permisos.EliminarUsuarioDeRolEmpresaAccionSistema(pCtx, pRolEmpresa, unUsuario);
                //Los demás efectivos explotados no se borran porque sólo se hacen suspigas entidadesaccion
                //Exploto para sumar permisos de otros roles, si el que fue retirado daba permisos estricatmente igual que otro.
                permisoSobreDatos.ExplotarUsuarioEnRolEmpresaAccionesEntidad(unUsuario, pRolEmpresa, lstAccionEntidadRolEmpresa, pRolEmpresa.Empresa, pCtx);
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
            }

            return true;
        }

        /// <summary>
        /// Adds several roles to one user. The system-action explosion is called only once, with
        /// the first role in the list. Data explosion for a role is skipped when every
        /// IdAccionEntidad it has was already covered by an earlier role.
        /// </summary>
        public bool UsuarioRolEmpresaAgregar(SevenAuthEntities pCtx, List<RolEmpresa> pListaRolEmpresa, Usuario pUsuario, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;

            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;

            var primeraVez = true;


            List<long> idAccionesEntidadExplotadasEnRolEmpresa = new List<long>();

            foreach (RolEmpresa unRolEmpresa in pListaRolEmpresa)
            {
                //Su cada RolEmpresa explotado trae todas sus entidades...
                if (primeraVez)
                {
                    permisos.ExplotarUsuarioEnRolEmpresaAccionesSistema(pUsuario, unRolEmpresa, pCtx);
                    primeraVez = false;
                }

                var lstAccEntRolEmp = new List<AccionEntidadRolEmpresa>();
                var lstAccEntRolEmpFull = unRolEmpresa.AccionEntidadRolEmpresa.ToList();
                //Quito de la lista a las que ya fueron procesesadas.
                foreach (AccionEntidadRolEmpresa unAEREM in lstAccEntRolEmpFull)
                {
                    // The filtered list only decides whether the role runs, because the full list
                    // is what gets passed on. For example, with roles A{1,2}, B{2,3} and C{1,3}: A
                    // runs, B runs because 3 is new, and C is skipped. An empty role list does
                    // nothing and returns true.
                    if (!idAccionesEntidadExplotadasEnRolEmpresa.Contains(unAEREM.IdAccionEntidad))
                    {
                        idAccionesEntidadExplotadasEnRolEmpresa.Add(unAEREM.IdAccionEntidad);
                        lstAccEntRolEmp.Add(unAEREM);
                    }
                }

                if (lstAccEntRolEmp.Count > 0)
                {
                    permisoSobreDatos.ExplotarUsuarioEnRolEmpresaAccionesEntidad(pUsuario, unRolEmpresa, lstAccEntRolEmpFull, unRolEmpresa.Empresa, pCtx);
                    ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
                }
            }
            return true;
        }

        /// <summary>
        /// Adds one role to several users by exploding both system actions and action entities for
        /// each user, then saving after each user.
        /// </summary>
        public bool RolEmpresaUsuarioAgregar(SevenAuthEntities pCtx, RolEmpresa pRolEmpresa, List<Usuario> pListaUsuario, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;
            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;

            var entidadesDeRolEmpresa = pRolEmpresa.AccionEntidadRolEmpresa.ToList();

            foreach (Usuario unUsuario in pListaUsuario)
            {
                permisos.ExplotarUsuarioEnRolEmpresaAccionesSistema(unUsuario, pRolEmpresa, pCtx);
                permisoSobreDatos.ExplotarUsuarioEnRolEmpresaAccionesEntidad(unUsuario, pRolEmpresa, entidadesDeRolEmpresa, pRolEmpresa.Empresa, pCtx);
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
            }

            return true;
        }

        /// <summary>
        /// Re-explodes one user's permissions for one role. If the role has no Empresa loaded, the
        /// company is fetched through ComponenteRolEmpresa using pConnectionStringSistema before
        /// the explosion runs.
        /// </summary>
        public bool RolEmpresaUsuarioEditar(SevenAuthEntities pCtx, RolEmpresa pRolEmpresa, Usuario pUsuario, string pConnectionStringSistema, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;
            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;

            var entidadesDeRolEmpresa = pRolEmpresa.AccionEntidadRolEmpresa.ToList();

            if (pRolEmpresa.Empresa == null)
            {
                var componenteRolEmpresa = new ComponenteRolEmpresa(pConnectionStringSistema);
                //evito lazy load
                pRolEmpresa.Empresa = componenteRolEmpresa.RolEmpresaGet(pRolEmpresa.IdRolEmpresa).Empresa;
                // The component is disposed right after its company is read; only the Empresa
                // reference is kept on pRolEmpresa.
                componenteRolEmpresa.Dispose();
            }
            permisos.ExplotarUsuarioEnRolEmpresaAccionesSistema(pUsuario, pRolEmpresa, pCtx);
            permisoSobreDatos.ExplotarUsuarioEnRolEmpresaAccionesEntidad(pUsuario, pRolEmpresa, entidadesDeRolEmpresa, pRolEmpresa.Empresa, pCtx);
            ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);

            return true;
        }

        /// <summary>
        /// Explodes absence weights (pesos de ausencia) for one user in each listed company, system
        /// actions first and then data. It saves after each company.
        /// </summary>
        public bool AltaPesosAusenciaDeUnUsuario(SevenAuthEntities pCtx, List<Empresa> pListaEmpresas, long pIdUsuario, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;
            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;

            foreach (Empresa e in pListaEmpresas)
            {
                permisos.ExplotarPesosAusenciaDeusuario(pCtx, pIdUsuario, e);
                permisoSobreDatos.ExplotarPesosAusenciaDeusuario(pCtx, pIdUsuario, e);
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the permissions of every company user after the company's criteria change. For
        /// each user, it deletes their exploded permissions and saves, then explodes them again.
        /// </summary>
        public bool EmpresaModificarCriterios(SevenAuthEntities pCtx, Empresa pEmpresa, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;
            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;


            //Por cada usuario de la empresa dada.
            foreach (EmpresaUsuario eu in pCtx.EmpresaUsuario.Where(eu => eu.IdEmpresa == pEmpresa.IdEmpresa).ToList())
            {
                // The deletions are saved before the re-explosion, so the rebuilt rows are added
                // after the old ones are gone. The rebuilt rows are saved only by the final
                // SaveChanges after the loop.
                permisos.BorroPermisoExplotadoDeUnusuario(pCtx, eu.Usuario.IdUsuario, pEmpresa.IdEmpresa, pEmpresa.TrabajaEnSeven);
                permisoSobreDatos.BorropermisodatoexplotadoDelUsuario(pCtx, eu.Usuario.IdUsuario, pEmpresa.IdEmpresa, pEmpresa.TrabajaEnSeven);
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);

                permisos.ExplotarUsuario(eu.Usuario, pEmpresa, pCtx, true);
                permisoSobreDatos.ExplotarUsuarioDatos(eu.Usuario, pEmpresa, pCtx);
            }

            ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
            return true;
        }

        /// <summary>
        /// Deletes the exploded system-action and data permissions of every company user, saving
        /// after each one. This method does not remove the company record itself.
        /// </summary>
        public bool EmpresaEliminar(SevenAuthEntities pCtx, Empresa pEmpresa, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;
            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;

            //Por cada usuario de la empresa dada.
            foreach (EmpresaUsuario eu in pCtx.EmpresaUsuario.Where(eu => eu.IdEmpresa == pEmpresa.IdEmpresa).ToList())
            {
                permisos.BorroPermisoExplotadoDeUnusuario(pCtx, eu.Usuario.IdUsuario, pEmpresa.IdEmpresa, pEmpresa.TrabajaEnSeven);
                permisoSobreDatos.BorropermisodatoexplotadoDelUsuario(pCtx, eu.Usuario.IdUsuario, pEmpresa.IdEmpresa, pEmpresa.TrabajaEnSeven);
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
            }

            return true;
        }

        /// <summary>
        /// Same as AltaPesosAusenciaDeUnUsuario with the roles reversed: one company and many user
        /// ids, with a save after each user.
        /// </summary>
        public bool AltaPesosAusenciaDeUsuarios(SevenAuthEntities pCtx, Empresa pEmpresa, List<long> pListaUsuario, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;
            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;

            foreach (long IdUsuario in pListaUsuario)
            {
                permisos.ExplotarPesosAusenciaDeusuario(pCtx, IdUsuario, pEmpresa);
                permisoSobreDatos.ExplotarPesosAusenciaDeusuario(pCtx, IdUsuario, pEmpresa);
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
            }
            return true;
        }

        /// <summary>
        /// Removes absence weights for each user id. The system-action side is saved before the
        /// data side is removed, and both are saved again before the next user.
        /// </summary>
        public bool BorrarPesosAusenciaDeUsuarios(SevenAuthEntities pCtx, Empresa pEmpresa, List<long> pListaUsuario, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;
            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;

            foreach (long IdUsuario in pListaUsuario)
            {
                permisos.BorrarPesosAusenciaDeusuario(pCtx, IdUsuario, pEmpresa);
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);

                permisoSobreDatos.BorrarPesosAusenciaDeusuario(pCtx, IdUsuario, pEmpresa);
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
            }
            return true;
        }

        /// <summary>
        /// Calls the same ExplotarEntidadesDeRolEmpresa as AgregarEntidadesAccionEntidadRolEmpresa.
        /// The result for removals and additions comes from that shared recomputation of the given
        /// list for the role.
        /// </summary>
        public bool BorrarEntidadesAccionEntidadRolEmpresa(SevenAuthEntities pCtx, RolEmpresa pRolEmpresa, List<AccionEntidadRolEmpresa> pListaAccionEntidadRolEmpresa, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;

            permisoSobreDatos.ExplotarEntidadesDeRolEmpresa(pListaAccionEntidadRolEmpresa, pRolEmpresa, pCtx);
            ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);

            return true;
        }

        public bool AgregarEntidadesAccionEntidadRolEmpresa(SevenAuthEntities pCtx, RolEmpresa pRolEmpresa, List<AccionEntidadRolEmpresa> pListaAccionEntidadRolEmpresa, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;

            permisoSobreDatos.ExplotarEntidadesDeRolEmpresa(pListaAccionEntidadRolEmpresa, pRolEmpresa, pCtx);
            ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);

            return true;
        }

        /// <summary>
        /// Re-explodes one role action-entity after an edit. The flag and the edited data rows are
        /// passed unchanged to PermisosDato, and a single save follows.
        /// </summary>
        public bool GuardarCambiosEnAccionEntidadRolEmpresa(SevenAuthEntities pCtx, AccionEntidadRolEmpresa pAccionEntidadRolEmpresa, bool pCambioCriterioAuthPositivo, List<AccionEntidadRolEmpresaDato> pListaAccionEntidadRolEmpresaDatoEditados, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;

            permisoSobreDatos.ExplotarUnaAccionEntidadRolEmpresaConDatos(pAccionEntidadRolEmpresa, pCambioCriterioAuthPositivo, pListaAccionEntidadRolEmpresaDatoEditados, pCtx);
            ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);

            return true;
        }

        /// <summary>
        /// Recomputes system-action permissions for a whole role and saves once. Unlike the other
        /// members, this one returns nothing.
        /// </summary>
        public void ExplotacionRolEmpresaAccionSistema(SevenAuthEntities pCtx, RolEmpresa pRolEmpresa, object pAssemblyLock)
        {
            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;

            permisos.ExplotacionRolEmpresaParaAccionSistema(pCtx, pRolEmpresa);
            ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
        }

        /// <summary>
        /// Handles a deleted role. The company and action-entity list are passed in explicitly
        /// instead of being read from pRolEmpresa. For each user, both explosions run and are then
        /// saved.
        /// </summary>
        public bool RolEmpresaEliminar(SevenAuthEntities pCtx, RolEmpresa pRolEmpresa, List<AccionEntidadRolEmpresa> pListaAccionEntidadRolEmpresa, Empresa pEmpresa, List<Usuario> pListaUsuario, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;
            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;

            foreach (Usuario unUsuario in pListaUsuario)
            {
                permisos.ExplotarUsuarioEnRolEmpresaEliminadoAccionesSistema(unUsuario, pRolEmpresa, pEmpresa, pCtx);
                permisoSobreDatos.ExplotarUsuarioEnRolEmpresaAccionesEntidad(unUsuario, pRolEmpresa, pListaAccionEntidadRolEmpresa, pEmpresa, pCtx);
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
            }

            return true;
        }

        /// <summary>
        /// Single-user version of EmpresaModificarCriterios. It deletes, saves, re-explodes and
        /// saves again, so both steps are persisted before the method returns.
        /// </summary>
        public bool EmpresaUsuarioModificarCriterios(SevenAuthEntities pCtx, Empresa pEmpresa, Usuario pUsuario, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;
            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;

            permisos.BorroPermisoExplotadoDeUnusuario(pCtx, pUsuario.IdUsuario, pEmpresa.IdEmpresa, pEmpresa.TrabajaEnSeven);
            permisoSobreDatos.BorropermisodatoexplotadoDelUsuario(pCtx, pUsuario.IdUsuario, pEmpresa.IdEmpresa, pEmpresa.TrabajaEnSeven);
            ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);

            permisos.ExplotarUsuario(pUsuario, pEmpresa, pCtx, true);
            permisoSobreDatos.ExplotarUsuarioDatos(pUsuario, pEmpresa, pCtx);

            ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
            return true;
        }

        /// <summary>
        /// Deletes one user's exploded permissions for one company by id, without re-exploding
        /// them.
        /// </summary>
        public bool EmpresaUsuarioEliminarUsuario(SevenAuthEntities pCtx, Empresa pEmpresa, long pIdUsuario, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;
            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;

            permisos.BorroPermisoExplotadoDeUnusuario(pCtx, pIdUsuario, pEmpresa.IdEmpresa, pEmpresa.TrabajaEnSeven);
            permisoSobreDatos.BorropermisodatoexplotadoDelUsuario(pCtx, pIdUsuario, pEmpresa.IdEmpresa, pEmpresa.TrabajaEnSeven);
            ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);

            return true;
        }

        /// <summary>
        /// Deletes the user's exploded system-action and data permissions in each listed company,
        /// saving after each company.
        /// </summary>
        public bool BorrarPermisosDelUsuario(SevenAuthEntities pCtx, List<Empresa> pListaEmpresas, long pIdUsuario, object pAssemblyLock)
        {
            PermisosDato permisoSobreDatos = new PermisosDato();
            permisoSobreDatos.mAssemblyLock = pAssemblyLock;
            PermisosAccionSistema permisos = new PermisosAccionSistema();
            permisos.mAssemblyLock = pAssemblyLock;

            foreach (var empresa in pListaEmpresas)
            {
                permisos.BorroPermisoExplotadoDeUnusuario(pCtx, pIdUsuario, empresa.IdEmpresa, empresa.TrabajaEnSeven);
                permisoSobreDatos.BorropermisodatoexplotadoDelUsuario(pCtx, pIdUsuario, empresa.IdEmpresa, empresa.TrabajaEnSeven);
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
            }

            return true;
        }

        /// <summary>
        /// Touches only system-action permissions. For each user, it deletes the exploded
        /// system-action rows, saves, explodes them again and saves. pAssemblyLock must still
        /// implement IGestorMotor for these saves.
        /// </summary>
        public bool AgregarAccionSistemaConValidacion(SevenAuthEntities pCtx, Empresa pEmpresa, List<Usuario> pListaUsuarios, object pAssemblyLock)
        {
            PermisosAccionSistema permisos = new PermisosAccionSistema();

            foreach (Usuario unUsuario in pListaUsuarios)
            {
                permisos.BorropermisoaccionsistemaexplotadoDeUnusuario(pCtx, unUsuario.IdUsuario, pEmpresa.IdEmpresa, pEmpresa.TrabajaEnSeven);
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
                permisos.ExplotarUsuario(unUsuario, pEmpresa, pCtx, true);
                ((IGestorMotor)pAssemblyLock).SaveChanges(pCtx);
            }

            return true;
        }
    }
}
