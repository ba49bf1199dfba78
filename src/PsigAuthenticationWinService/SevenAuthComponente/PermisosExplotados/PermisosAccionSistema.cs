using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using PsigInterfaces;
using SevenAuthComponente.ComponenteConstantes;

namespace SevenAuthComponente.PermisosExplotados
{
    class PermisosAccionSistema
    {
        #region Declaración de variables

        /// <summary>
        /// Must hold an IGestorMotor before any high-level method runs. Every save below casts it
        /// and calls SaveChanges through it.
        /// </summary>
        internal object mAssemblyLock;

        #endregion

        #region Explotar Permisos De Usuario Segun Accion Del Sistema

        /// <summary>
        /// Para un usuario revisa que accieness del sistema tiene en todas las empresas y genera la explociones por empresa.
        /// </summary>
        /// <param name="pUsuario"></param>
        internal void ExplotarUsuario(Usuario pUsuario, Empresa pEmpresa, SevenAuthEntities pCtx, bool pAltaPesosAusencia)
        {

            //Esta es la lista de roles por cada empresa que tiene el usuario
            List<RolEmpresa> ListaRolEmpresaDelUsuario = DameRolEmpresaDeUnUsuario(pCtx, pUsuario.IdUsuario, pEmpresa.IdEmpresa);

            //Se compara todos los accioness del sistema con esta lista
            List<AccionSistema> ListAccionSistemaDelUsuario = DameAccionesDelSistemaDeUsuario(pCtx, ListaRolEmpresaDelUsuario);


            foreach (AccionSistema unaAccionSistema in ListAccionSistemaDelUsuario)
            {
                // The base role wins outright if it lists this action. Otherwise the remaining
                // roles must agree, and the first disagreement hands the decision to the user's
                // contradiction criterion for the company. Example: roles granting true and true
                // give true. Roles granting true and false ask
                // DameCriterioContradiccionDelUsuario. A null result means no role lists the
                // action.
                Nullable<bool> criterioContradiccion = DameCriterioDeAccionSistema(pCtx, pUsuario.IdUsuario, pEmpresa.IdEmpresa, unaAccionSistema, ListaRolEmpresaDelUsuario);

                // Companies working in Seven never get rows in PermisoAccionSistemaExplotado here.
                // They get an AltaRegistro entry appended to PermisoAccionSistemaLog instead, one
                // per action.
                if (pEmpresa.TrabajaEnSeven)
                {
                    PermisoAccionSistemaLog permisos = new PermisoAccionSistemaLog();
                    permisos.IdUsuario = pUsuario.IdUsuario;
                    permisos.IdEmpresa = pEmpresa.IdEmpresa;
                    permisos.IdAccionSistema = unaAccionSistema.IdAccionSistema;
                    permisos.ControladorPsig = unaAccionSistema.ControladorPsig;
                    permisos.AccionPsig = unaAccionSistema.AccionPsig;
                    // A null criterion reaches Convert.ToBoolean as a null object and becomes
                    // false, so an action with no decided criterion is stored as denied.
                    permisos.CriterioAuthAccionSistema = Convert.ToBoolean(criterioContradiccion);
                    permisos.AccionLog = CtePermisoAccionLog.AltaRegistro;

                    pCtx.PermisoAccionSistemaLog.Add(permisos);
                }
                else
                {
                    PermisoAccionSistemaExplotado permisos = new PermisoAccionSistemaExplotado();
                    permisos.IdUsuario = pUsuario.IdUsuario;
                    permisos.IdEmpresa = pEmpresa.IdEmpresa;
                    permisos.IdAccionSistema = unaAccionSistema.IdAccionSistema;
                    permisos.ControladorPsig = unaAccionSistema.ControladorPsig;
                    permisos.AccionPsig = unaAccionSistema.AccionPsig;
                    permisos.CriterioAuthAccionSistema = Convert.ToBoolean(criterioContradiccion);

                    pCtx.PermisoAccionSistemaExplotado.Add(permisos);
                }

            }

            //Esto permite saber si esta en tabla si o no
            //Esto revisa y configura si tiene ausencia o no
            if (pAltaPesosAusencia)
            {
                // The absence marker is added after the action rows and only when requested. Every
                // high-level method passes true.
                ExplotarPesosAusenciaDeusuario(pCtx, pUsuario.IdUsuario, pEmpresa);
            }
        }

