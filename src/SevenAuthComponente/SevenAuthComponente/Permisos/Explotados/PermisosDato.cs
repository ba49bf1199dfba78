using System;
using System.Linq;
using System.Collections.Generic;
using SevenDatos;
using PsigInterfaces;
using SevenAuthComponente.ComponenteConstantes;
using System.Data.Entity;
using Utilidades;
using SevenUtilidades;

namespace SevenAuthComponente.PermisosExplotados
{
    /// <summary>
    /// Keeps no state besides mAssemblyLock. Every method works on the context its caller passes
    /// in, and creates PermisosGenerales instances on demand to read the user's contradiction and
    /// absence criteria.
    /// </summary>
    class PermisosDato
    {
        /// <summary>
        /// When this is null, ExplotarUsuarioDatos saves through pCtx.SaveChanges; otherwise every
        /// save is routed through it as an IGestorMotor. The entry points in the modifications
        /// region cast it without checking for null, so it must hold an IGestorMotor before they
        /// are called.
        /// </summary>
        internal object mAssemblyLock;

        #region Explotar
        /// <summary>
        /// Explota los datos de un usuario, sumando todos los roles que tiene, así como también los roles bases de cada
        /// rol del usuario, con el fin de obtener los valores auth positivo y auth negativo de cada AccionEntidad y valor.
        /// </summary>
        /// <param name="pUsuario">Usuario a explotar, tiene los roles, cuyos AccionEntidad y datos se deberían explotar.</param>
        /// <param name="pEmpresa">Empresa de la cual se hallarán los roles a explotar</param>
        internal void ExplotarUsuarioDatos(Usuario pUsuario, Empresa pEmpresa, SevenAuthEntities pCtx)
        {
            // An exception raised anywhere in this block is written to the trace file with the
            // user and company identifiers and is not rethrown. The caller sees a normal return,
            // and changes saved before the failure stay saved.
            try
            {
                // Only roles not flagged EsBase take part in the merge below. The base role is
                // fetched separately and applied afterwards as an override.
                List<RolEmpresa> listaRolEmpresaDelUsuarioSinBase = DameRolEmpresaDeUnUsuarioSinBase(pCtx, pUsuario.IdUsuario, pEmpresa.IdEmpresa);
                // Holds one AccionEntidadRolEmpresa per distinct IdAccionEntidad, so each
                // action-entity is processed once even when several roles grant it.
                // Action-entities present only in the base role are not visited by this loop.
                List<AccionEntidadRolEmpresa> listAccionesEntidadRolEmpresaDeUsuario = DameAccionEntidadRolEmpresaDeUsuario(pCtx, listaRolEmpresaDelUsuarioSinBase);
                // At most one base assignment is used; when there is none, the base-role steps
                // below are skipped for every action.
                RolEmpresaUsuario rolEmpresaUsuarioBase = DameRolEmpresaUsuarioBaseDeUsuario(pCtx, pUsuario.IdUsuario, pEmpresa.IdEmpresa);
                PermisosGenerales permisosGenerales = new PermisosGenerales();
                // Read once for the user and written at the very end as the $AUSENCIA row.
                bool criterioAusenciaDelUsuario = permisosGenerales.DameCriterioAusenciaDelUsuario(pCtx, pUsuario.IdUsuario, pEmpresa);

                foreach (AccionEntidadRolEmpresa unaAere in listAccionesEntidadRolEmpresaDeUsuario)
                {
                    // Returns true only when the base role has a row for this AccionEntidad with a
                    // non-null criterion, and null otherwise. It never returns false, so it is
                    // only ever compared with null.
                    bool? existeCriterioGeneralDeAccionEnRolBase = ExisteCriterioGeneralDeAccionEnRolBase(rolEmpresaUsuarioBase, unaAere.IdAccionEntidad);
                    if (existeCriterioGeneralDeAccionEnRolBase == null)
                    {
                        // Gives true or false when the non-base roles agree, the user's
                        // contradiction criterion when they disagree, and null when no role has a
                        // row with a criterion. Example: one role granting true and another
                        // granting false yields the contradiction criterion.
                        bool? criterioGeneralAccionEntidad = DameCriterioGeneralDeAccionEntidadDelUsuario(pCtx, unaAere.IdAccionEntidad, listaRolEmpresaDelUsuarioSinBase, pUsuario.IdUsuario, pEmpresa);
                        // Adds a row for each Valor whose criterion differs from that default, or
                        // from the absence criterion when the default is null. These value rows
                        // are added without looking for existing ones.
                        ExplotarAccionEntidadRolEmpresa(pCtx, unaAere.IdAccionEntidad, listaRolEmpresaDelUsuarioSinBase, criterioGeneralAccionEntidad, pUsuario.IdUsuario, pEmpresa);
                        if (mAssemblyLock == null)
                            pCtx.SaveChanges();
                        else
                            ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);

                        if (criterioGeneralAccionEntidad != null)
                        {
                            // Convert.ToBoolean only receives a non-null value here, so it simply
                            // unwraps the default.
                            InsertarPesosTodosAccionEntidad(pCtx, pUsuario.IdUsuario, pEmpresa.IdEmpresa, unaAere.AccionEntidad.Entidad.Codigo, unaAere.AccionEntidad.Accion, System.Convert.ToBoolean(criterioGeneralAccionEntidad), unaAere.AccionEntidad.IndiceAccion, pEmpresa.TrabajaEnSeven);
                            if (mAssemblyLock == null)
                                pCtx.SaveChanges();
                            else
                                ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                        }
                    }

                    // The base role's row for the same AccionEntidad, when it exists, is applied
                    // on top of whatever the merge wrote.
                    if (rolEmpresaUsuarioBase != null)
                    {
                        // The first base row matching the id is used.
                        var aere = rolEmpresaUsuarioBase.RolEmpresa.AccionEntidadRolEmpresa.Where(ae => ae.IdAccionEntidad == unaAere.IdAccionEntidad).FirstOrDefault();
                        if (aere != null)
                        {
                            if (existeCriterioGeneralDeAccionEnRolBase != null)
                            {
                                InsertarPermisoDatoAccionEntidadRolEmpresaDeRolBase(pCtx, aere, pUsuario.IdUsuario, pEmpresa.IdEmpresa, true);
                            }
                            else
                            {
                                InsertarPermisoDatoAccionEntidadRolEmpresaDeRolBase(pCtx, aere, pUsuario.IdUsuario, pEmpresa.IdEmpresa, false);
                            }
                        }
                    }
                    // Saved once per action, so the next action's lookups read the rows committed
                    // here.
                    if (mAssemblyLock == null)
                        pCtx.SaveChanges();
                    else
                        ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                }

                // Runs once, after every action; the existing $AUSENCIA row is updated or a new
                // one is added.
                InsertarPesosAusencia(pCtx,pUsuario.IdUsuario, pEmpresa.IdEmpresa, criterioAusenciaDelUsuario, pEmpresa.TrabajaEnSeven);

                // Final save for the $AUSENCIA row.
                if (mAssemblyLock == null)
                    pCtx.SaveChanges();
                else
                    ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
            }
            catch (Exception ex)
            {
                // Trace lines record the exception, then the user and company pair that failed, so
                // the pair can be identified afterwards.
                Utils.Tracear("\\TrazaExplotarPermiso{0}.txt", ex);
                Utils.Tracear("\\TrazaExplotarPermiso{0}.txt", "Fallé para la siguiente pareja de Usuario, Empresa:");
                Utils.Tracear("\\TrazaExplotarPermiso{0}.txt", "IdUsuario:" + pUsuario.IdUsuario + "UsuarioPSIG:" + pUsuario.UsuarioPsig);
                Utils.Tracear("\\TrazaExplotarPermiso{0}.txt", "IdEmpresa:" + pEmpresa.IdEmpresa + "Empresa:" + pEmpresa.Descripcion);
            }
        }

