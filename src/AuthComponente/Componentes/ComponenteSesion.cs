/*
 * Stores and maintains login sessions in mContexto.Sesion: looking them up, admitting new ones
 * under a per-company limit, refreshing their last-action time, changing terminal or email under a
 * row lock, and moving expired sessions into SesionHistorica. VerificarCantidadUsuarios handles
 * admission: it first tries to refresh an existing Psig session, up to three attempts, then purges
 * expired sessions through GetListSesionExpire and DeleteList, and finally inserts a new session.
 * Expiry is always UltimaAccion plus the minutes from TiempoLogueado, compared with DateTime.Now.
 * DoInsert, the terminal and email updates and DoDeleteList each run inside a transaction, commit
 * on success, roll back on failure and close the context's connection in a finally block. State
 * kept between calls: the company id fixed at construction, and a flag that disables the expiry
 * check once cleared.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Excepciones = UtilesGenerales.Excepciones;
using Constantes = UtilesGenerales.Constantes;
using SevenDatos;
using PsigInterfaces;
using GenericClases;
using SevenUtilidades;
using UtilesLogEntidad;
using UtilesGenerales;
using SevenResources.MensajesSistemaXML;
using SevenAuthComponente.TipoRetornoNegocio;

namespace SevenAuthComponente
{
    /// <summary>
    /// Overrides the EntidadesBase hooks DoInsert, DoUpdate, DoDelete and DoDeleteList for Sesion,
    /// using the inherited context, connection string and lock engine.
    /// </summary>
    public class ComponenteSesion : EntidadesBase<Sesion>
    {
        #region Constructor ComponenteSesion
        /// <summary>
        /// Chooses, in TiempoLogueado, the parameter component constructor that also receives the
        /// lock engine class name. It is also passed to ComponenteUsuario when the updater session
        /// is created.
        /// </summary>
        private readonly bool mEsPsig6;

        /// <summary>
        /// Also hands a lock engine class name to the base constructor.
        /// </summary>
        public ComponenteSesion(string pConnectionString, string pFullClassNameLockMotor, long pIdEmpresaSesion, bool pEsPsig6) : base(pConnectionString, pFullClassNameLockMotor)
        {
            this.mEsPsig6 = pEsPsig6;
            // The company id scopes session counts and the expiry-minutes lookup. It is also the
            // IdEmpresa given to sessions that VerificarCantidadUsuarios creates.
            this.mIdEmpresaParaSesion = pIdEmpresaSesion;
        }

        /// <summary>
        /// Sets the same state as the other overload, but gives the base no lock engine class name.
        /// </summary>
        public ComponenteSesion(string pConnectionString, long pIdEmpresaSesion, bool pEsPsig6) : base(pConnectionString)
        {
            this.mEsPsig6 = pEsPsig6;
            this.mIdEmpresaParaSesion = pIdEmpresaSesion;
        }        

        #endregion

        #region Sesion Getters

        /// <summary>
        /// Returns null when no row has that IdSesion. Query errors become a PsigException with
        /// Error_ObtenerSesiones, coded InvalidOperationException or UnknownOrSpecificContext.
        /// </summary>
        public Sesion SesionGet(long pIdSesion)
        {
            try
            {
                var obj = this.mContexto.Sesion.
                    Where(u => u.IdSesion == pIdSesion).FirstOrDefault();

                return obj;
            }
            catch (InvalidOperationException ex)
            {
                throw new Excepciones.PsigException(Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Error_ObtenerSesiones), ex, (int)MENSAJES_CONTROLADOS.InvalidOperationException);
            }
            catch (Exception exgeneral)
            {
                throw new Excepciones.PsigException(Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Error_ObtenerSesiones), exgeneral, (int)MENSAJES_CONTROLADOS.UnknownOrSpecificContext);
            }
        }

        /// <summary>
        /// Matches the login instant exactly, so the caller must pass the DateTime stored at
        /// insert, which InsertAux sets from DateTime.Now. Returns the first match or null.
        /// </summary>
        public Sesion SesionGet(long pIdUsuario, DateTime pFechaLogueo)
        {
            try
            {
                Sesion obj = this.mContexto.Sesion.
                    Where(s => s.IdUsuario == pIdUsuario && s.FechaLogueo == pFechaLogueo).FirstOrDefault();

                return obj;
            }
            catch (InvalidOperationException ex)
            {
                throw new Excepciones.PsigException(Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Error_ObtenerSesiones), ex, (int)MENSAJES_CONTROLADOS.InvalidOperationException);
            }
            catch (Exception exgeneral)
            {
                throw new Excepciones.PsigException(Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Error_ObtenerSesiones), exgeneral, (int)MENSAJES_CONTROLADOS.UnknownOrSpecificContext);
            }
        }

        /// <summary>
        /// Adds the terminal as a third exact match. When several rows match, FirstOrDefault picks
        /// one without any ordering.
        /// </summary>
        public Sesion SesionGet(long pIdUsuario, string pTerminal, DateTime pFechaLogueo)
        {
            try
            {
                Sesion obj = this.mContexto.Sesion.
                    Where(s => s.IdUsuario == pIdUsuario && s.TerminalPsig == pTerminal && s.FechaLogueo == pFechaLogueo).FirstOrDefault();

                return obj;
            }
            catch (InvalidOperationException ex)
            {
                throw new Excepciones.PsigException(Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Error_ObtenerSesiones), ex, (int)MENSAJES_CONTROLADOS.InvalidOperationException);
            }
            catch (Exception exgeneral)
            {
                throw new Excepciones.PsigException(Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Error_ObtenerSesiones), exgeneral, (int)MENSAJES_CONTROLADOS.UnknownOrSpecificContext);
            }
        }

        /// <summary>
        /// Never assigned in this class, so it holds 0. A minutes value equal to it makes
        /// SesionModificarHoraAccion and GetListSesionExpire skip the expiry check.
        /// </summary>
        private int mTiempoLogueadoNoCheckeo;
        /// <summary>
        /// Fixed at construction; read by the counting, expiry and insert paths.
        /// </summary>
        private long mIdEmpresaParaSesion;
        /// <summary>
        /// While true, SesionModificarHoraAccion refuses to refresh a session idle longer than the
        /// expiry window. VerificarCantidadUsuarios sets it to false and nothing here sets it back,
        /// so the check stays off for the rest of this instance's life.
        /// </summary>
        private bool mChecheoSiExpiro = true;
        /// <summary>
        /// Builds one AccionesPorSesion per stored session, across all companies, skipping sessions
        /// whose user's UsuarioPsig is $ACTU in any letter case. Expired sessions are purged first
        /// so they do not appear. Any failure in that purge is swallowed and the listing still
        /// runs.
        /// </summary>
        public List<AccionesPorSesion> AccionesPorSesionGetAll(String pPrograma)
        {
            try
            {
                // Collects the purge's validation messages, which are then discarded.
                List<Tuple<String, Exception>> validaciones = new List<Tuple<string, Exception>>();
                var sesionesExpiradas = GetListSesionExpire();
                DeleteList(sesionesExpiradas, validaciones, pPrograma, null);
            }
            catch (Exception eaux)
            {
            }
            try
            {
                var pcGlobalxEmpresa = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                // How many recent entries each session shows, read for the construction company.
                // The same number caps both log actions and generated messages in GetLastAction.
                var cantidadAccionesPorSesion = pcGlobalxEmpresa.GetCantidadAccionesPorSesion(mIdEmpresaParaSesion);
                var listaAcciones = new List<AccionesPorSesion>();
                // ToList finishes the read before the loop, so the queries GetLastAction issues on
                // the same context do not overlap an open reader.
                foreach (var sesion in mContexto.Sesion.Where(s => s.Usuario.UsuarioPsig.ToUpper() != "$ACTU").ToList())
                {
                    listaAcciones.Add(GetLastAction(sesion, cantidadAccionesPorSesion));
                }
                return listaAcciones;
            }
            catch (ArgumentNullException ex)
            {
                throw new Excepciones.PsigException(Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Error_ObtenerAccionesPorSesion), ex, (int)MENSAJES_CONTROLADOS.ArgumentNullException);
            }
            catch (Exception exgeneral)
            {
                throw new Excepciones.PsigException(Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Error_ObtenerAccionesPorSesion), exgeneral, (int)MENSAJES_CONTROLADOS.UnknownOrSpecificContext);
            }
        }

        /// <summary>
        /// Returns the session with its newest pCantidad entries, user actions and generated
        /// messages merged into one list, plus the companies those entries refer to.
        /// </summary>
        private AccionesPorSesion GetLastAction(Sesion pSesion, int pCantidad)
        {
            try
            {
                var res = new AccionesPorSesion {Sesion = pSesion};

                // The join keeps only user actions whose IdProceso also exists in AccionesLog. A
                // process with several AccionesLog rows repeats the action once per row, and
                // Distinct below collapses the repeats.
                var acciones = from accionUsuario in mContexto.AccionesLogUsuario
                               join accion in mContexto.AccionesLog on
                                   accionUsuario.IdProceso equals accion.IdProceso
                               where (accionUsuario.IdSesion == pSesion.IdSesion)
                               select accionUsuario;

                // Newest first, capped at pCantidad; a pCantidad of 0 gives an empty list.
                res.Acciones = acciones.Distinct().OrderByDescending(a => a.Fecha).Take(pCantidad).ToList();
                var cMensajesGenerados = new SevenAuthComponente.Mensajes.ComponenteMensajeGeneradoPsig(mConnectionString);
                cMensajesGenerados.Notificacion = Notificacion;
                // Generated messages for the same session, also the newest pCantidad by FechaHora;
                // the loop below enumerates the query.
                IQueryable<MensajeGeneradoPsig> consultaMensajesGenerados = cMensajesGenerados.GetMensajesGeneradosPsigSesion(pSesion.IdSesion).OrderByDescending(m => m.FechaHora).Take(pCantidad);

                List<AccionesLogUsuario> listaMensajesGenerados = new List<AccionesLogUsuario>();

                foreach (var consultaMensajesGenerado in consultaMensajesGenerados)
                {
                    // Reshapes each message as an AccionesLogUsuario so it can be merged: Origen
                    // becomes ControladorAccion, TextoMensaje becomes Accion and FechaHora becomes
                    // Fecha.
                    var nuevoAccLogUsu = new AccionesLogUsuario
                    {
                        IdProceso = consultaMensajesGenerado.IdProceso,
                        IdEmpresa = consultaMensajesGenerado.IdEmpresa,
                        ControladorAccion = consultaMensajesGenerado.Origen,
                        Accion = consultaMensajesGenerado.TextoMensaje,
                        UsuarioPsig7 = consultaMensajesGenerado.IdUsuario,
                        Fecha = consultaMensajesGenerado.FechaHora
                    };
                    listaMensajesGenerados.Add(nuevoAccLogUsu);
                }

                // Two lists of up to pCantidad each can merge into twice that, so the union is
                // re-sorted and cut again. With pCantidad 5, actions at 9:00, 9:02, 9:04, 9:06,
                // 9:08 and messages at 9:01, 9:03, 9:05, 9:07, 9:09 keep 9:09 down to 9:05. Union
                // also drops entries that are equal under the type's equality.
                res.Acciones=res.Acciones.Union(listaMensajesGenerados).OrderByDescending((accLogUsu => accLogUsu.Fecha)).Take(pCantidad).ToList();

                var cEmpresa = new ComponenteEmpresa(mConnectionString);
                cEmpresa.Notificacion = Notificacion;
                // Makes one EmpresaGet call per distinct IdEmpresa among the kept entries, so a
                // repeated company costs a single lookup.
                var dicEmpresas=new Dictionary<long, Empresa>();
                foreach (var unaAccion in res.Acciones)
                {
                    if (!dicEmpresas.ContainsKey(unaAccion.IdEmpresa))
                    {
                        dicEmpresas.Add(unaAccion.IdEmpresa, cEmpresa.EmpresaGet(unaAccion.IdEmpresa));
                    }
                }
                res.Empresas=dicEmpresas;
                return res;
            }
            catch (ArgumentNullException ex)
            {
                throw new Excepciones.PsigException(Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Error_ObtenerAccionesPorSesion), ex, (int)MENSAJES_CONTROLADOS.ArgumentNullException);
            }
            catch (Exception exgeneral)
            {
                throw new Excepciones.PsigException(Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Error_ObtenerAccionesPorSesion), exgeneral, (int)MENSAJES_CONTROLADOS.UnknownOrSpecificContext);
            }
        }

        /// <summary>
        /// Gives DoInsert the company-wide active count to compare with the session limit. The
        /// count is adjusted by how many sessions this user already has on this terminal in this
        /// company.
        /// </summary>
        public int SesionGetCantActive(long pIdUsuario, string pTerminalPsig)
        {
            int sesionesExcluyendoActuadorxSeven = mContexto.Sesion.
                                            Where(s => s.IdUsuario == pIdUsuario && s.TerminalPsig == pTerminalPsig
                                                && s.IdEmpresa == mIdEmpresaParaSesion).Count();

            // With n matching sessions: n = 0 returns the full count, and n from 1 to 8 returns
            // one less. n of 9, 18, 27 and so on returns the full count, and any other n above 9,
            // such as 10, returns one less.
            if (sesionesExcluyendoActuadorxSeven > 0)
            {
                if (sesionesExcluyendoActuadorxSeven < 9)
                {
                    return SesionGetCantActiveAuxiliar() - 1;
                }
                else if (sesionesExcluyendoActuadorxSeven % 9 == 0)
                {
                    return SesionGetCantActiveAuxiliar();
                }
                else
                {
                    return SesionGetCantActiveAuxiliar() - 1;
                }
            }
            else
            {
                return SesionGetCantActiveAuxiliar() ;
            }
        }

        /// <summary>
        /// Browser sessions count one each, while Psig sessions count once per distinct
        /// (TerminalPsig, IdUsuario) pair. Both exclude users whose UsuarioPsig is $ACTU or SYSTEM
        /// in any case. For example, two browser sessions plus three Psig sessions, two of them
        /// sharing terminal and user, give 2 + 2 = 4.
        /// </summary>
        private int SesionGetCantActiveAuxiliar()
        {
            var sesionesBrowser = mContexto.Sesion.Where(s => s.IdEmpresa == this.mIdEmpresaParaSesion
                                    && s.Usuario.UsuarioPsig.ToUpper() != "$ACTU"
                                    && s.Usuario.UsuarioPsig.ToUpper() != "SYSTEM"
                                    && s.TipoAcceso == "Browser").Count();

            var sesionesSistema = mContexto.Sesion.Where(s => s.IdEmpresa == this.mIdEmpresaParaSesion
                                  && s.TipoAcceso == "Psig"
                                  && s.Usuario.UsuarioPsig.ToUpper() != "$ACTU"
                                  && s.Usuario.UsuarioPsig.ToUpper() != "SYSTEM")
                                 .GroupBy(s => new { s.TerminalPsig, s.IdUsuario }).Count();

            return sesionesBrowser + sesionesSistema;
        }

        /// <summary>
        /// Creates a Psig session for the $ACTU user with the given public IP and returns its
        /// IdSesion. A missing $ACTU user raises LaApp_UsuarioActu.
        /// </summary>
        public long GetIdSesionParaActualizador(string pIp)
        {
            try
            {
                LoadAssemblyLock();

                DbTransaction DBTransaction = null;
                // Opens the connection and a transaction and makes the context use it. SaveChanges
                // in InsertAux then runs inside that transaction, and InsertAux's Commit ends it.
                UtilesConexion.OpenConnection(mContexto);
                UtilesConexion.BeginTransaction(mContexto, ref DBTransaction);
                mContexto.Database.UseTransaction(DBTransaction);
        
                if (string.IsNullOrEmpty(mConnectionString))
                {
                    throw new Exception("Connection String vacío o nulo del manejador permisos ");
                }

                if (string.IsNullOrEmpty(mFullClassNameMotorBD))
                {
                    throw new Exception("Lock Motor vacío o nulo del manejador permisos ");
                }

                var cUsuario = new ComponenteUsuario(mConnectionString, mFullClassNameMotorBD, mEsPsig6);
                var usuario = cUsuario.UsuarioGet("$ACTU");

                if (usuario != null)
                {
                    DateTime sesion = DateTime.Now;
                    // IdEmpresa and TerminalPsig are left unset. InsertAux replaces the
                    // FechaLogueo and UltimaAccion set here with a fresh DateTime.Now.
                    var sesionAInsertar = new Sesion
                    {
                        IdUsuario = usuario.IdUsuario,
                        Email = usuario.Email,
                        IpPublica = pIp,
                        FechaLogueo = sesion,
                        UltimaAccion = sesion,
                        TipoAcceso = "Psig"
                    };

                    Sesion sesionInsertada;
                    try
                    {
                        sesionInsertada = InsertAux(sesionAInsertar, DBTransaction);
                    }
                    catch (Exception exInsertarSesion)
                    {
                        throw new Exception("Intento insertar en tabla sesión y da error ", exInsertarSesion);
                    }

                    if (sesionInsertada == null)
                    {
                        throw new Exception("Intenté insertar enla tabla Sesión y me retornó null ");
                    }

                    return sesionInsertada.IdSesion;
                }
                else
                {
                    throw new Exception(ConstantesUsuario.GetDescripcion((int)SevenUtilidades.MENSAJES_USUARIO.LaApp_UsuarioActu));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion
        #region DoInsert
        /// <summary>
        /// Admits a new session only when the semaphore check passes and the company's
        /// active-session limit is not reached. InsertAux does the insert and the commit.
        /// </summary>
        protected override Sesion DoInsert(Sesion pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            LoadAssemblyLock();
            DbTransaction DBTransaction = null;
            try
            {
                // Opens the transaction through the ref parameter. DBTransaction stays null if
                // this fails before creating one, which is why the catch rolls back with a
                // null-conditional call.
                RetornoNegocio dataRetorno = ManejoSemaforo.PuedoTrabajarConSesion(mContexto, mAssemblyLock, ref DBTransaction);
                if (dataRetorno.Codigo == (int)MENSAJES_USUARIOS.OK)
                {
                    var xmlPm = new XMLPM(this.mContexto, this.mIdEmpresaParaSesion, this.mConnectionString);
                    // A limit of 0 means unlimited. Otherwise the adjusted count must be strictly
                    // below the limit: with a limit of 5, a count of 4 inserts and a count of 5
                    // throws the workStation PsigException.
                    if (xmlPm.CantidadSesionesActivas == 0 || this.SesionGetCantActive(pObjeto.IdUsuario,pObjeto.TerminalPsig) < xmlPm.CantidadSesionesActivas)
                    {
                        return InsertAux(pObjeto, DBTransaction);
                    }
                    else
                    {
                        throw new Excepciones.PsigException(ConstantesUsuario.GetDescripcion((int)MENSAJES_USUARIOS.workStation), (int)MENSAJES_USUARIOS.workStation);
                    }
                }
                else
                {
                    // Raises a semaphore refusal as a PsigException carrying the semaphore's own
                    // code and exception; the catch rolls back and rethrows it unchanged.
                    throw new Excepciones.PsigException(ConstantesUsuario.GetDescripcion(dataRetorno.Codigo), dataRetorno.ExcepcionPsig, dataRetorno.Codigo);
                }
            }
            catch (Exception ex)
            {
                DBTransaction?.Rollback();
                if (ex is Excepciones.PsigException)
                {
                    throw ex;
                }

                // Each matching test overwrites codeError, so the last match wins.
                // ObjectDisposedException derives from InvalidOperationException and therefore
                // ends up with the InvalidOperationException code.
                int codeError = (int)MENSAJES_CONTROLADOS.UnknownOrSpecificContext;
                if (ex is System.Data.Entity.Core.OptimisticConcurrencyException) { codeError = (int)MENSAJES_CONTROLADOS.OptimisticConcurrencyException; }
                if (ex is ArgumentNullException) { codeError = (int)MENSAJES_CONTROLADOS.ArgumentNullException; }
                if (ex is NotSupportedException) { codeError = (int)MENSAJES_CONTROLADOS.NotSupportedException; }
                if (ex is ObjectDisposedException) { codeError = (int)MENSAJES_CONTROLADOS.ObjectDisposedException; }
                if (ex is InvalidOperationException) { codeError = (int)MENSAJES_CONTROLADOS.InvalidOperationException; }

                throw new Excepciones.PsigException(string.Format(Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Error_Insert)
                                                , Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Nombre_Entidad)), ex, codeError);
            }
            finally
            {
                // Closes the connection on every path, including after a successful commit.
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Stamps FechaLogueo and UltimaAccion with the same DateTime.Now, saves, and commits
        /// dbTran. The caller must have opened dbTran on this context, and neither caller commits
        /// again.
        /// </summary>
        private Sesion InsertAux(Sesion pObjeto, DbTransaction dbTran)
        {
            try
            {
                pObjeto.FechaLogueo = DateTime.Now;
                pObjeto.UltimaAccion = pObjeto.FechaLogueo;
                var newEntity = mContexto.Sesion.Add(pObjeto);
                // Writes the row inside dbTran; it becomes permanent only at the Commit below.
                mContexto.SaveChanges();

                try
                {
                    dbTran.Commit();
                }
                catch (Exception exc)
                {
                    // Wraps a commit failure separately so it can be told apart from a SaveChanges
                    // failure.
                    throw new Exception("Di error en el commit insertando la sesión ", exc);
                }
                if (newEntity == null)
                {
                    throw new Exception("Sesion es null luego de hacer el insert");
                }
                else
                {
                    return newEntity;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
        #region DoUpdate
        /// <summary>
        /// Dispatches on the update constant; any other constant returns null without touching the
        /// database. The terminal and email handlers record their change under the program label
        /// passed here.
        /// </summary>
        protected override Sesion DoUpdate(Sesion pObjeto, string pContante, List<Tuple<String, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            switch (pContante)
            {
                case "ActualizarHoraUltimaAccion":
                    return this.SesionModificarHoraAccion(pObjeto, pValidaciones, pDiccionario, "Modificación Hora Acción Sesión");
                case "ActualizarEmail":
                    return this.SesionModificarEmail(pObjeto, pValidaciones, pDiccionario, "Modificación Email Sesión");
                case "ActualizarTerminal":
                    return this.SesionModificarTerminalPsig(pObjeto, pValidaciones, pDiccionario, "Actualizo terminal tarea luego de autenticar");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Refreshes UltimaAccion on the stored row from pObjeto while the session is still live. A
        /// missing or expired session adds a Sesion_Expirada validation instead of throwing.
        /// pObjeto is returned either way.
        /// </summary>
        private Sesion SesionModificarHoraAccion(Sesion pObjeto, List<Tuple<String, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            try
            {
                var sesion = this.SesionGet(pObjeto.IdSesion);
                if (sesion != null)
                {
                    int tiempoLogueado = this.TiempoLogueado();

                    // A refresh is allowed when the expiry check is off, when the window equals
                    // the no-check value, or when the window has not passed yet. With 30 minutes
                    // and a last action at 10:00, a call at 10:20 sees 10:30 > 10:20 and updates;
                    // at 10:40 it records Sesion_Expirada.
                    if (!mChecheoSiExpiro || tiempoLogueado == mTiempoLogueadoNoCheckeo ||
                        sesion.UltimaAccion.AddMinutes(tiempoLogueado) > DateTime.Now)
                    {
                        // SaveChanges persists the change on the tracked entity loaded by
                        // SesionGet. This path opens no transaction and takes no lock.
                        sesion.UltimaAccion = pObjeto.UltimaAccion;
                        try
                        {
                            mContexto.SaveChanges();
                        }
                        catch (Excepciones.PsigException exPsig)
                        {
                            throw new Excepciones.PsigException(Constantes.GetDescripcion(exPsig.Codigo), exPsig, exPsig.Codigo);
                        }
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion((int)MENSAJES_USUARIOS.Sesion_Expirada), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion((int)MENSAJES_USUARIOS.Sesion_Expirada), null));
                }
                return pObjeto;
            }
            catch (ArgumentNullException ex)
            {
                throw new Excepciones.PsigException(Constantes.GetDescripcion((int)MENSAJES_CONTROLADOS.ArgumentNullException), ex, (int)MENSAJES_CONTROLADOS.ArgumentNullException);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                int codeError = (int)MENSAJES_CONTROLADOS.OptimisticConcurrencyException;
                throw new Excepciones.PsigException(Constantes.GetDescripcion(codeError), ex, codeError);
            }
            catch (Excepciones.PsigException ex)
            {
                throw ex;
            }
            catch (Exception exgeneral)
            {
                throw new Excepciones.PsigException(Constantes.GetDescripcion((int)MENSAJES_CONTROLADOS.UnknownOrSpecificContext), exgeneral, (int)MENSAJES_CONTROLADOS.UnknownOrSpecificContext);
            }
        }

        /// <summary>
        /// Under a row lock on pObjeto.IdSesion, copies pObjeto.TerminalPsig into both TerminalPsig
        /// and InformacionTipoAcceso of the locked row. It then records the change for auditing and
        /// commits.
        /// </summary>
        private Sesion SesionModificarTerminalPsig(Sesion pObjeto, List<Tuple<String, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            LoadAssemblyLock();
            DbTransaction DBTransaction = null;
           
            // The connection and transaction are opened before the try, so the catch blocks roll
            // back this same transaction.
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref DBTransaction);

            Sesion objRes = null;
            try
            {
                mContexto.Database.UseTransaction(DBTransaction);

                int? cantIntentosParam = null;

                ComponenteParametroGlobalEmpresaUsuario c = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                // pObjeto must carry its Empresa with Instalacion loaded. The lock retry count
                // comes from the generic company's IntentosBloqueoRegistro and stays null when
                // that parameter is missing. A non-numeric value makes Convert.ToInt32 throw,
                // which ends in the general catch.
                ParametroGlobalEmpresaUsuario paramGlobal = c.ParametroGetPorNombre(pObjeto.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");

                if (paramGlobal != null)
                {
                    cantIntentosParam = Convert.ToInt32(paramGlobal.Valor);
                }

                // Locks the row by IdSesion and returns it through objRes; only an OK code lets
                // the change proceed.
                var retorno = ((IGestorMotor)mAssemblyLock).EjecutarSentenciaLock(mContexto,
                                                                                  new[] { "IdSesion" }
                                                                                , new object[] { pObjeto.IdSesion }
                                                                                , out objRes
                                                                                , cantIntentosParam
                                                                                , "");

                if (retorno.Codigo == (int)MENSAJES_USUARIOS.OK)
                {
                    // Attaching the locked row lets the context track the edits that follow.
                    mContexto.Sesion.Attach(objRes);
                    objRes.TerminalPsig = pObjeto.TerminalPsig;
                    objRes.InformacionTipoAcceso = pObjeto.TerminalPsig;

                    // Records the change in pDiccionario under pPrograma before saving;
                    // objRes.Usuario must be available at this point.
                    CargarDatosEntidadADiccionario(objRes, Metodos.Update, pDiccionario, pPrograma, objRes.Usuario.IdUsuario);

                    try
                    {
                        ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                    }
                    catch (Excepciones.PsigException exPsig)
                    {
                        throw new Excepciones.PsigException(Constantes.GetDescripcion(exPsig.Codigo), exPsig, exPsig.Codigo);
                    }

                    DBTransaction.Commit();
                }
                else
                {
                    // A failed lock is reported as a validation, not an exception, and nothing is
                    // committed; pObjeto is still returned.
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));
                }

                return pObjeto;
            }
            catch (ArgumentNullException ex)
            {
                string mensajeError = Constantes.GetDescripcion((int)MENSAJES_CONTROLADOS.ArgumentNullException);
                DBTransaction.Rollback();
                throw new Excepciones.PsigException(mensajeError, ex, (int)MENSAJES_CONTROLADOS.ArgumentNullException);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                int codeError = (int)MENSAJES_CONTROLADOS.OptimisticConcurrencyException;
                string mensajeError = Constantes.GetDescripcion(codeError);
                DBTransaction.Rollback();
                throw new Excepciones.PsigException(mensajeError, ex, codeError);
            }
            catch (Excepciones.PsigException ex)
            {
                DBTransaction.Rollback();
                throw ex;
            }
            catch (Exception exgeneral)
            {
                string mensajeError = Constantes.GetDescripcion((int)MENSAJES_CONTROLADOS.UnknownOrSpecificContext);
                DBTransaction.Rollback();
                throw new Excepciones.PsigException(mensajeError, exgeneral, (int)MENSAJES_CONTROLADOS.UnknownOrSpecificContext);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Follows the same locked-update sequence as SesionModificarTerminalPsig but changes only
        /// Email.
        /// </summary>
        private Sesion SesionModificarEmail(Sesion pObjeto, List<Tuple<String, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            LoadAssemblyLock();
            DbTransaction DBTransaction = null;

            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref DBTransaction);

            Sesion objRes = null;
            try
            {
                mContexto.Database.UseTransaction(DBTransaction);

                int? cantIntentosParam = null;

                ComponenteParametroGlobalEmpresaUsuario c = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                ParametroGlobalEmpresaUsuario paramGlobal = c.ParametroGetPorNombre(pObjeto.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");

                if (paramGlobal != null)
                {
                    cantIntentosParam = Convert.ToInt32(paramGlobal.Valor);
                }

                var retorno = ((IGestorMotor)mAssemblyLock).EjecutarSentenciaLock(mContexto,
                                                                                  new[] { "IdSesion" }
                                                                                , new object[] { pObjeto.IdSesion }
                                                                                , out objRes
                                                                                , cantIntentosParam
                                                                                , "");

                if (retorno.Codigo == (int)MENSAJES_USUARIOS.OK)
                {
                    mContexto.Sesion.Attach(objRes);
                    objRes.Email = pObjeto.Email;

                    CargarDatosEntidadADiccionario(objRes, Metodos.Update, pDiccionario, pPrograma, objRes.Usuario.IdUsuario);

                    try
                    {
                        ((IGestorMotor)mAssemblyLock).SaveChanges(mContexto);
                    }
                    catch (Excepciones.PsigException exPsig)
                    {
                        throw new Excepciones.PsigException(Constantes.GetDescripcion(exPsig.Codigo), exPsig, exPsig.Codigo);
                    } 

                    DBTransaction.Commit();
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));
                }

                return pObjeto;
            }
            catch (ArgumentNullException ex)
            {
                string mensajeError = Constantes.GetDescripcion((int)MENSAJES_CONTROLADOS.ArgumentNullException);
                DBTransaction.Rollback();
                throw new Excepciones.PsigException(mensajeError, ex, (int)MENSAJES_CONTROLADOS.ArgumentNullException);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                int codeError = (int)MENSAJES_CONTROLADOS.OptimisticConcurrencyException;
                string mensajeError = Constantes.GetDescripcion(codeError);
                DBTransaction.Rollback();
                throw new Excepciones.PsigException(mensajeError, ex, codeError);
            }
            catch (Excepciones.PsigException ex)
            {
                DBTransaction.Rollback();
                throw ex;
            }
            catch (Exception exgeneral)
            {
                string mensajeError = Constantes.GetDescripcion((int)MENSAJES_CONTROLADOS.UnknownOrSpecificContext);
                DBTransaction.Rollback();
                throw new Excepciones.PsigException(mensajeError, exgeneral, (int)MENSAJES_CONTROLADOS.UnknownOrSpecificContext);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }
        #endregion

        #region DoDelete y DoDeleteList

        protected override Sesion DoDelete(Sesion pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Archives each session into SesionHistorica field by field, keeping its IdSesion, and
        /// then removes it. A null or empty list returns at once without opening a connection.
        /// </summary>
        protected override List<Sesion> DoDeleteList(List<Sesion> pList, List<Tuple<String, Exception>> pValidaciones)
        {
            if (pList != null && pList.Count > 0)
            {
                LoadAssemblyLock();
                DbTransaction DBTransaction = null;
                try
                {
                    RetornoNegocio dataRetorno = ManejoSemaforo.PuedoTrabajarConSesion(mContexto, mAssemblyLock, ref DBTransaction);
                    if (dataRetorno.Codigo == (int)MENSAJES_USUARIOS.OK)
                    {
                        foreach (Sesion sesionSeleccionada in pList)
                        {
                            this.mContexto.SesionHistorica.Add(new SesionHistorica
                                {
                                    IdSesion = sesionSeleccionada.IdSesion,
                                    IdUsuario = sesionSeleccionada.IdUsuario,
                                    IdEmpresa = sesionSeleccionada.IdEmpresa,
                                    IpPublica = sesionSeleccionada.IpPublica,
                                    FechaLogueo = sesionSeleccionada.FechaLogueo,
                                    TerminalPsig = sesionSeleccionada.TerminalPsig,
                                    UltimaAccion = sesionSeleccionada.UltimaAccion,
                                    TipoAcceso = sesionSeleccionada.TipoAcceso,
                                    InformacionTipoAcceso = sesionSeleccionada.InformacionTipoAcceso,
                                    SistemaOperarivo = sesionSeleccionada.SistemaOperarivo,
                                    UserAgentJSON = sesionSeleccionada.UserAgentJSON,
                                    Email = sesionSeleccionada.Email
                                });
                            this.mContexto.Sesion.Remove(sesionSeleccionada);
                        }
                        // One SaveChanges writes all archive rows and removals together, and the
                        // commit makes them permanent as a unit.
                        this.mContexto.SaveChanges();

                        DBTransaction.Commit();

                    }
                    else
                    {
                        // When the semaphore refuses, nothing is deleted but the same list is
                        // still returned; the refusal shows only in pValidaciones.
                        var validaciones = new Tuple<String, Exception>(Constantes.GetDescripcion(dataRetorno.Codigo), dataRetorno.ExcepcionPsig);
                        pValidaciones.Add(validaciones);
                    }
                    return pList;
                }
                catch (Exception ex)
                {
                    // Uses the same error mapping as DoInsert, but reports Error_Delete.
                    DBTransaction?.Rollback();
                    if (ex is Excepciones.PsigException)
                    {
                        throw ex;
                    }

                    int codeError = (int)MENSAJES_CONTROLADOS.UnknownOrSpecificContext;
                    if (ex is System.Data.Entity.Core.OptimisticConcurrencyException) { codeError = (int)MENSAJES_CONTROLADOS.OptimisticConcurrencyException; }
                    if (ex is ArgumentNullException) { codeError = (int)MENSAJES_CONTROLADOS.ArgumentNullException; }
                    if (ex is NotSupportedException) { codeError = (int)MENSAJES_CONTROLADOS.NotSupportedException; }
                    if (ex is ObjectDisposedException) { codeError = (int)MENSAJES_CONTROLADOS.ObjectDisposedException; }
                    if (ex is InvalidOperationException) { codeError = (int)MENSAJES_CONTROLADOS.InvalidOperationException; }

                    throw new Excepciones.PsigException(string.Format(Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Error_Delete)
                                                    , Constantes.GetDescripcion((int)MENSAJES_USUARIOS.Nombre_Entidad)), ex, codeError);
                }
                finally
                {
                    mContexto.Database.Connection.Close();
                }
            }

            return pList;
        }
        #endregion

        /// <summary>
        /// Admits a user's login: an existing Psig session is refreshed in place; otherwise, or
        /// when it has expired, a new session is inserted for the construction company.
        /// pCantidadIntentos counts attempts across recursive calls. Starting from 0, the third
        /// failure ends the retries, so at most three refresh attempts run.
        /// </summary>
        internal RetornoAutenticacionMVC VerificarCantidadUsuarios(Usuario pUsuario, Sesion pSesion, string pPrograma, int pCantidadIntentos = 0)
        {
            var validaciones = new List<Tuple<String, Exception>>();
            bool puedo = false;
            try
            {
                // Only Psig sessions that still exist are refreshed. A Browser session or a null
                // pSesion goes straight to the purge and insert steps.
                if (pSesion != null && pSesion.TipoAcceso == "Psig")
                {
                    Sesion sesionaux = SesionGet(pSesion.IdSesion);
                    if (sesionaux != null)
                    {
                        // Turns off the expiry check for this refresh and every later one on this
                        // instance. SesionModificarHoraAccion then refuses only when the row is
                        // missing.
                        mChecheoSiExpiro = false;
                        // Detaches the copy just loaded so the context no longer tracks it.
                        this.Detach(sesionaux);

                        Update(pSesion, validaciones, "ActualizarHoraUltimaAccion");

                        // An empty validation list means the refresh succeeded, and puedo then
                        // keeps a new session from being inserted below.
                        if (validaciones.Count == 0)
                        {
                            puedo = true;
                        }
                        else
                        {
                            pCantidadIntentos++;
                            if (pCantidadIntentos >= 3)
                            {
                                // Attempts are counted 1, 2, 3; the third failed refresh returns a
                                // failure carrying the first validation message.
                                return new RetornoAutenticacionMVC(false, (int)SevenUtilidades.MENSAJES_USUARIO.LaSesionYaExplx, validaciones[0].Item1);
                            }
                            else
                            {
                                // The recursive call runs the whole method again, purge and insert
                                // included, and its result becomes this call's result.
                                return VerificarCantidadUsuarios(pUsuario, pSesion, pPrograma, pCantidadIntentos);
                            }
                        }
                    }
                }
            }
            catch (Excepciones.ConnectionPsigException pc)
            {
                throw pc;
            }
            catch (Excepciones.TransactionPsigException pt)
            {
                throw pt;
            }
            catch (Excepciones.PsigException ex)
            {
                // A LaSesionYaExpiró error is swallowed and puedo stays false, so the method goes
                // on to purge and insert a fresh session. Any other PsigException is retried
                // through ManejoExcepcionModificarUltimaHora.
                if (ex.Codigo != (int)SevenUtilidades.MENSAJES_USUARIO.LaSesionYaExpiró)
                {
                    return ManejoExcepcionModificarUltimaHora(pUsuario, pSesion, pPrograma, ref pCantidadIntentos, ex);
                }
            }
            catch (Exception exgeneral)
            {
                return ManejoExcepcionModificarUltimaHora(pUsuario, pSesion, pPrograma, ref pCantidadIntentos, exgeneral);
            }

            try
            {
                // Archives and removes expired sessions before inserting, so they no longer add to
                // the active count that DoInsert checks; failures here are ignored.
                var sesionesExpiradas = GetListSesionExpire();
                DeleteList(sesionesExpiradas, new List<Tuple<String, Exception>>(), "Desloguear Sesion", pUsuario.IdUsuario);
            }
            catch (Exception eaux)
            {
                
            }

            try
            {
                Sesion sesion = null;
                // Inserts only when there is a session and no refresh succeeded. The session takes
                // the user's id and email and the construction company.
                if (pSesion != null && !puedo)
                {
                    pSesion.IdUsuario = pUsuario.IdUsuario;
                    pSesion.Email = pUsuario.Email;
                    pSesion.IdEmpresa = this.mIdEmpresaParaSesion;
                    sesion = Insert(pSesion, validaciones, pPrograma, pUsuario.IdUsuario);
                }
                // sesion is null when a refresh succeeded or pSesion was null. Insert's
                // validations are not inspected, so success is reported whenever Insert does not
                // throw.
                return new RetornoAutenticacionMVC(true, (int)MENSAJES_USUARIOS.OK, sesion);
            }
            catch (Excepciones.PsigException ex)
            {
                throw ex;
            }
            catch (Exception exgeneral)
            {
                // Wraps unexpected errors with the GeneratedNotify code and keeps the original
                // message.
                throw new Excepciones.PsigException(exgeneral.Message, exgeneral, (int)MENSAJES_CONTROLADOS.GeneratedNotify);
            }

        }

        /// <summary>
        /// Counts the failed attempt through the ref parameter. At the third attempt the original
        /// exception is rethrown; before that, VerificarCantidadUsuarios runs again with the new
        /// count.
        /// </summary>
        private RetornoAutenticacionMVC ManejoExcepcionModificarUltimaHora(Usuario pUsuario, Sesion pSesion, string pPrograma, ref int pCantidadIntentos, Exception e)
        {
            pCantidadIntentos++;
            if (pCantidadIntentos >= 3)
            {
                throw e;
            }
            else
            {
                return VerificarCantidadUsuarios(pUsuario, pSesion, pPrograma, pCantidadIntentos);
            }
        }

        /// <summary>
        /// Reads every session row of all companies into memory and keeps those whose UltimaAccion
        /// plus the expiry minutes lies before now. With 30 minutes, a last action at 9:00 is
        /// expired at 9:31 but not at 9:29.
        /// </summary>
        public List<Sesion> GetListSesionExpire()
        {
            List<Sesion> lista = new List<Sesion>();
            var t = TiempoLogueado();
            // When the window equals the no-check value, the list comes back empty and nothing is
            // purged.
            if (t != mTiempoLogueadoNoCheckeo)
            {
                foreach (var sesion in mContexto.Sesion.ToList())
                {
                    if (sesion.UltimaAccion.AddMinutes(t) < DateTime.Now)
                    {
                        lista.Add(sesion);
                    }
                }
            }

            return lista;
        }

        /// <summary>
        /// Refreshes a browser session's last action to now. Returns an empty string on success, or
        /// the first validation message, such as Sesion_Expirada, on failure.
        /// </summary>
        public string VerificarSesionActiva(long pIdSesion)
        {
            var validaciones = new List<Tuple<String, Exception>>();

            // The hour-refresh handler uses only IdSesion and UltimaAccion from this stub; it
            // loads the stored row itself.
            Sesion sesion = new Sesion
            {
                IdSesion = pIdSesion,
                TipoAcceso = "Browser",
                UltimaAccion = DateTime.Now
            };

            Update(sesion, validaciones, "ActualizarHoraUltimaAccion");

            if (validaciones.Count == 0)
            {
                return "";
            }
            else
            {
                return validaciones[0].Item1;
            }
        }

        /// <summary>
        /// Minutes of inactivity after which a session counts as expired, read from
        /// MinutosExpiracionSesion for the construction company. A configured 0 becomes
        /// int.MaxValue. A missing or non-numeric value, or any exception while reading, falls back
        /// to 30. For example, "45" gives 45, "0" gives int.MaxValue and "abc" gives 30.
        /// </summary>
        public int TiempoLogueado()
        {
            ComponenteParametroGlobalEmpresaUsuario gp = null;
            try
            {
                // With mEsPsig6 set, the parameter component also receives the lock engine class
                // name and the Psig6 flag.
                if (mEsPsig6)
                {
                    gp = new ComponenteParametroGlobalEmpresaUsuario(this.mConnectionString, this.mFullClassNameMotorBD, this.mEsPsig6);
                }
                else
                {
                    gp = new ComponenteParametroGlobalEmpresaUsuario(this.mConnectionString);
                }
                ParametroGlobalEmpresaUsuario parametro = gp.ParametroGetPorNombre(this.mIdEmpresaParaSesion, "MinutosExpiracionSesion");
                int tiempo;
                if (parametro != null && int.TryParse(parametro.Valor, out tiempo))
                {
                    if (tiempo == 0)
                    {
                        return int.MaxValue;
                    }
                    return tiempo;
                }
            }
            catch (Exception exAux)
            {
            }
            finally
            {
                // Disposes the component on every path, including the fallback to 30.
                if (gp != null)
                {
                    gp.Dispose();
                }
            }

            return 30;
        }
    }
}