        /// <summary>
        /// Recorre la lista de roles en seven y si existe esa accion del sistema le devuelve su criterio 
        /// </summary>
        /// <param name="pCtx"></param>
        /// <param name="pIdUsuario"></param>
        /// <param name="pIdEmpresa"></param>
        /// <param name="pAccionSistema"></param>
        /// <param name="pListaRolEmpresaDelUsuario"></param>
        /// <returns></returns>
        Nullable<bool> DameCriterioDeAccionSistema(SevenAuthEntities pCtx, long pIdUsuario, long pIdEmpresa, AccionSistema pAccionSistema, List<RolEmpresa> pListaRolEmpresaDelUsuario)
        {
            //Prioridad 1 es el rol base del usuario
            RolEmpresa rolBasedelUsuario = DameRolEmpresaBaseDeUsuario(pCtx, pIdUsuario, pIdEmpresa);

            // The base role also appears in pListaRolEmpresaDelUsuario. It is checked separately
            // here so its criterion is not subject to the contradiction rule below.
            if (rolBasedelUsuario != null)
                foreach (RolEmpresaAccionSistema resas in rolBasedelUsuario.RolEmpresaAccionSistema)
                {
                    if (resas.IdAccionSistema == pAccionSistema.IdAccionSistema)
                    {
                        return resas.CriterioAuthAccionSistema;
                    }
                }

            //Si llego aca no tenia Rol Base o la accion del sistema no lo pedia , sigo con el resto de rolesEmpresa
            Nullable<bool> criterioContradiccion = null;

            foreach (RolEmpresa unRolEmpresa in pListaRolEmpresaDelUsuario)
            {
                #region Si el rolEmpresa es generico

                //Si es un rol generico , se recorre la lista de RolEmpresaPermiso para ese rol generico en busqueda de los permisos 
                if (unRolEmpresa.IdRolGenerico != null && unRolEmpresa.IdRolGenerico != 0)
                {

                    //Como es generico busco su lista de permisos
                    RolEmpresa rolEmpresaGenerico = DameRolEmpresaGenerico(pCtx, unRolEmpresa.IdRolGenerico);

                    foreach (RolEmpresaAccionSistema resas in rolEmpresaGenerico.RolEmpresaAccionSistema)
                    {
                        if (resas.IdAccionSistema == pAccionSistema.IdAccionSistema)
                        {
                            if (criterioContradiccion == null)
                            {
                                //Primera vez que se llena el criterio
                                criterioContradiccion = resas.CriterioAuthAccionSistema;
                            }
                            else
                            {
                                // The method returns at the first mismatch, so later roles are not
                                // examined. Agreement only keeps the first value seen.
                                if (criterioContradiccion != resas.CriterioAuthAccionSistema)
                                {
                                    //Evaluar el criterio en caso de 2 roles genericos para la misma accion sistema
                                    //Saca el criterio base de la empresa del usuario para decidir
                                    PermisosGenerales pg = new PermisosGenerales();
                                    // The generic role has no company of its own, so the company
                                    // comes from the user's role that points at it, not from
                                    // rolEmpresaGenerico.
                                    return pg.DameCriterioContradiccionDelUsuario(pCtx, pIdUsuario, unRolEmpresa.Empresa);

                                }
                            }

                        }
                    }
                }
                else
                {
                    #region Si el rolEmpresa no es generico , Uso la lista de permisos para la empresa con ese rol
                    foreach (RolEmpresaAccionSistema resas in unRolEmpresa.RolEmpresaAccionSistema)
                    {
                        if (resas.IdAccionSistema == pAccionSistema.IdAccionSistema)
                        {
                            if (criterioContradiccion == null)
                            {
                                //Primera vez que se llena el criterio
                                criterioContradiccion = resas.CriterioAuthAccionSistema;
                            }
                            else
                            {
                                if (criterioContradiccion != resas.CriterioAuthAccionSistema)
                                {
                                    //Evaluar el criterio en caso de 2 roles para la misma accion sistema
                                    //Saca el criterio base de la empresa del usuario para decidir
                                    PermisosGenerales pg = new PermisosGenerales();
                                    // The company for resolving the contradiction comes from the
                                    // role that owns the conflicting entry.
                                    return pg.DameCriterioContradiccionDelUsuario(pCtx, pIdUsuario, resas.RolEmpresa.Empresa);

                                }
                            }
                        }
                    }
                    #endregion
                }

                #endregion

            } //fin lista de roles del usuario

            return criterioContradiccion;
        }