        /// <summary>
        /// Upserts the single $AUSENCIA marker row for a user and company. Entity code, action and
        /// Valor are all $AUSENCIA and IndiceAccion is 0, and the row holds the absence criterion.
        /// In log mode a new row is marked AltaRegistro, while an existing row only has its
        /// criterion changed and keeps its current AccionLog. Nothing is saved here.
        /// </summary>
        private void InsertarPesosAusencia(SevenAuthEntities pCtx, long pIdUsuario, long pIdEmpresa, bool pCriterioAusencia, bool pEmpresaEnSeven)
        {
            if (pEmpresaEnSeven)
            {
                // Matches on user, company and all three marker fields; FirstOrDefault takes one
                // row if several match.
                PermisoDatoLog datoAusenciaEncontrado = pCtx.PermisoDatoLog.Where(pdl => pdl.IdUsuario == pIdUsuario && pdl.IdEmpresa == pIdEmpresa && pdl.EntidadCodigo == "$AUSENCIA" && pdl.Accion == "$AUSENCIA" && pdl.Valor == "$AUSENCIA").FirstOrDefault();
                if (datoAusenciaEncontrado == null)
                {
                    PermisoDatoLog datoAusenciaIngresar = new PermisoDatoLog();
                    datoAusenciaIngresar.IdUsuario = pIdUsuario;
                    datoAusenciaIngresar.IdEmpresa = pIdEmpresa;
                    datoAusenciaIngresar.EntidadCodigo = "$AUSENCIA";
                    datoAusenciaIngresar.Accion = "$AUSENCIA";
                    datoAusenciaIngresar.IndiceAccion = 0;
                    datoAusenciaIngresar.Valor = "$AUSENCIA";
                    datoAusenciaIngresar.CriterioAuthPositivo = pCriterioAusencia;
                    datoAusenciaIngresar.AccionLog = CtePermisoAccionLog.AltaRegistro;

                    pCtx.PermisoDatoLog.Add(datoAusenciaIngresar);
                }
                else
                {
                    // Only the criterion changes, so calling this repeatedly with the same value
                    // leaves the row as it was.
                    datoAusenciaEncontrado.CriterioAuthPositivo = pCriterioAusencia;
                }
            }
            else
            {
                // Same upsert against PermisoDatoExplotado, which has no AccionLog.
                PermisoDatoExplotado datoAusenciaEncontrado = pCtx.PermisoDatoExplotado.Where(pde => pde.IdUsuario == pIdUsuario && pde.IdEmpresa == pIdEmpresa && pde.EntidadCodigo == "$AUSENCIA" && pde.Accion == "$AUSENCIA" && pde.Valor == "$AUSENCIA").FirstOrDefault();
                if (datoAusenciaEncontrado == null)
                {
                    PermisoDatoExplotado datoAusenciaIngresar = new PermisoDatoExplotado();
                    datoAusenciaIngresar.IdUsuario = pIdUsuario;
                    datoAusenciaIngresar.IdEmpresa = pIdEmpresa;
                    datoAusenciaIngresar.EntidadCodigo = "$AUSENCIA";
                    datoAusenciaIngresar.Accion = "$AUSENCIA";
                    datoAusenciaIngresar.IndiceAccion = 0;
                    datoAusenciaIngresar.Valor = "$AUSENCIA";
                    datoAusenciaIngresar.CriterioAuthPositivo = pCriterioAusencia;

                    pCtx.PermisoDatoExplotado.Add(datoAusenciaIngresar);
                }
                else
                {
                    datoAusenciaEncontrado.CriterioAuthPositivo = pCriterioAusencia;
                }
            }

            
        }

        private void InsertarPesosTodosAccionEntidad(SevenAuthEntities pCtx, long pIdUsuario, long pIdEmpresa, string pEntidadCodigo, string pAccion, bool pCriterioAuthPositivo, int pIndiceAccion, bool pEmpresaEnSeven)
        {
            if (pEmpresaEnSeven)
            {
                PermisoDatoLog datoTodosEncontrado = pCtx.PermisoDatoLog.Where(pde => pde.IdUsuario == pIdUsuario && pde.IdEmpresa == pIdEmpresa && pde.EntidadCodigo == pEntidadCodigo && pde.Accion == pAccion && pde.Valor == "$TODOS").FirstOrDefault();
                if (datoTodosEncontrado == null)
                {
                    PermisoDatoLog datoTodosIngresar = new PermisoDatoLog();
                    datoTodosIngresar.IdUsuario = pIdUsuario;
                    datoTodosIngresar.IdEmpresa = pIdEmpresa;
                    datoTodosIngresar.EntidadCodigo = pEntidadCodigo;
                    datoTodosIngresar.Accion = pAccion;
                    datoTodosIngresar.Valor = "$TODOS";
                    datoTodosIngresar.IndiceAccion = pIndiceAccion;
                    datoTodosIngresar.CriterioAuthPositivo = pCriterioAuthPositivo;
                    datoTodosIngresar.AccionLog = CtePermisoAccionLog.AltaRegistro;

                    pCtx.PermisoDatoLog.Add(datoTodosIngresar);
                }
                else
                {
                    // Update in place: the row stays at its earlier AltaRegistro or other
                    // AccionLog value.
                    datoTodosEncontrado.CriterioAuthPositivo = pCriterioAuthPositivo;
                }
            }
            else
            {
                // Direct mode uses the same match against PermisoDatoExplotado.
                PermisoDatoExplotado datoTodosEncontrado = pCtx.PermisoDatoExplotado.Where(pde => pde.IdUsuario == pIdUsuario && pde.IdEmpresa == pIdEmpresa && pde.EntidadCodigo == pEntidadCodigo && pde.Accion == pAccion && pde.Valor == "$TODOS").FirstOrDefault();
                if (datoTodosEncontrado == null)
                {
                    PermisoDatoExplotado datoTodosIngresar = new PermisoDatoExplotado();
                    datoTodosIngresar.IdUsuario = pIdUsuario;
                    datoTodosIngresar.IdEmpresa = pIdEmpresa;
                    datoTodosIngresar.EntidadCodigo = pEntidadCodigo;
                    datoTodosIngresar.Accion = pAccion;
                    datoTodosIngresar.Valor = "$TODOS";
                    datoTodosIngresar.IndiceAccion = pIndiceAccion;
                    datoTodosIngresar.CriterioAuthPositivo = pCriterioAuthPositivo;

                    pCtx.PermisoDatoExplotado.Add(datoTodosIngresar);
                }
                else
                {
                    datoTodosEncontrado.CriterioAuthPositivo = pCriterioAuthPositivo;
                }          
            }

        }

        /// <summary>
        /// Explota AccionEntidad para los RolEmpresa de un usuario, y los RolEmpresa base de cada rol del usuario.
        /// Como se toma AccionEntidad único, hay que juntar los datos de todos esos AccionEntidad encontrados,
        /// para luego determinar su CriterioGeneralAccionEntidad. 
        /// </summary>
        /// <param name="pCtx"></param>
        /// <param name="pIdAccionEntidad"></param>
        private void ExplotarAccionEntidadRolEmpresa(SevenAuthEntities pCtx, long pIdAccionEntidad, List<RolEmpresa> pListaRolEmpresaDelUsuarioSinBase, bool? pCriterioGeneralAccionEntidad, long pIdUsuario, Empresa pEmrpesa)
        {
            //inicializo la lista de datos, y los diccionarios con dato=>criterioAuth, para luego determinar el dato en $Todos
            List<AccionEntidadRolEmpresaDato> listaAccionEntidadRolEmpresaDato = new List<AccionEntidadRolEmpresaDato>();
            // Two maps from Valor to criterion: one for values some role grants true, and one for
            // values some role grants false. A Valor can appear in both, which marks a
            // contradiction. Each map keeps only the first entry per Valor, and the bool stored
            // always equals that map's own side.
            Dictionary<string, bool> listaAccionEntidadRolEmpresaDatoTrue = new Dictionary<string, bool>();
            Dictionary<string, bool> listaAccionEntidadRolEmpresaDatoFalse = new Dictionary<string, bool>();

            //Recupero todos los datos de las acciones sin contradicción de lo único que retornan
            foreach (RolEmpresa unRolEmpresa in pListaRolEmpresaDelUsuarioSinBase)
            {
                // Only the rows for this AccionEntidad in each non-base role are read; a role
                // without such a row adds nothing.
                foreach (AccionEntidadRolEmpresa unaAere in unRolEmpresa.AccionEntidadRolEmpresa.Where(aere => aere.IdAccionEntidad == pIdAccionEntidad).ToList())
                {
                    foreach (AccionEntidadRolEmpresaDato unaAerd in unaAere.AccionEntidadRolEmpresaDato)
                    {
                        // The list keeps one AccionEntidadRolEmpresaDato per Valor, the first
                        // found in role order. Its RolEmpresa later supplies IdEmpresa for the row
                        // that is written.
                        if (!ExisteDatoEnLista(listaAccionEntidadRolEmpresaDato, unaAerd))
                        {
                            // Later duplicates of the same Valor are skipped here but still feed
                            // the maps below, so their criterion is still counted.
                            listaAccionEntidadRolEmpresaDato.Add(unaAerd);
                        }

                        //lleno los diccionarios , con KeyValuePair[dato, criterioAuthPositivo]
                        if (unaAerd.CriterioAuthPositivo == true) //true - diccionario de datos para cuando es falso y explotar $Todos
                        {
                            // Example: role A grants X true, and role B grants X false and Y
                            // false. The true map becomes {X}, the false map {X, Y}, and the list
                            // holds one entry each for X and Y.
                            if (!listaAccionEntidadRolEmpresaDatoTrue.ContainsKey(unaAerd.Valor))
                            {
                                listaAccionEntidadRolEmpresaDatoTrue.Add(unaAerd.Valor, unaAerd.CriterioAuthPositivo);
                            }
                        }
                        else //false - diccionario de datos para cuando es true y explotar $Todos
                        {
                            if (!listaAccionEntidadRolEmpresaDatoFalse.ContainsKey(unaAerd.Valor))
                            {
                                listaAccionEntidadRolEmpresaDatoFalse.Add(unaAerd.Valor, unaAerd.CriterioAuthPositivo);
                            }
                        }
                    }
                }
            }

            // The distinct values and both maps are handed over as one batch; nothing is saved
            // here.
            InsertarPermisosDatosDeUnUsuario(pCtx, listaAccionEntidadRolEmpresaDato, listaAccionEntidadRolEmpresaDatoTrue, listaAccionEntidadRolEmpresaDatoFalse, pCriterioGeneralAccionEntidad, pIdUsuario, pEmrpesa);

        }

        /// <summary>
        /// Decides for each distinct Valor whether a row is needed and with which criterion. It
        /// writes only values that differ from the default, which is pCriterioGeneralAccionEntidad
        /// when set and the user's absence criterion otherwise. Values granted both ways take the
        /// user's contradiction criterion. Rows are collected in lists and added together at the
        /// end, without looking for existing rows.
        /// </summary>
        private void InsertarPermisosDatosDeUnUsuario(SevenAuthEntities pCtx, List<AccionEntidadRolEmpresaDato> pListaAccionEntidadRolEmpresaDatoTodos, Dictionary<string, bool> pListaAccionEntidadRolEmpresaDatoTrue, Dictionary<string, bool> pListaAccionEntidadRolEmpresaDatoFalse, bool? pCriterioGeneralAccionEntidad, long pIdUsuario, Empresa pEmpresa)
        {
            PermisosGenerales perGen = new PermisosGenerales();
            // Both user criteria are read on every call, once per action-entity.
            bool criterioContradiccionDelUsuario = perGen.DameCriterioContradiccionDelUsuario(pCtx, pIdUsuario, pEmpresa);
            bool criterioAusenciaDelUsuario = perGen.DameCriterioAusenciaDelUsuario(pCtx, pIdUsuario, pEmpresa);
            // These flags describe the current Valor: granted true by some role, granted false by
            // some role.
            bool contieneTrue = false;
            bool contieneFalse = false;
            // Set when one map is empty. In that case both flags are fixed for every value and the
            // per-value lookups are skipped.
            bool recorrioFalseOTrue = false;
            List<PermisoDatoLog> listaPermisoDatoLog = new List<PermisoDatoLog>();
            List<PermisoDatoExplotado> listaPermisoDatoExplotado = new List<PermisoDatoExplotado>();

            //en caso de ser $todos, y no haber ningún False - osea Todos todos, o no haber ningún True - nunca Todos
            if (pListaAccionEntidadRolEmpresaDatoTrue.Count() == 0)
            {
                // No value is granted true, so every value counts as granted false only. If the
                // false map is empty as well, the value list is empty and the loop does nothing.
                recorrioFalseOTrue = true;
                contieneFalse = true;
            }
            else if (pListaAccionEntidadRolEmpresaDatoFalse.Count() == 0)
            {
                // No value is granted false while some are granted true, so every value counts as
                // granted true only.
                recorrioFalseOTrue = true;
                contieneTrue = true;
            }

            //Inserto todos los datos encontrados, validando cuales son los que forman parte de $Todos, pasados como pListaAccionEntidadRolEmpresaDatoTodos
            foreach (AccionEntidadRolEmpresaDato unaAerd in pListaAccionEntidadRolEmpresaDatoTodos)
            {
                //diccionario de todos los que tienen to_d_os true
                if (!recorrioFalseOTrue)
                {
                    // Example with true map {X} and false map {X, Y}: X sets both flags, which is
                    // a contradiction, and Y sets only contieneFalse.
                    contieneTrue = pListaAccionEntidadRolEmpresaDatoTrue.ContainsKey(unaAerd.Valor);
                    //diccionario de todos los que tienen to_d_os false
                    contieneFalse = pListaAccionEntidadRolEmpresaDatoFalse.ContainsKey(unaAerd.Valor);
                }
                if (contieneFalse && contieneTrue)
                {
                    if (pCriterioGeneralAccionEntidad != null)
                    {
                        if (criterioContradiccionDelUsuario != pCriterioGeneralAccionEntidad)
                        {
                            InsertoDatoExplotado(pCtx, unaAerd, pIdUsuario, criterioContradiccionDelUsuario, pEmpresa.TrabajaEnSeven, listaPermisoDatoLog, listaPermisoDatoExplotado);
                        }
                    }
                    else
                    {
                        InsertoDatoExplotado(pCtx, unaAerd, pIdUsuario, criterioContradiccionDelUsuario, pEmpresa.TrabajaEnSeven, listaPermisoDatoLog, listaPermisoDatoExplotado);
                    }
                }
                else
                {
                    // Granted true only: the value is written true unless the default is already
                    // true, or the absence criterion is true when there is no default.
                    if (contieneTrue)
                    {
                        if (pCriterioGeneralAccionEntidad == null)
                        {
                            // With no default, the absence criterion stands in for it: a true
                            // value is written only when absence is false.
                            if (criterioAusenciaDelUsuario != true)
                            {
                                InsertoDatoExplotado(pCtx, unaAerd, pIdUsuario, true, pEmpresa.TrabajaEnSeven, listaPermisoDatoLog, listaPermisoDatoExplotado);
                            }
                        }
                        else
                        {
                            if (pCriterioGeneralAccionEntidad != true)
                            {
                                // The default is false here, so the true value is an exception
                                // that needs its own row.
                                InsertoDatoExplotado(pCtx, unaAerd, pIdUsuario, true, pEmpresa.TrabajaEnSeven, listaPermisoDatoLog, listaPermisoDatoExplotado);
                            }
                        }
                    }
                    else
                    {
                        // Granted false only: the value is written false only when the default is
                        // true, or the absence criterion is true when there is no default.
                        if (pCriterioGeneralAccionEntidad == null)
                        {
                            if (criterioAusenciaDelUsuario == true)
                            {
                                InsertoDatoExplotado(pCtx, unaAerd, pIdUsuario, false, pEmpresa.TrabajaEnSeven, listaPermisoDatoLog, listaPermisoDatoExplotado);
                            }
                        }
                        else
                        {
                            if (pCriterioGeneralAccionEntidad == true)
                            {
                                // Example: default true with Y granted only false writes Y as
                                // false; default false writes nothing for Y.
                                InsertoDatoExplotado(pCtx, unaAerd, pIdUsuario, false, pEmpresa.TrabajaEnSeven, listaPermisoDatoLog, listaPermisoDatoExplotado);
                            }
                        }
                    }
                }
            }
            // Both lists are added; InsertoDatoExplotado fills only the one that matches
            // TrabajaEnSeven, so the other is empty.
            pCtx.PermisoDatoLog.AddRange(listaPermisoDatoLog);
            pCtx.PermisoDatoExplotado.AddRange(listaPermisoDatoExplotado);
        }

        /// <summary>
        /// Builds one row for a Valor and appends it to the list that matches pEmpresaEnSeven; the
        /// caller adds the list later. IdEmpresa, entity code, action and IndiceAccion are read
        /// through the value's navigation properties rather than from parameters, so the company
        /// comes from the value's own role.
        /// </summary>
        private void InsertoDatoExplotado(SevenAuthEntities pCtx, AccionEntidadRolEmpresaDato pAccionEntidadRolEmpresaDato, long pIdUsuario, bool pCriterioInsertar, bool pEmpresaEnSeven, List<PermisoDatoLog> pListaDatoLog, List<PermisoDatoExplotado> pListaDatoExplotado)
        {
            if(pEmpresaEnSeven)
            {
                PermisoDatoLog unPermisoLog = new PermisoDatoLog();
                unPermisoLog.IdUsuario = pIdUsuario;
                unPermisoLog.IdEmpresa = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.RolEmpresa.IdEmpresa;
                unPermisoLog.EntidadCodigo = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.AccionEntidad.Entidad.Codigo;
                unPermisoLog.Accion = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.AccionEntidad.Accion;
                unPermisoLog.Valor = pAccionEntidadRolEmpresaDato.Valor;
                unPermisoLog.IndiceAccion = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.AccionEntidad.IndiceAccion;
                unPermisoLog.CriterioAuthPositivo = pCriterioInsertar;
                unPermisoLog.AccionLog = CtePermisoAccionLog.AltaRegistro;

                // Log rows are always marked AltaRegistro, as additions.
                pListaDatoLog.Add(unPermisoLog);
            }
            else
            {
                PermisoDatoExplotado unPermiso = new PermisoDatoExplotado();
                unPermiso.IdUsuario = pIdUsuario;
                unPermiso.IdEmpresa = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.RolEmpresa.IdEmpresa;
                unPermiso.EntidadCodigo = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.AccionEntidad.Entidad.Codigo;
                unPermiso.Accion = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.AccionEntidad.Accion;
                unPermiso.Valor = pAccionEntidadRolEmpresaDato.Valor;
                unPermiso.IndiceAccion = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.AccionEntidad.IndiceAccion;
                unPermiso.CriterioAuthPositivo = pCriterioInsertar;

                pListaDatoExplotado.Add(unPermiso);
            }
        }