        /// <summary>
        /// Busca el RolEmpresa base
        /// </summary>
        /// <param name="pCtx"></param>
        /// <param name="pIdUsuario"></param>
        /// <param name="pIdEmpresa"></param>
        /// <returns></returns>
        RolEmpresa DameRolEmpresaBaseDeUsuario(SevenAuthEntities pCtx, long pIdUsuario, long pIdEmpresa)
        {

            // Only the first base assignment is used if several are flagged EsBase for the same
            // company. No base role gives null.
            RolEmpresaUsuario rolbase = pCtx.RolEmpresaUsuario.Where(reu => reu.IdUsuario == pIdUsuario && reu.RolEmpresa.IdEmpresa == pIdEmpresa && reu.EsBase == true).FirstOrDefault();

            if (rolbase == null)
                return null;

            return rolbase.RolEmpresa;
        }

        /// <summary>
        /// A null id matches no role, so the result is null.
        /// </summary>
        RolEmpresa DameRolEmpresaGenerico(SevenAuthEntities pCtx, long? pIdRolGenerico)
        {
            return pCtx.RolEmpresa.Where(re => re.IdRolEmpresa == pIdRolGenerico).FirstOrDefault();
        }

        List<long> DameEmpresasConRolGenerico(SevenAuthEntities pCtx, RolEmpresa pRolEmpresa)
        {
            // Returns IdRolEmpresa values of company roles derived from the generic role, not
            // company ids. DameEmpresasUsuario matches them against
            // RolEmpresaUsuario.IdRolEmpresa.
            return pCtx.RolEmpresa.Where(x => x.IdRolGenerico != null && (long)x.IdRolGenerico == pRolEmpresa.IdRolEmpresa).Select(x => x.IdRolEmpresa).ToList();
        }

        List<RolEmpresaUsuario> DameEmpresasUsuario(SevenAuthEntities pCtx, List<long> pEmpresasConRolGenerico)
        {
            return pCtx.RolEmpresaUsuario.Where(x => pEmpresasConRolGenerico.Contains(x.IdRolEmpresa)).ToList();
        }


        /// <summary>
        /// Recorre la lista de tipos de RolEmpresa y devuelve la lista de AccionSistema que tienen los mismos
        /// </summary>
        /// <returns></returns>
        List<AccionSistema> DameAccionesDelSistemaDeUsuario(SevenAuthEntities pCtx, List<RolEmpresa> pListaRolEmpresaDelUsuario)
        {
            List<AccionSistema> listAccionSistemaDeRolesUsuario = new List<AccionSistema>();

            foreach (RolEmpresa unRolEmpresa in pListaRolEmpresaDelUsuario)
            {
                //Si es un rol generico , se recorre la lista de RolEmpresaPermiso para ese rol generico y se acumulan en pListAccionSistemaDeRolesUsuario
                //en caso de no existir
                if (unRolEmpresa.IdRolGenerico != null && unRolEmpresa.IdRolGenerico != 0)
                {
                    // A generic role's actions are read from the generic RolEmpresa itself, not
                    // from the company role that references it.
                    RolEmpresa rolEmpresaGenerico = DameRolEmpresaGenerico(pCtx, unRolEmpresa.IdRolGenerico);

                    foreach (RolEmpresaAccionSistema rEmAccioSis in rolEmpresaGenerico.RolEmpresaAccionSistema)
                    {
                        // Actions are deduplicated by IdAccionSistema in first-seen order, so each
                        // action yields exactly one permission row per user and company. This
                        // holds even when several roles grant it.
                        if (!ExisteAccionSistemaEnLista(listAccionSistemaDeRolesUsuario, rEmAccioSis.AccionSistema))
                        {
                            listAccionSistemaDeRolesUsuario.Add(rEmAccioSis.AccionSistema);
                        }
                    }
                }
                else
                {
                    //Si no es generico recorro directamente y agrego si no existen 
                    foreach (RolEmpresaAccionSistema re in unRolEmpresa.RolEmpresaAccionSistema)
                    {
                        if (!ExisteAccionSistemaEnLista(listAccionSistemaDeRolesUsuario, re.AccionSistema))
                        {
                            listAccionSistemaDeRolesUsuario.Add(re.AccionSistema);
                        }
                    }
                }


            }//Fin loop de los rolesDeUnUsuario

            return listAccionSistemaDeRolesUsuario;
        }