        /// <summary>
        /// Builds the same row as the list overload but adds it to the context at once. The base
        /// overlay uses it, because that overlay looks up each value before deciding to add one.
        /// </summary>
        private void InsertoDatoExplotado(SevenAuthEntities pCtx, AccionEntidadRolEmpresaDato pAccionEntidadRolEmpresaDato, long pIdUsuario, bool pCriterioInsertar, bool pEmpresaEnSeven)
        {
            if(pEmpresaEnSeven)
            {
                PermisoDatoLog unPermisoLog = new PermisoDatoLog();
                unPermisoLog.IdUsuario = pIdUsuario;
                unPermisoLog.IdEmpresa = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.RolEmpresa.IdEmpresa;
                unPermisoLog.EntidadCodigo = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.AccionEntidad.Entidad.Codigo;
                unPermisoLog.Accion = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.AccionEntidad.Accion;
                unPermisoLog.Valor = pAccionEntidadRolEmpresaDato.Valor;
                unPermisoLog.IndiceAccion = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.AccionEntidad.IndiceAccion;
                unPermisoLog.CriterioAuthPositivo = pCriterioInsertar;
                unPermisoLog.AccionLog = CtePermisoAccionLog.AltaRegistro;

                pCtx.PermisoDatoLog.Add(unPermisoLog);
            }
            else
            {
                PermisoDatoExplotado unPermiso = new PermisoDatoExplotado();
                unPermiso.IdUsuario =  pIdUsuario;
                unPermiso.IdEmpresa = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.RolEmpresa.IdEmpresa;
                unPermiso.EntidadCodigo = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.AccionEntidad.Entidad.Codigo;
                unPermiso.Accion = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.AccionEntidad.Accion;
                unPermiso.Valor = pAccionEntidadRolEmpresaDato.Valor;
                unPermiso.IndiceAccion = pAccionEntidadRolEmpresaDato.AccionEntidadRolEmpresa.AccionEntidad.IndiceAccion;
                unPermiso.CriterioAuthPositivo = pCriterioInsertar;

                pCtx.PermisoDatoExplotado.Add(unPermiso);
            }
            
        }

        /// <summary>
        /// Linear scan comparing Valor with ordinal, case-sensitive string equality, so the same
        /// Valor from different roles counts as one. An empty list returns false.
        /// </summary>
        private bool ExisteDatoEnLista(List<AccionEntidadRolEmpresaDato> pListaAccionEntidadRolEmpresaDato, AccionEntidadRolEmpresaDato pAccionEntidadRolEmpresaDato)
        {
            bool existe = false;
            foreach (AccionEntidadRolEmpresaDato unaAere in pListaAccionEntidadRolEmpresaDato)
            {
                if (unaAere.Valor == pAccionEntidadRolEmpresaDato.Valor)
                {
                    existe = true;
                    break;
                }
            }

            return existe;
        }

        /// <summary>
        /// Dada una lista Rol Empresa, busca las Acciones Entidad con valor en True y en False en Criterio Auth.
        /// Si sólo hay de uno de los dos valores, toma ese criterio; si hay de ambos, toma el criterio de contradicción del usuario.
        /// De no haber ninguno, toma null, que se tratará como en el ELSE del actual IF general
        /// </summary>
        /// <param name="pCtx"></param>
        /// <param name="pListaRolEmpresaDelUsuarioSinBase"></param>
        /// <returns></returns>
        private bool? DameCriterioGeneralDeAccionEntidadDelUsuario(SevenAuthEntities pCtx, long pIdAccionEntidad, List<RolEmpresa> pListaRolEmpresaDelUsuarioSinBase, long pIdUsuario, Empresa pEmpresa)
        {
            // Stays null when no non-base role has a row for this AccionEntidad with a non-null
            // criterion, because rows with a null criterion match neither filter below.
            bool? unCriterioGeneral = null;
            // Rows granting true and rows granting false are collected separately, only so they
            // can be counted.
            List<AccionEntidadRolEmpresa> listaAere = new List<AccionEntidadRolEmpresa>();
            List<AccionEntidadRolEmpresa> listaAere2 = new List<AccionEntidadRolEmpresa>();
            foreach (RolEmpresa unRolEmpresa in pListaRolEmpresaDelUsuarioSinBase)
            {
                foreach (AccionEntidadRolEmpresa unaAere in unRolEmpresa.AccionEntidadRolEmpresa.Where(aere => aere.IdAccionEntidad == pIdAccionEntidad && aere.CriterioAuthPositivo == true).ToList())
                {
                    listaAere.Add(unaAere);
                }

                foreach (AccionEntidadRolEmpresa unaAere2 in unRolEmpresa.AccionEntidadRolEmpresa.Where(aere => aere.IdAccionEntidad == pIdAccionEntidad && aere.CriterioAuthPositivo == false).ToList())
                {
                    listaAere2.Add(unaAere2);
                }
            }

            int countAere = listaAere.Count;
            int countAere2 = listaAere2.Count;
            // Worked cases: 2 true and 0 false gives true; 0 true and 1 false gives false; 1 true
            // and 1 false gives the user's contradiction criterion; 0 and 0 stays null.
            if ((countAere != 0) || (countAere2 != 0))
            {
                if (countAere == 0)
                {
                    unCriterioGeneral = false;
                }
                else
                {
                    if (countAere2 == 0)
                    {
                        unCriterioGeneral = true;
                    }
                    else
                    {
                        PermisosGenerales perGen = new PermisosGenerales();
                        // Disagreement between roles is settled by the user-level contradiction
                        // criterion, not by how many roles fall on each side.
                        unCriterioGeneral = perGen.DameCriterioContradiccionDelUsuario(pCtx, pIdUsuario, pEmpresa);
                    }
                }
            }  
            return unCriterioGeneral;
        }

        /// <summary>
        /// Answers only whether the base role fixes a criterion for this AccionEntidad. It returns
        /// true when the base row exists with a non-null criterion, and null in every other case,
        /// including when there is no base role or no row.
        /// </summary>
        private bool? ExisteCriterioGeneralDeAccionEnRolBase(RolEmpresaUsuario pRolEmpresaUsuarioBase, long pIdAccionEntidad)  //esta funcion es para los datos
        {
            bool? unCriterioGeneral = null;
            if (pRolEmpresaUsuarioBase != null)
            {
                AccionEntidadRolEmpresa aereBase = pRolEmpresaUsuarioBase.RolEmpresa.AccionEntidadRolEmpresa.Where(ae => ae.IdAccionEntidad == pIdAccionEntidad).FirstOrDefault();
                if (aereBase != null)   //existe fila y diferentes datos en AccEntXRolCab
                {
                    // The row can exist with a null criterion, meaning it contributes values
                    // without fixing the default; that case returns null.
                    if (aereBase.CriterioAuthPositivo != null)   //en este caso el criterio general en el rolBase, se determina en aereBase
                    {
                        unCriterioGeneral = true;
                    }
                }
            }

            return unCriterioGeneral;
        }

        /// <summary>
        /// Returns the base row's criterion itself, which is null when the row has none. It also
        /// returns null when there is no base role or no row for the id.
        /// </summary>
        private bool? DameCriterioGeneralDeAccionEnRolBase(RolEmpresaUsuario pRolEmpresaUsuarioBase, long pIdAccionEntidad)
        {
            if (pRolEmpresaUsuarioBase != null)
            {
                AccionEntidadRolEmpresa aereBase = pRolEmpresaUsuarioBase.RolEmpresa.AccionEntidadRolEmpresa.Where(ae => ae.IdAccionEntidad == pIdAccionEntidad).FirstOrDefault();
                if (aereBase != null)   //existe fila y diferentes datos en AccEntXRolCab
                {
                    return aereBase.CriterioAuthPositivo;
                }
            }

            return null;
        }

        /// <summary>
        /// Compares only IdAccionEntidad, so rows for the same action-entity from different roles
        /// count as the same.
        /// </summary>
        private bool ExisteAccionEntidadRolEmpresaEnLista(List<AccionEntidadRolEmpresa> pListAccionEntidadRolEmpresaDeRolesUsuario, AccionEntidadRolEmpresa pUnaAccionEntidadRolEmpresa)
        {
            bool existe = false;
            foreach (AccionEntidadRolEmpresa unaAere in pListAccionEntidadRolEmpresaDeRolesUsuario)
            {
                if (unaAere.IdAccionEntidad == pUnaAccionEntidadRolEmpresa.IdAccionEntidad)
                {
                    existe = true;
                    break;
                }
            }

            return existe;
        }