        /// <summary>
        /// Busca los RolEmpresa de un usuario en una empresa y los carga en una lista para devolver como resultado
        /// </summary>
        /// <param name="pCtx"></param>
        /// <param name="pIdUsuario"></param>
        /// <param name="pIdEmpresa"></param>
        /// <returns></returns>
        List<RolEmpresa> DameRolEmpresaDeUnUsuario(SevenAuthEntities pCtx, long pIdUsuario, long pIdEmpresa)
        {
            //Esta es la consulta de Permisos Generales , trae los id de RolEmpresa del usuario
            List<RolEmpresaUsuario> rolEmpresaUsuario = pCtx.RolEmpresaUsuario.Where(reu => reu.IdUsuario == pIdUsuario && reu.RolEmpresa.IdEmpresa == pIdEmpresa).ToList();

            List<RolEmpresa> listaRolEmpresaDelUsuario = new List<RolEmpresa>();

            //Ahora los recorro para cargar una lista de RolEmpresa y luego hacer los calculos
            foreach (RolEmpresaUsuario rolEmpUsu in rolEmpresaUsuario)
            {
                //Para cada RolEmpresaUsuario guardo su RolEmpresa dentro de la lista
                listaRolEmpresaDelUsuario.Add(rolEmpUsu.RolEmpresa);
            }

            return listaRolEmpresaDelUsuario;
        }

        /// <summary>
        /// Compara por idAccionSistema las lista de AccionSistema en busqueda de iguales
        /// </summary>
        /// <param name="pListAccionSistemaDeRolesUsuario"></param>
        /// <param name="pUnaAccionSistema"></param>
        /// <returns></returns>
        bool ExisteAccionSistemaEnLista(List<AccionSistema> pListAccionSistemaDeRolesUsuario, AccionSistema pUnaAccionSistema)
        {
            bool unaAccionSistemaEncontrada = false;

            foreach (AccionSistema unAccionSistema in pListAccionSistemaDeRolesUsuario)
            {
                // The check compares ids, so two distinct AccionSistema objects with the same id
                // count as the same action. An empty list gives false.
                if (unAccionSistema.IdAccionSistema == pUnaAccionSistema.IdAccionSistema)
                {
                    unaAccionSistemaEncontrada = true;
                    break;
                }
            }

            return unaAccionSistemaEncontrada;
        }

        #endregion

        #region Ausencia Funcionalidades

        /// <summary>
        /// Recibo el estado post update de RolEmpresaUsuario y lo opero para borrar ausencia , se ejecuta solo cuando se hace un update a RolEmpresaUsuario
        /// </summary>
        internal void BorrarPesosAusenciaDeusuario(SevenAuthEntities pCtx, long pIdUsuario, Empresa pEmpresa)
        {
            //Borro el peso ausencia
            if (pEmpresa.TrabajaEnSeven)
            {
                // The $AUSENCIA/$AUSENCIA pair is the marker row for the user's absence flag,
                // distinct from any real controller and action.
                PermisoAccionSistemaLog permisos = pCtx.PermisoAccionSistemaLog.Where(pasl => pasl.IdUsuario == pIdUsuario && pasl.IdEmpresa == pEmpresa.IdEmpresa && pasl.ControladorPsig == "$AUSENCIA" && pasl.AccionPsig == "$AUSENCIA").FirstOrDefault();

                //Si ya existia el flag de ausencia para este usuario/empresa, registrar como mod en Log
                if (permisos != null)
                {
                    permisos.AccionLog = CtePermisoAccionLog.BajaRegistro;
                }
                //Si no existe registar como delete en Log
                else
                {
                    permisos = new PermisoAccionSistemaLog();
                    permisos.IdEmpresa = pEmpresa.IdEmpresa;
                    permisos.IdUsuario = pIdUsuario;
                    permisos.ControladorPsig = "$AUSENCIA";
                    permisos.AccionPsig = "$AUSENCIA";
                    permisos.CriterioAuthAccionSistema = false;
                    permisos.AccionLog = CtePermisoAccionLog.BajaRegistro;

                    pCtx.PermisoAccionSistemaLog.Add(permisos);
                }
            }
            else
            {
                PermisoAccionSistemaExplotado permisos = pCtx.PermisoAccionSistemaExplotado.Where(pasl => pasl.IdUsuario == pIdUsuario && pasl.IdEmpresa == pEmpresa.IdEmpresa && pasl.ControladorPsig == "$AUSENCIA" && pasl.AccionPsig == "$AUSENCIA").FirstOrDefault();

                //Si ya existia el flag de ausencia para este usuario/empresa
                if (permisos != null)
                {
                    pCtx.PermisoAccionSistemaExplotado.Remove(permisos);
                }

            }


        }

        /// <summary>
        /// Recibe el estado de un usuario y su empresa y inserta flag $AUSENCIA $AUSENCIA para que pueda entrar o no a varios sitios
        /// </summary>
        internal void ExplotarPesosAusenciaDeusuario(SevenAuthEntities pCtx, long pIdUsuario, Empresa pEmpresa)
        {
            //Si el usuario tiene una ausencia registrada , se explota el permiso , 
            PermisosGenerales pg = new PermisosGenerales();
            // The absence criterion is computed once and written to whichever table the company
            // uses. true and false both produce a row.
            bool pesoAusencia = pg.DameCriterioAusenciaDelUsuario(pCtx, pIdUsuario, pEmpresa);

            if (pEmpresa.TrabajaEnSeven)
            {
                //Inserto flag de AUSENCIA TOTAL / NO AUSENCIA PARCIAL
                PermisoAccionSistemaLog permisos = new PermisoAccionSistemaLog();
                permisos.IdUsuario = pIdUsuario;
                permisos.IdEmpresa = pEmpresa.IdEmpresa;
                // 0 marks the absence row as not tied to any AccionSistema.
                permisos.IdAccionSistema = 0;
                permisos.ControladorPsig = "$AUSENCIA";
                permisos.AccionPsig = "$AUSENCIA";
                permisos.CriterioAuthAccionSistema = pesoAusencia;
                permisos.AccionLog = CtePermisoAccionLog.AltaRegistro;  //Alta

                pCtx.PermisoAccionSistemaLog.Add(permisos);
            }
            else
            {
                //Inserto flag de AUSENCIA TOTAL / NO AUSENCIA PARCIAL
                PermisoAccionSistemaExplotado permisos = new PermisoAccionSistemaExplotado();
                permisos.IdUsuario = pIdUsuario;
                permisos.IdEmpresa = pEmpresa.IdEmpresa;
                permisos.IdAccionSistema = 0;
                permisos.ControladorPsig = "$AUSENCIA";
                permisos.AccionPsig = "$AUSENCIA";
                permisos.CriterioAuthAccionSistema = pesoAusencia;

                pCtx.PermisoAccionSistemaExplotado.Add(permisos);
            }

        }

        #endregion

        #region Funcionalidades high

        /// <summary>
        /// Recibe el RolEmpresaUsuarioo de un usuario a un rol generico en una empresa , y explota todos los permisos de accion de sistema de ese rol generico
        /// para cada usuario que esta asignado a ese rol en otra empresa.
        /// Todo esto porque el rol generico no tiene empresa
        /// </summary>
        internal void ExplotarUsuarioEnRolEmpresaAccionesSistemaGenerica(Usuario pUnUsuario, RolEmpresa pRolEmpresaGenerico, SevenAuthEntities pCtx, Empresa pEmpresaNoGenerica)
        {
            // The delete or BORRAR entry is saved on its own before re-exploding, so it always
            // lands in an earlier save than the new rows. Every high-level method below repeats
            // this delete, save, explode, save order.
            BorropermisoaccionsistemaexplotadoDeUnusuario(pCtx, pUnUsuario.IdUsuario, pEmpresaNoGenerica.IdEmpresa, pEmpresaNoGenerica.TrabajaEnSeven);
            ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);