        /// <summary>
        /// Collects the rows of the given roles and keeps the first one found for each
        /// IdAccionEntidad, in role-list order and then in each role's collection order. Callers
        /// only use the kept row for its IdAccionEntidad and its AccionEntidad, so it does not
        /// matter which role supplied it.
        /// </summary>
        private List<AccionEntidadRolEmpresa> DameAccionEntidadRolEmpresaDeUsuario(SevenAuthEntities pCtx, List<RolEmpresa> pListaRolEmpresaDelUsuario)
        {
            List<AccionEntidadRolEmpresa> listaAere = new List<AccionEntidadRolEmpresa>();
            foreach (RolEmpresa unRolEmpresa in pListaRolEmpresaDelUsuario)
            {
                foreach (AccionEntidadRolEmpresa unaAere in unRolEmpresa.AccionEntidadRolEmpresa)
                {
                    if (!ExisteAccionEntidadRolEmpresaEnLista(listaAere, unaAere))
                    {
                        listaAere.Add(unaAere);
                    }
                }
            }

            return listaAere;
        }

        /// <summary>
        /// Halla los roles pertenecientes al usuario que no son bases.
        /// </summary>
        /// <param name="pCtx"></param>
        /// <param name="pIdUsuario"></param>
        /// <param name="pIdEmpresa"></param>
        /// <returns></returns>
        private List<RolEmpresa> DameRolEmpresaDeUnUsuarioSinBase(SevenAuthEntities pCtx, long pIdUsuario, long pIdEmpresa)
        {
            // Filters by user, by the role's company and by EsBase not being true; only the
            // RolEmpresa of each match is returned.
            List<RolEmpresaUsuario> listaRolEmpresaUsuario = pCtx.RolEmpresaUsuario.Where(reu => reu.IdUsuario == pIdUsuario && reu.RolEmpresa.IdEmpresa == pIdEmpresa && reu.EsBase != true).ToList();
            List<RolEmpresa> listaRolEmpresa = new List<RolEmpresa>();

            foreach (RolEmpresaUsuario unaReu in listaRolEmpresaUsuario)
            {
                listaRolEmpresa.Add(unaReu.RolEmpresa);
            }
            return listaRolEmpresa;
        }

        private RolEmpresaUsuario DameRolEmpresaUsuarioBaseDeUsuario(SevenAuthEntities pCtx, long pIdUsuario, long pIdEmpresa)
        {
            // FirstOrDefault without ordering: if several base assignments exist for the pair,
            // which one is returned is not fixed. If there are none, the result is null.
            return pCtx.RolEmpresaUsuario.Where(reu => reu.IdUsuario == pIdUsuario && reu.RolEmpresa.IdEmpresa == pIdEmpresa && reu.EsBase == true).FirstOrDefault();
        }
        #endregion

        #region Explotar Con Modificaciones

        /// <summary>
        /// Explota AccionEntidad para los RolEmpresa de un usuario, y los RolEmpresa base modificados de cada rol del usuario.
        /// A pesar de haber sido modificados los RolEmpresa base, también los datos de todos los AccionEntidad de los RolEmpresa del usuario, para los valores auth negativo a positivo, y lo que fuera necesario en los datos para reflejar los cambios.
        /// </summary>
        internal void ExplotarEntidadesDeRolEmpresa(List<AccionEntidadRolEmpresa> pListaAccionEntidadRolEmpresa, RolEmpresa pRolEmpresa, SevenAuthEntities pCtx)
        {
            // The query does not filter on EsBase, so users who hold this role as their base role
            // are included as well.
            List<Usuario> listaUsuariosComponenRolEmpresa = pCtx.RolEmpresaUsuario.Where(reu => reu.IdRolEmpresa == pRolEmpresa.IdRolEmpresa).Select(usu => usu.Usuario).ToList();
            foreach (Usuario unUsuario in listaUsuariosComponenRolEmpresa)
            {
                // Role lists and criteria are read again for each user, because each user holds a
                // different mix of roles.
                List<RolEmpresa> listaRolEmpresaDelUsuarioSinBase = DameRolEmpresaDeUnUsuarioSinBase(pCtx, unUsuario.IdUsuario, pRolEmpresa.IdEmpresa);
                RolEmpresaUsuario rolEmpresaUsuarioBase = DameRolEmpresaUsuarioBaseDeUsuario(pCtx, unUsuario.IdUsuario, pRolEmpresa.IdEmpresa);
                PermisosGenerales permisosGenerales = new PermisosGenerales();
                bool criterioAusenciaDelUsuario = permisosGenerales.DameCriterioAusenciaDelUsuario(pCtx, unUsuario.IdUsuario, pRolEmpresa.Empresa);

                // Only the action-entities passed in are recomputed; the user's other rows are
                // left as they are.
                foreach (AccionEntidadRolEmpresa unaAccionentidadRolEmpresa in pListaAccionEntidadRolEmpresa)
                {
                    // Decides, per action, whether the base role fixes the criterion, in the same
                    // way as the full explosion.
                    bool? existeCriterioGeneralDeAccionEnRolBase = ExisteCriterioGeneralDeAccionEnRolBase(rolEmpresaUsuarioBase, unaAccionentidadRolEmpresa.IdAccionEntidad);
                    //borrar aca entidad y accion
                    if (existeCriterioGeneralDeAccionEnRolBase == null)
                    {
                        // First throws when the id has no AccionEntidad. The entity is loaded for
                        // its code, action and IndiceAccion.
                        AccionEntidad unaAccionEntidad = pCtx.AccionEntidad.Where(ae => ae.IdAccionEntidad == unaAccionentidadRolEmpresa.IdAccionEntidad).First();
                        BorropermisodatoexplotadoDeUnusuario(pCtx, unUsuario.IdUsuario, pRolEmpresa.IdEmpresa, unaAccionEntidad.Entidad.Codigo, unaAccionEntidad.Accion, true, pRolEmpresa.Empresa.TrabajaEnSeven);
                        bool? criterioGeneralAccionEntidad = DameCriterioGeneralDeAccionEntidadDelUsuario(pCtx, unaAccionentidadRolEmpresa.IdAccionEntidad, listaRolEmpresaDelUsuarioSinBase, unUsuario.IdUsuario, pRolEmpresa.Empresa);
                        ExplotarAccionEntidadRolEmpresa(pCtx, unaAccionentidadRolEmpresa.IdAccionEntidad, listaRolEmpresaDelUsuarioSinBase, criterioGeneralAccionEntidad, unUsuario.IdUsuario, pRolEmpresa.Empresa);
                        ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                        if (criterioGeneralAccionEntidad != null)
                        {
                            // Uses the same default as the merge, written only when it is not
                            // null.
                            InsertarPesosTodosAccionEntidad(pCtx, unUsuario.IdUsuario, pRolEmpresa.IdEmpresa, unaAccionEntidad.Entidad.Codigo, unaAccionEntidad.Accion, System.Convert.ToBoolean(criterioGeneralAccionEntidad), unaAccionEntidad.IndiceAccion, pRolEmpresa.Empresa.TrabajaEnSeven);
                            ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                        }

                        if (rolEmpresaUsuarioBase != null)
                        {
                            //id por el cual ir a buscar cada AERE de cada RolEmpresa base
                            var aere = rolEmpresaUsuarioBase.RolEmpresa.AccionEntidadRolEmpresa.Where(ae => ae.IdAccionEntidad == unaAccionentidadRolEmpresa.IdAccionEntidad).FirstOrDefault();
                            if (aere != null)
                            {
                                InsertarPermisoDatoAccionEntidadRolEmpresaDeRolBase(pCtx, aere, unUsuario.IdUsuario, pRolEmpresa.IdEmpresa, true);
                            }
                        }
                        ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                    }
                    else
                    {
                        // The base role fixes the criterion: only the clear and the base overlay
                        // run, and the non-base merge is skipped.
                        AccionEntidad unaAccionEntidad = pCtx.AccionEntidad.Where(ae => ae.IdAccionEntidad == unaAccionentidadRolEmpresa.IdAccionEntidad).First();
                        BorropermisodatoexplotadoDeUnusuario(pCtx, unUsuario.IdUsuario, pRolEmpresa.IdEmpresa, unaAccionEntidad.Entidad.Codigo, unaAccionEntidad.Accion, true, pRolEmpresa.Empresa.TrabajaEnSeven);
                        ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                        // Found again by id; the check above returned non-null only for an
                        // existing base row.
                        AccionEntidadRolEmpresa aereBase = rolEmpresaUsuarioBase.RolEmpresa.AccionEntidadRolEmpresa.Where(ae => ae.IdAccionEntidad == unaAccionentidadRolEmpresa.IdAccionEntidad).FirstOrDefault();
                        InsertarPermisoDatoAccionEntidadRolEmpresaDeRolBase(pCtx, aereBase, unUsuario.IdUsuario, pRolEmpresa.IdEmpresa, true);
                        ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                    }
                }

                // Uses the absence criterion read at the start of this user's pass.
                InsertarPesosAusencia(pCtx, unUsuario.IdUsuario, pRolEmpresa.IdEmpresa, criterioAusenciaDelUsuario, pRolEmpresa.Empresa.TrabajaEnSeven);

                ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
            }
        }