            //Ahora explota
            ExplotarUsuario(pUnUsuario, pEmpresaNoGenerica, pCtx, true);
            ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
        }

        /// <summary>
        /// Recibe el RolEmpresaUsuario con su rolEmpresa y lo explota a PermisoExplotado.
        /// </summary>
        internal void ExplotarUsuarioEnRolEmpresaAccionesSistema(Usuario pUnUsuario, RolEmpresa pRolEmpresa, SevenAuthEntities pCtx)
        {
            long idEmpresa = pRolEmpresa.IdEmpresa;

            // IdEmpresa can still be 0 when only the Empresa navigation is set. In that case the
            // id is taken from the navigation. The calls below also need pRolEmpresa.Empresa to be
            // non-null.
            if (idEmpresa == 0 && pRolEmpresa.Empresa != null)
            {
                idEmpresa = pRolEmpresa.Empresa.IdEmpresa;
            }

            BorropermisoaccionsistemaexplotadoDeUnusuario(pCtx, pUnUsuario.IdUsuario, idEmpresa, pRolEmpresa.Empresa.TrabajaEnSeven);
            ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);

            ExplotarUsuario(pUnUsuario, pRolEmpresa.Empresa, pCtx, true);
            ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
        }

        /// <summary>
        /// Borra los permisos explotados del usuario en la empresa del rolEmpresa y los vuelve a explotar.
        /// </summary>
        internal void EliminarUsuarioDeRolEmpresaAccionSistema(SevenAuthEntities pCtx, RolEmpresa pRolEmpresa, Usuario pUsuario)
        {
            //Siempre borra del idEmpresa
            //Porque CUANDO SE REGISTRA RolEmpresaUsuario , TIENE DOS RELACIONES DIRECTAS REDUNDADNTES
            BorropermisoaccionsistemaexplotadoDeUnusuario(pCtx, pUsuario.IdUsuario, pRolEmpresa.IdEmpresa, pRolEmpresa.Empresa.TrabajaEnSeven);
            ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);


            ExplotarUsuario(pUsuario, pRolEmpresa.Empresa, pCtx, true);
            ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
        }


        /// <summary>
        /// Borra de la tabla de permisos explotados a un usuario en una empresa
        /// </summary>
        /// <param name="pCtx"></param>
        /// <param name="pIdUsuario"></param>
        /// <param name="pIdImpresa"></param>
        internal void BorroPermisoExplotadoDeUnusuario(SevenAuthEntities pCtx, long pIdUsuario, long pIdImpresa, bool pEmpresaEnSeven)
        {
            // Same behaviour as BorropermisoaccionsistemaexplotadoDeUnusuario. It does not save.
            BorropermisoaccionsistemaexplotadoDeUnusuario(pCtx, pIdUsuario, pIdImpresa, pEmpresaEnSeven);
        }

        /// <summary>
        /// Borra los permisos explotados de un usuario en una empresa, o registra el borrado en Log si la empresa trabaja en Seven
        /// </summary>
        internal void BorropermisoaccionsistemaexplotadoDeUnusuario(SevenAuthEntities pCtx, long pIdUsuario, long pIdImpresa, bool pEmpresaEnSeven)
        {
            // For Seven companies nothing is removed. A single BajaUsuario entry stands for
            // deleting every permission of the user in that company. Otherwise all exploded rows
            // for the user and company are removed.
            if (pEmpresaEnSeven)
            {
                PermisoAccionSistemaLog permisos = new PermisoAccionSistemaLog();
                permisos.IdUsuario = pIdUsuario;
                permisos.IdEmpresa = pIdImpresa;
                // -1 marks a whole-user deletion entry. The absence marker uses 0 instead.
                permisos.IdAccionSistema = -1; // Va sin accion
                permisos.ControladorPsig = "BORRAR";
                permisos.AccionPsig = "BORRAR";
                permisos.CriterioAuthAccionSistema = false;
                permisos.AccionLog = CtePermisoAccionLog.BajaUsuario;

                pCtx.PermisoAccionSistemaLog.Add(permisos);
            }
            else
            {
                List<PermisoAccionSistemaExplotado> listPermisos = pCtx.PermisoAccionSistemaExplotado.Where(pase => pase.IdUsuario == pIdUsuario && pase.IdEmpresa == pIdImpresa).ToList();

                foreach (PermisoAccionSistemaExplotado unPermiso in listPermisos)
                {
                    pCtx.PermisoAccionSistemaExplotado.Remove(unPermiso);
                }
            }

        }

        /// <summary>
        /// Aqui se recibe un rolEmpresa con su IdEmpresa y se explota acorde. Si viene en 0 el idempresa se procesa diferente
        /// </summary>
        /// <param name="pCtx"></param>
        /// <param name="pRolEmpresa"></param>
        internal void ExplotacionRolEmpresaParaAccionSistema(SevenAuthEntities pCtx, RolEmpresa pRolEmpresa)
        {
            List<Usuario> listUsuario = new List<Usuario>();

            // IdEmpresa 0 marks a generic role, which has no company. Its users are reached
            // through the company roles whose IdRolGenerico points at it.
            if (pRolEmpresa.IdEmpresa == 0)
            {
                //Si llego con IdEmpresa 0 entonces es un Rol Generico

                //Entonces busco en RolEmpresaUsuario todos los idRolEmpresa donde tengan este rol generico, y me traigo las idEmpresa
                List<long> EmpresasConRolGenerico = DameEmpresasConRolGenerico(pCtx, pRolEmpresa);

                //Con esas empresas me consigo los usuarios que estan asignados a ese rol
                List<RolEmpresaUsuario> ListEmpresasUsuario = DameEmpresasUsuario(pCtx, EmpresasConRolGenerico);

                //Ahora por cada RolEmpresaUsuario saco su Usuario y su lista de AccionesSistema de RolEmpresaAccionesSistema 
                //y explota el permiso 
                foreach (RolEmpresaUsuario unRolEmpresUsuario in ListEmpresasUsuario)
                {
                    // Runs once per assignment, so a user holding derived roles in several
                    // companies is re-exploded in each of those companies. Two assignments in the
                    // same company repeat the full delete and explode for it.
                    ExplotarUsuarioEnRolEmpresaAccionesSistemaGenerica(unRolEmpresUsuario.Usuario, pRolEmpresa, pCtx, unRolEmpresUsuario.RolEmpresa.Empresa);
                }


            }
            else
            {
                // The users are copied out before exploding, so the role's RolEmpresaUsuario
                // collection is not being enumerated during the saves that follow.
                foreach (RolEmpresaUsuario unrolEmpUsu in pRolEmpresa.RolEmpresaUsuario)
                {
                    listUsuario.Add(unrolEmpUsu.Usuario);
                }

                foreach (Usuario unUsuario in listUsuario)
                {
                    ExplotarUsuarioEnRolEmpresaAccionesSistema(unUsuario, pRolEmpresa, pCtx);
                }

            }

        }

        /// <summary>
        /// Si se quita un rol a un usuario en una empresa , vuelve a explotar todos los permisos excepto este rol, funciona mas rapido
        /// </summary>
        /// <param name="pUnUsuario"></param>
        /// <param name="pRolEmpresa"></param>
        /// <param name="pCtx"></param>
        internal void ExplotarUsuarioEnRolEmpresaEliminadoAccionesSistema(Usuario pUnUsuario, RolEmpresa pRolEmpresa, Empresa pEmpresa, SevenAuthEntities pCtx)
        {
            // The removed role is not passed on. Re-exploding from the user's remaining
            // assignments in pEmpresa drops its permissions.
            BorropermisoaccionsistemaexplotadoDeUnusuario(pCtx, pUnUsuario.IdUsuario, pEmpresa.IdEmpresa, pEmpresa.TrabajaEnSeven);
            ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);

            ExplotarUsuario(pUnUsuario, pEmpresa, pCtx, true);
            ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
        }

        #endregion

    }
}