        /// <summary>
        /// Borra los pesos de la acción ausencia para un usuario determinado.
        /// </summary>
        /// <param name="pCtx"></param>
        /// <param name="pIdUsuario"></param>
        /// <param name="pEmpresa"></param>
        internal void BorrarPesosAusenciaDeusuario(SevenAuthEntities pCtx, long pIdUsuario, Empresa pEmpresa)
        {
            // In log mode, the $AUSENCIA row is marked BajaRegistro; if none exists, a new row
            // already marked BajaRegistro with criterion false is added. In direct mode, the first
            // matching row is deleted. Nothing is saved here.
            if (pEmpresa.TrabajaEnSeven)
            {
                // Matches on company, user, entity code and action only, not on Valor.
                PermisoDatoLog datoAusenciaEncontrado = pCtx.PermisoDatoLog.Where(pdl => pdl.IdEmpresa == pEmpresa.IdEmpresa && pdl.IdUsuario == pIdUsuario && pdl.EntidadCodigo == "$AUSENCIA" && pdl.Accion == "$AUSENCIA").FirstOrDefault();
                if (datoAusenciaEncontrado != null)
                {
                    datoAusenciaEncontrado.AccionLog = CtePermisoAccionLog.BajaRegistro;
                }
                else
                {
                    datoAusenciaEncontrado = new PermisoDatoLog();
                    datoAusenciaEncontrado.IdEmpresa = pEmpresa.IdEmpresa;
                    datoAusenciaEncontrado.IdUsuario = pIdUsuario;
                    datoAusenciaEncontrado.EntidadCodigo = "$AUSENCIA";
                    datoAusenciaEncontrado.Accion = "$AUSENCIA";
                    datoAusenciaEncontrado.IndiceAccion = 0;
                    datoAusenciaEncontrado.Valor = "$AUSENCIA";
                    datoAusenciaEncontrado.CriterioAuthPositivo = false;
                    datoAusenciaEncontrado.AccionLog = CtePermisoAccionLog.BajaRegistro;

                    pCtx.PermisoDatoLog.Add(datoAusenciaEncontrado);
                }
            }
            else
            {
                PermisoDatoExplotado datoAusenciaEncontrado = pCtx.PermisoDatoExplotado.Where(pde => pde.IdUsuario == pIdUsuario && pde.IdEmpresa == pEmpresa.IdEmpresa && pde.EntidadCodigo == "$AUSENCIA" && pde.Accion == "$AUSENCIA").FirstOrDefault();
                if (datoAusenciaEncontrado != null)
                {
                    // When there is no matching row, nothing happens.
                    pCtx.PermisoDatoExplotado.Remove(datoAusenciaEncontrado);
                }
            } 
        }

        /// <summary>
        /// Explota los pesos de un usuario para la acción ausencia, tarea que realiza esta función antes de comenzar a sumar pesos, con el fin de eliminar crear los pesos para esta acción especial. Se utiliza siempre que se haga la explotación RolEmpresaCompleto.
        /// </summary>
        /// <param name="pCtx"></param>
        /// <param name="pIdUsuario"></param>
        /// <param name="pEmpresa"></param>
        internal void ExplotarPesosAusenciaDeusuario(SevenAuthEntities pCtx, long pIdUsuario, Empresa pEmpresa)
        {
            // Reads the absence criterion again and upserts the $AUSENCIA row; the caller saves.
            PermisosGenerales permisosGenerales = new PermisosGenerales();
            bool criterioAusenciaDelUsuario = permisosGenerales.DameCriterioAusenciaDelUsuario(pCtx, pIdUsuario, pEmpresa);
            InsertarPesosAusencia(pCtx, pIdUsuario, pEmpresa.IdEmpresa, criterioAusenciaDelUsuario, pEmpresa.TrabajaEnSeven);
        }

        internal void ExplotarUsuarioEnRolEmpresaAccionesEntidad(Usuario pUnUsuario, RolEmpresa pRolEmpresa, List<AccionEntidadRolEmpresa> pListAccionEntidadRolEmpresa, Empresa pEmpresa, SevenAuthEntities pCtx)
        {
            // Same per-user preparation as the full explosion, but only the action-entities in the
            // list are reworked for this one user.
            List<RolEmpresa> listaRolEmpresaDelUsuarioSinBase = DameRolEmpresaDeUnUsuarioSinBase(pCtx, pUnUsuario.IdUsuario, pEmpresa.IdEmpresa);
            RolEmpresaUsuario rolEmpresaUsuarioBase = DameRolEmpresaUsuarioBaseDeUsuario(pCtx, pUnUsuario.IdUsuario, pEmpresa.IdEmpresa);
            PermisosGenerales permisosGenerales = new PermisosGenerales();
            bool criterioAusenciaDelUsuario = permisosGenerales.DameCriterioAusenciaDelUsuario(pCtx, pUnUsuario.IdUsuario, pEmpresa);

            foreach (AccionEntidadRolEmpresa unaAccionentidadRolEmpresa in pListAccionEntidadRolEmpresa)
            {
                // The base-role check decides between the merge path and the base-only path for
                // each listed action.
                bool? existeCriterioGeneralDeAccionEnRolBase = ExisteCriterioGeneralDeAccionEnRolBase(rolEmpresaUsuarioBase, unaAccionentidadRolEmpresa.IdAccionEntidad);
                if (existeCriterioGeneralDeAccionEnRolBase == null)
                {
                    //borrar aca entidad y accion
                    BorropermisodatoexplotadoDeUnusuario(pCtx, pUnUsuario.IdUsuario, unaAccionentidadRolEmpresa.RolEmpresa.IdEmpresa, unaAccionentidadRolEmpresa.AccionEntidad.Entidad.Codigo, unaAccionentidadRolEmpresa.AccionEntidad.Accion, true, pEmpresa.TrabajaEnSeven);
                    ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                    // Computed after the clear and the save, from the user's current non-base
                    // roles.
                    bool? criterioGeneralAccionEntidad = DameCriterioGeneralDeAccionEntidadDelUsuario(pCtx, unaAccionentidadRolEmpresa.IdAccionEntidad, listaRolEmpresaDelUsuarioSinBase, pUnUsuario.IdUsuario, pEmpresa);
                    ExplotarAccionEntidadRolEmpresa(pCtx, unaAccionentidadRolEmpresa.IdAccionEntidad, listaRolEmpresaDelUsuarioSinBase, criterioGeneralAccionEntidad, pUnUsuario.IdUsuario, pEmpresa);
                    ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);

                    if (criterioGeneralAccionEntidad != null)
                    {
                        // Entity data comes from the listed row's AccionEntidad navigation rather
                        // than from a separate query.
                        InsertarPesosTodosAccionEntidad(pCtx, pUnUsuario.IdUsuario, pEmpresa.IdEmpresa, unaAccionentidadRolEmpresa.AccionEntidad.Entidad.Codigo, unaAccionentidadRolEmpresa.AccionEntidad.Accion, System.Convert.ToBoolean(criterioGeneralAccionEntidad), unaAccionentidadRolEmpresa.AccionEntidad.IndiceAccion, pEmpresa.TrabajaEnSeven);
                        ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                    }

                    if (rolEmpresaUsuarioBase != null)
                    {
                        var aere = rolEmpresaUsuarioBase.RolEmpresa.AccionEntidadRolEmpresa.Where(ae => ae.IdAccionEntidad == unaAccionentidadRolEmpresa.IdAccionEntidad).FirstOrDefault();
                        if (aere != null)
                        {
                            InsertarPermisoDatoAccionEntidadRolEmpresaDeRolBase(pCtx, aere, pUnUsuario.IdUsuario, pEmpresa.IdEmpresa, true);
                        }
                    }

                    // $AUSENCIA is rewritten after each action in the list, not once at the end.
                    ExplotarPesosAusenciaDeusuario(pCtx, pUnUsuario.IdUsuario, pEmpresa);
                    ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                }
                else
                {
                    //borrar aca entidad y accion
                    BorropermisodatoexplotadoDeUnusuario(pCtx, pUnUsuario.IdUsuario, unaAccionentidadRolEmpresa.RolEmpresa.IdEmpresa, unaAccionentidadRolEmpresa.AccionEntidad.Entidad.Codigo, unaAccionentidadRolEmpresa.AccionEntidad.Accion, true, pEmpresa.TrabajaEnSeven);
                    ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);

                    // Found by id; the check above returned non-null only for an existing base row
                    // that has a criterion.
                    AccionEntidadRolEmpresa aereBase = rolEmpresaUsuarioBase.RolEmpresa.AccionEntidadRolEmpresa.Where(ae => ae.IdAccionEntidad == unaAccionentidadRolEmpresa.IdAccionEntidad).FirstOrDefault();
                    InsertarPermisoDatoAccionEntidadRolEmpresaDeRolBase(pCtx, aereBase, pUnUsuario.IdUsuario, pEmpresa.IdEmpresa, true);
                    ExplotarPesosAusenciaDeusuario(pCtx, pUnUsuario.IdUsuario, pEmpresa);
                    ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                }
            }

            

        }

        /// <summary>
        /// Se lleva a cabo cuando se edita sólo un Acción Entidad Rol Empresa con datos, o un Acción Permiso modificado con datos en un Rol.
        /// </summary>
        /// <param name="pAccionEntidadRolEmpresa"></param>
        /// <param name="pCambioCriterioAuthPositivo"></param>
        /// <param name="pListaAccionEntidadRolEmpresaDatoEditados"></param>
        /// <param name="pCtx"></param>
        internal void ExplotarUnaAccionEntidadRolEmpresaConDatos(AccionEntidadRolEmpresa pAccionEntidadRolEmpresa, bool pCambioCriterioAuthPositivo, List<AccionEntidadRolEmpresaDato> pListaAccionEntidadRolEmpresaDatoEditados, SevenAuthEntities pCtx)
        {
            //buscar usuarios con rolEmpresa que sean el mismo, de aqui puedo obtener empresa entonces- pRolEmpresa.IdEmpresa-
            List<Usuario> listaUsuariosComponenRolEmpresa = pCtx.RolEmpresaUsuario.Where(reu => reu.IdRolEmpresa == pAccionEntidadRolEmpresa.IdRolEmpresa).Select(usu => usu.Usuario).ToList();
            // Every user holding the edited row's role is recomputed, but only for that one
            // AccionEntidad.
            foreach (Usuario unUsuario in listaUsuariosComponenRolEmpresa)
            {
                List<RolEmpresa> listaRolEmpresaDelUsuarioSinBase = DameRolEmpresaDeUnUsuarioSinBase(pCtx, unUsuario.IdUsuario, pAccionEntidadRolEmpresa.RolEmpresa.IdEmpresa);
                RolEmpresaUsuario rolEmpresaUsuarioBase = DameRolEmpresaUsuarioBaseDeUsuario(pCtx, unUsuario.IdUsuario, pAccionEntidadRolEmpresa.RolEmpresa.IdEmpresa);
                PermisosGenerales permisosGenerales = new PermisosGenerales();
                bool criterioAusenciaDelUsuario = permisosGenerales.DameCriterioAusenciaDelUsuario(pCtx, unUsuario.IdUsuario, pAccionEntidadRolEmpresa.RolEmpresa.Empresa);

                // When the base role fixes a criterion, that criterion becomes the default
                // directly; otherwise the non-base merge decides. Example: a base row with
                // criterion false gives default false even when every non-base role grants true.
                bool? existeCriterioGeneralDeAccionEnRolBase = ExisteCriterioGeneralDeAccionEnRolBase(rolEmpresaUsuarioBase, pAccionEntidadRolEmpresa.IdAccionEntidad);
                bool? criterioGeneralAccionEntidad;
                if (existeCriterioGeneralDeAccionEnRolBase != null)
                {
                    criterioGeneralAccionEntidad = DameCriterioGeneralDeAccionEnRolBase(rolEmpresaUsuarioBase, pAccionEntidadRolEmpresa.IdAccionEntidad);
                }
                else
                {
                    criterioGeneralAccionEntidad = DameCriterioGeneralDeAccionEntidadDelUsuario(pCtx, pAccionEntidadRolEmpresa.IdAccionEntidad, listaRolEmpresaDelUsuarioSinBase, unUsuario.IdUsuario, pAccionEntidadRolEmpresa.RolEmpresa.Empresa);
                }
                //borrar aca entidad y accion
                BorropermisodatoexplotadoDeUnusuario(pCtx, unUsuario.IdUsuario, pAccionEntidadRolEmpresa.RolEmpresa.IdEmpresa, pAccionEntidadRolEmpresa.AccionEntidad.Entidad.Codigo, pAccionEntidadRolEmpresa.AccionEntidad.Accion, true, pAccionEntidadRolEmpresa.RolEmpresa.Empresa.TrabajaEnSeven);
                ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                // Values from non-base roles are written only when the base role does not fix the
                // criterion.
                if (existeCriterioGeneralDeAccionEnRolBase == null)
                {
                    ExplotarAccionEntidadRolEmpresa(pCtx, pAccionEntidadRolEmpresa.IdAccionEntidad, listaRolEmpresaDelUsuarioSinBase, criterioGeneralAccionEntidad, unUsuario.IdUsuario, pAccionEntidadRolEmpresa.RolEmpresa.Empresa);
                    ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                }
                if (criterioGeneralAccionEntidad != null)
                {
                    InsertarPesosTodosAccionEntidad(pCtx, unUsuario.IdUsuario, pAccionEntidadRolEmpresa.RolEmpresa.IdEmpresa, pAccionEntidadRolEmpresa.AccionEntidad.Entidad.Codigo, pAccionEntidadRolEmpresa.AccionEntidad.Accion, System.Convert.ToBoolean(criterioGeneralAccionEntidad), pAccionEntidadRolEmpresa.AccionEntidad.IndiceAccion, pAccionEntidadRolEmpresa.RolEmpresa.Empresa.TrabajaEnSeven);
                    ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                }

                if (rolEmpresaUsuarioBase != null)
                {
                    var aere = rolEmpresaUsuarioBase.RolEmpresa.AccionEntidadRolEmpresa.Where(ae => ae.IdAccionEntidad == pAccionEntidadRolEmpresa.IdAccionEntidad).FirstOrDefault();
                    if (aere != null)
                    {
                        InsertarPermisoDatoAccionEntidadRolEmpresaDeRolBase(pCtx, aere, unUsuario.IdUsuario, pAccionEntidadRolEmpresa.RolEmpresa.IdEmpresa, false);
                    }
                }
                ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
                // The $AUSENCIA row is refreshed for each affected user.
                ExplotarPesosAusenciaDeusuario(pCtx, unUsuario.IdUsuario, pAccionEntidadRolEmpresa.RolEmpresa.Empresa);
                ((IGestorMotor)mAssemblyLock).SaveChanges(pCtx);
            }
        }

        private void InsertarPermisoDatoAccionEntidadRolEmpresaDeRolBase(SevenAuthEntities pCtx, AccionEntidadRolEmpresa pUnaAccionEntidadRolEmpresa, long pIdUsuario, long pIdEmpresa, bool pInsertarPesosTodos)
        {
            if (pInsertarPesosTodos)
            {
                InsertarPesosTodosDatoDeRolBase(pCtx, pUnaAccionEntidadRolEmpresa, pIdUsuario, pIdEmpresa);
            }

            foreach (AccionEntidadRolEmpresaDato unaAccionEntidadRolEmpresaDato in pUnaAccionEntidadRolEmpresa.AccionEntidadRolEmpresaDato)
            {
                // The company of the base row's role decides the mode here, not the company passed
                // by the caller.
                if (pUnaAccionEntidadRolEmpresa.RolEmpresa.Empresa.TrabajaEnSeven)
                {
                    PermisoDatoLog datoEncontrado = pCtx.PermisoDatoLog.Where(pdl => pdl.IdUsuario == pIdUsuario && pdl.IdEmpresa == pIdEmpresa && pdl.EntidadCodigo == pUnaAccionEntidadRolEmpresa.AccionEntidad.Entidad.Codigo && pdl.Accion == pUnaAccionEntidadRolEmpresa.AccionEntidad.Accion && pdl.Valor == unaAccionEntidadRolEmpresaDato.Valor).FirstOrDefault();
                    if (datoEncontrado == null)
                    {
                        // The new row copies the base value's own criterion, so base values take
                        // precedence over values from the merge.
                        InsertoDatoExplotado(pCtx, unaAccionEntidadRolEmpresaDato, pIdUsuario, unaAccionEntidadRolEmpresaDato.CriterioAuthPositivo, pUnaAccionEntidadRolEmpresa.RolEmpresa.Empresa.TrabajaEnSeven);
                    }
                    else
                    {
                        // The existing row, which may have come from the merge, takes the base
                        // value's criterion.
                        datoEncontrado.CriterioAuthPositivo = unaAccionEntidadRolEmpresaDato.CriterioAuthPositivo;
                    }
                }
                else
                {
                    PermisoDatoExplotado datoEncontrado = pCtx.PermisoDatoExplotado.Where(pde => pde.IdUsuario == pIdUsuario && pde.IdEmpresa == pIdEmpresa && pde.EntidadCodigo == pUnaAccionEntidadRolEmpresa.AccionEntidad.Entidad.Codigo && pde.Accion == pUnaAccionEntidadRolEmpresa.AccionEntidad.Accion && pde.Valor == unaAccionEntidadRolEmpresaDato.Valor).FirstOrDefault();
                    if (datoEncontrado == null)
                    {
                        InsertoDatoExplotado(pCtx, unaAccionEntidadRolEmpresaDato, pIdUsuario, unaAccionEntidadRolEmpresaDato.CriterioAuthPositivo, pUnaAccionEntidadRolEmpresa.RolEmpresa.Empresa.TrabajaEnSeven);
                    }
                    else
                    {
                        datoEncontrado.CriterioAuthPositivo = unaAccionEntidadRolEmpresaDato.CriterioAuthPositivo;
                    }
                }
            }
        }

        /// <summary>
        /// Inserta los pesos $Todos en caso que ya no existan, en el caso que el Acción Entidad Rol Empresa no tuviera datos en las modificaciones que le realizaron
        /// </summary>
        private void InsertarPesosTodosDatoDeRolBase(SevenAuthEntities pCtx, AccionEntidadRolEmpresa pUnaAccionEntidadRolEmpresa, long pIdUsuario, long pIdEmpresa)
        {
            if (pUnaAccionEntidadRolEmpresa.RolEmpresa.Empresa.TrabajaEnSeven)
            {
                // Same match as InsertarPesosTodosAccionEntidad, so an upsert here and one there
                // target the same row.
                PermisoDatoLog datoTodosEncontrado = pCtx.PermisoDatoLog.Where(pdl => pdl.IdUsuario == pIdUsuario && pdl.IdEmpresa == pIdEmpresa && pdl.EntidadCodigo == pUnaAccionEntidadRolEmpresa.AccionEntidad.Entidad.Codigo && pdl.Accion == pUnaAccionEntidadRolEmpresa.AccionEntidad.Accion && pdl.Valor == "$TODOS").FirstOrDefault();
                if (datoTodosEncontrado == null)
                {
                    PermisoDatoLog datoTodosIngresar = new PermisoDatoLog();
                    datoTodosIngresar.IdUsuario = pIdUsuario;
                    datoTodosIngresar.IdEmpresa = pIdEmpresa;
                    datoTodosIngresar.EntidadCodigo = pUnaAccionEntidadRolEmpresa.AccionEntidad.Entidad.Codigo;
                    datoTodosIngresar.Accion = pUnaAccionEntidadRolEmpresa.AccionEntidad.Accion;
                    datoTodosIngresar.Valor = "$TODOS";
                    datoTodosIngresar.IndiceAccion = pUnaAccionEntidadRolEmpresa.AccionEntidad.IndiceAccion;
                    datoTodosIngresar.CriterioAuthPositivo = System.Convert.ToBoolean(pUnaAccionEntidadRolEmpresa.CriterioAuthPositivo);
                    datoTodosIngresar.AccionLog = CtePermisoAccionLog.AltaRegistro;

                    pCtx.PermisoDatoLog.Add(datoTodosIngresar);
                }
                else
                {
                    datoTodosEncontrado.CriterioAuthPositivo = System.Convert.ToBoolean(pUnaAccionEntidadRolEmpresa.CriterioAuthPositivo);
                }
            }
            else
            {
                PermisoDatoExplotado datoTodosEncontrado = pCtx.PermisoDatoExplotado.Where(pde => pde.IdUsuario == pIdUsuario && pde.IdEmpresa == pIdEmpresa && pde.EntidadCodigo == pUnaAccionEntidadRolEmpresa.AccionEntidad.Entidad.Codigo && pde.Accion == pUnaAccionEntidadRolEmpresa.AccionEntidad.Accion && pde.Valor == "$TODOS").FirstOrDefault();
                if (datoTodosEncontrado == null)
                {
                    PermisoDatoExplotado datoTodosIngresar = new PermisoDatoExplotado();
                    datoTodosIngresar.IdUsuario = pIdUsuario;
                    datoTodosIngresar.IdEmpresa = pIdEmpresa;
                    datoTodosIngresar.EntidadCodigo = pUnaAccionEntidadRolEmpresa.AccionEntidad.Entidad.Codigo;
                    datoTodosIngresar.Accion = pUnaAccionEntidadRolEmpresa.AccionEntidad.Accion;
                    datoTodosIngresar.Valor = "$TODOS";
                    datoTodosIngresar.IndiceAccion = pUnaAccionEntidadRolEmpresa.AccionEntidad.IndiceAccion;
                    datoTodosIngresar.CriterioAuthPositivo = System.Convert.ToBoolean(pUnaAccionEntidadRolEmpresa.CriterioAuthPositivo);

                    pCtx.PermisoDatoExplotado.Add(datoTodosIngresar);
                }
                else
                {
                    datoTodosEncontrado.CriterioAuthPositivo = System.Convert.ToBoolean(pUnaAccionEntidadRolEmpresa.CriterioAuthPositivo);
                }
            }

            
        }

        private void BorropermisodatoexplotadoDeUnusuario(SevenAuthEntities pCtx, long pIdUsuario, long pIdEmpresa, string pEntidadCodigo, string pAccion, bool pBorroPesosTodos, bool pEmpresaEnSeven)
        {
            if (pEmpresaEnSeven)
            {
                PermisoDatoLog unPermisoLog = new PermisoDatoLog();
                unPermisoLog.IdUsuario = pIdUsuario;
                unPermisoLog.IdEmpresa = pIdEmpresa;
                unPermisoLog.EntidadCodigo = pEntidadCodigo;
                unPermisoLog.Accion = pAccion;
                unPermisoLog.IndiceAccion = 0;
                unPermisoLog.Valor = "BORRAR";
                unPermisoLog.CriterioAuthPositivo = false;
                if (pBorroPesosTodos)
                    unPermisoLog.AccionLog = CtePermisoAccionLog.BajaAccionEntidadConPesosTodos;
                else
                    unPermisoLog.AccionLog = CtePermisoAccionLog.BajaAccionEntidadSinPesosTodos;

                // A new marker row is added on each call; no existing row is looked up.
                pCtx.PermisoDatoLog.Add(unPermisoLog);
            }
            else
            {
                List<PermisoDatoExplotado> listaPermisoDatoExplotado;
                if (pBorroPesosTodos)
                {
                    listaPermisoDatoExplotado = pCtx.PermisoDatoExplotado.Where(pde => pde.IdUsuario == pIdUsuario && pde.IdEmpresa == pIdEmpresa && pde.EntidadCodigo == pEntidadCodigo && pde.Accion == pAccion).ToList();
                }
                else
                {
                    listaPermisoDatoExplotado = pCtx.PermisoDatoExplotado.Where(pde => pde.IdUsuario == pIdUsuario && pde.IdEmpresa == pIdEmpresa && pde.EntidadCodigo == pEntidadCodigo && pde.Accion == pAccion && pde.Valor != "$TODOS").ToList();
                }

                pCtx.PermisoDatoExplotado.RemoveRange(listaPermisoDatoExplotado);
            }            
        }

        /// <summary>
        /// Clears all of a user's rows in one company. Log mode adds one marker row with entity,
        /// action and Valor set to BORRAR and AccionLog BajaUsuario; direct mode removes every
        /// matching PermisoDatoExplotado row with RemoveRange. Nothing is saved here.
        /// </summary>
        internal void BorropermisodatoexplotadoDelUsuario(SevenAuthEntities pCtx, long pIdUsuario, long pIdEmpresa, bool pEmpresaEnSeven)
        {
            if (pEmpresaEnSeven)
            {
                PermisoDatoLog unPermisoLog = new PermisoDatoLog();
                unPermisoLog.IdUsuario = pIdUsuario;
                unPermisoLog.IdEmpresa = pIdEmpresa;
                unPermisoLog.EntidadCodigo = "BORRAR";
                unPermisoLog.Accion = "BORRAR";
                unPermisoLog.IndiceAccion = 0;
                unPermisoLog.Valor = "BORRAR";
                unPermisoLog.CriterioAuthPositivo = false;
                unPermisoLog.AccionLog = CtePermisoAccionLog.BajaUsuario;

                pCtx.PermisoDatoLog.Add(unPermisoLog);
            }
            else
            {
                List<PermisoDatoExplotado> listaPermisoDatoExplotado = pCtx.PermisoDatoExplotado.Where(pde => pde.IdUsuario == pIdUsuario && pde.IdEmpresa == pIdEmpresa).ToList();
                pCtx.PermisoDatoExplotado.RemoveRange(listaPermisoDatoExplotado);
            }
            
        }
        #endregion Explotar usuario con modificaciones
    }
}
