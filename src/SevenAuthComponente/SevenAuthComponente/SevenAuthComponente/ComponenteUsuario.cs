/*
 * Authenticates users against the Usuario rows in mContexto, applies per-company lockout settings,
 * and keeps a per-user "CantidadLineas" setting as a history of rows. Normal users are checked by
 * comparing the encrypted input with the stored Password. The system user is checked by
 * GeneradorPassword.ValidoNumero against a numeric seed held in its Password, and a wrong attempt
 * returns a matrix built from a fresh or reused seed. Each attempt that changes
 * IntentosLoginRealizados or FechaUltimoIntento is saved through BeforeModificarUsuarioAutenticar,
 * which detaches the entity and passes it to UsuarioModificar and AfterUpdate. Successful logins
 * are handed to a ComponenteSesion picked by company, and its VerificarCantidadUsuarios produces
 * the final result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using PsigInterfaces;
using System.Data.Entity;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using SevenUtilidades;
using UtilesLogEntidad;

namespace SevenAuthComponente
{
    public partial class ComponenteUsuario : EntidadesBase<Usuario>, IDisposable
    {
        #region Usuarios
        /// <summary>
        /// Verifica si un usaurio existe
        /// </summary>
        /// <param name="pUsuario">Nombre del usuario a verificar</param>
        /// <returns>Indicador si el usuario existe</returns>
        public bool UsuarioExiste(string pUsuario)
        {
            // The connection is opened in its own try so that a failure can be rethrown with the
            // data source and database name appended, keeping the original inner exception and
            // code.
            try
            {
                UtilesConexion.OpenConnection(mContexto);
            }
            catch (ConnectionPsigException ex)
            {
                throw new ConnectionPsigException(ex.Message + Environment.NewLine + Constantes.GetDescripcion(107) + mContexto.Database.Connection.DataSource + Environment.NewLine + Constantes.GetDescripcion(108) + mContexto.Database.Connection.Database, ex.InnerException, ex.Codigo);
            }
            try
            {
                // Both sides are lowercased but only the input is trimmed, so a stored name with
                // surrounding spaces never matches. The result is true as soon as any row matches.
                return (from u in mContexto.Usuario where u.UsuarioPsig.ToLower() == pUsuario.ToLower().Trim() select u).FirstOrDefault() == null ? false : true;
            }
            catch (ArgumentNullException ex) { throw new PsigException(Constantes.GetDescripcion(ConstantesMensajes.UsuarioErrorVerificarExistenciaPsig), ex, 204); }
            catch (Exception e) { throw new PsigException(Constantes.GetDescripcion(ConstantesMensajes.UsuarioErrorVerificarExistenciaPsig), e, 200); }
        }

        /// <summary>
        /// A change is never written over an existing row: a new ConfiguracionUsuario row is added,
        /// and the newest VigenciaDesde counts as current. A row is added only when the user has
        /// none for this Parametro, or when the newest row's value differs as an integer.
        /// LoadAssemblyLock runs first because mAssemblyLock is used for SaveChanges.
        /// </summary>
        public void UsuarioConfiguracionCantidadLineasSet(ConfiguracionUsuario conf)
        {
            try
            {
                LoadAssemblyLock();
                Usuario u = UsuarioGet(conf.IdUsuario);
                // Takes only the newest row for this user and parameter, ordered by VigenciaDesde
                // descending.
                ConfiguracionUsuario resultado = (from co in mContexto.ConfiguracionUsuario where co.IdUsuario == conf.IdUsuario && co.Parametro.Equals(conf.Parametro) orderby co.VigenciaDesde descending select co).FirstOrDefault();
                if (resultado == null)
                {
                    ConfiguracionUsuario c = new ConfiguracionUsuario();
                    // The freshly built instance is replaced at once, so the caller's conf object
                    // itself is attached to the user and saved.
                    c = conf;
                    u.ConfiguracionUsuario.Add(c);
                    try
                    {
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex) { throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(ex.Codigo), ex, ex.Codigo); }
                }
                else
                {
                    // Values are compared after int.Parse, so "05" and "5" count as equal and
                    // nothing is added. A non-numeric value throws FormatException, which surfaces
                    // as PsigException code 200.
                    if (int.Parse(resultado.ValorParametro) != int.Parse(conf.ValorParametro))
                    {
                        ConfiguracionUsuario c = new ConfiguracionUsuario();
                        c = conf;
                        c.Usuario = u;
                        // In this branch the user's collection is created if it is null before the
                        // new row is added.
                        if (u.ConfiguracionUsuario == null)
                        {
                            u.ConfiguracionUsuario = new List<ConfiguracionUsuario>();
                        }

                        u.ConfiguracionUsuario.Add(c);
                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException ex) { throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(ex.Codigo), ex, ex.Codigo); }
                    }
                }
            }
            catch (PsigException ex) { throw ex; }
            catch (Exception e) { throw new PsigException(Constantes.GetDescripcion(ConstantesMensajes.UsuarioErrorAgregarConfiguracionPsig), e, 200); }
        }
        /// <summary>
        /// Dado un id de usuario
        /// </summary>
        public int UsuarioConfiguracionCantidadLineasGet(long id, long pIdEmpresaGenericaInstalacion)
        {
            // Returns the user's newest "CantidadLineas" value. When the user has no such row, it
            // falls back to the line count that ComponenteParametroGlobalEmpresaUsuario gives for
            // pIdEmpresaGenericaInstalacion.
            try
            {
                // One query checks whether a row exists, and a second one fetches the newest by
                // VigenciaDesde. A non-numeric ValorParametro ends as code 200.
                if ((from u in mContexto.ConfiguracionUsuario where u.IdUsuario == id && u.Parametro.Equals("CantidadLineas") select u).FirstOrDefault() != null)
                {
                    return int.Parse((from u in mContexto.ConfiguracionUsuario where u.IdUsuario == id && u.Parametro.Equals("CantidadLineas") orderby u.VigenciaDesde descending select u).Take(1).FirstOrDefault().ValorParametro.ToString());
                }
                else
                {
                    // Here the parameter component is always built from the connection string
                    // alone, without the mEsPsig6 variant used in UsuarioAutenticar.
                    ComponenteParametroGlobalEmpresaUsuario cParamGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                    return cParamGlobalEmpresaUsuario.GetCantidadLineasVisualizar(pIdEmpresaGenericaInstalacion);
                }
            }
            catch (ArgumentNullException ex) { throw new PsigException(Constantes.GetDescripcion(ConstantesMensajes.UsuarioErrorVerificarExistenciaPsig), ex, 204); }
            catch (Exception e) { throw new PsigException(Constantes.GetDescripcion(ConstantesMensajes.UsuarioErrorVerificarExistenciaPsig), e, 200); }
        }
        /// <summary>
        /// Obtiene la matriz del usuario system
        /// </summary>
        public int[,] DameMatrizSystem(string pPrograma)
        {
            // Fixed attempt threshold handed to GetMatrizAPartirSemilla to choose how the seed is
            // produced.
            int max = 3;
            List<Tuple<string, Exception>> lValidaciones;
            int[,] matriz;
            // Deadline one minute from now. The loop repeats while the last pass reported
            // validation entries and the deadline has not passed. If every save keeps reporting a
            // validation, the loop runs for about a minute and then returns the last matrix built.
            DateTime lHoraActual = DateTime.Now;
            lHoraActual = lHoraActual.Add(new TimeSpan(0, 1, 0));
            do
            {
                // A fresh list on each pass, so only the latest pass's validations decide whether
                // to retry.
                lValidaciones = new List<Tuple<string, Exception>>();
                Usuario usuario;
                try
                {
                    // The same connection-error enrichment as in UsuarioExiste is repeated on
                    // every pass.
                    UtilesConexion.OpenConnection(mContexto);
                }
                catch (ConnectionPsigException ex)
                {
                    throw new ConnectionPsigException(ex.Message + Environment.NewLine + Constantes.GetDescripcion(107) + mContexto.Database.Connection.DataSource + Environment.NewLine + Constantes.GetDescripcion(108) + mContexto.Database.Connection.Database, ex.InnerException, ex.Codigo);
                }
                // The stored name is uppercased before the comparison, so UsuarioSystem has to be
                // written in upper case to match.
                usuario = (from u in mContexto.Usuario where u.UsuarioPsig.ToUpper() == UsuarioSystem select u).FirstOrDefault();
                matriz = GetMatrizAPartirSemilla(max, usuario, lValidaciones, pPrograma);
            } while (lValidaciones.Count > 0 && DateTime.Now < lHoraActual);
            return matriz;

        }

        /// <summary>
        /// Chooses the seed from the failed-attempt count. Below pMaxCantidadIntentos it uses a
        /// date-based seed, and at exact multiples of it an hour-based seed, writing either one to
        /// Password as plain digits and saving. Any other count reuses the seed decrypted from
        /// Password and saves nothing. With a max of 3: counts 0, 1 and 2 use the date seed, counts
        /// 3, 6 and 9 use the hour seed, and counts 4, 5, 7 and 8 reuse the stored seed.
        /// </summary>
        private int[,] GetMatrizAPartirSemilla(int pMaxCantidadIntentos, Usuario pUsuario, List<Tuple<string, Exception>> pValidaciones, string pPrograma)
        {
            GeneradorPassword gPass = new GeneradorPassword();
            int[,] matriz;
            bool cambiaFechaUltimoIntento = true;
            if (pUsuario.IntentosLoginRealizados < pMaxCantidadIntentos)
            {
                int semilla = gPass.GetSemillaFecha();
                matriz = gPass.DameMatriz(semilla);                
                pUsuario.Password = semilla.ToString();
            }
            else if (pUsuario.IntentosLoginRealizados % pMaxCantidadIntentos == 0)
            {
                int semilla = gPass.GetSemillaHora();
                matriz = gPass.DameMatriz(semilla);
                pUsuario.Password = semilla.ToString();
            }
            else
            {
                int semilla = int.Parse(mEncriptar.Decrypt(pUsuario.Password));
                matriz = gPass.DameMatriz(semilla);

                
                // The seed is unchanged, so the save below is skipped and the stored Password
                // stays as it is.
                cambiaFechaUltimoIntento = false;
            }
            if (cambiaFechaUltimoIntento)
            {
                // The entity is detached from mContexto before it is handed to UsuarioModificar,
                // the same order used in BeforeModificarUsuarioAutenticar.
                mContexto.Entry(pUsuario).State = EntityState.Detached;
                List<ModificacionesEntidades> pModificaciones = new List<ModificacionesEntidades>();
                UsuarioModificar(pUsuario, pValidaciones, pModificaciones, pPrograma, false, true);
                // AfterUpdate receives the modification list that UsuarioModificar has just
                // filled.
                AfterUpdate(pUsuario, pModificaciones);
            }
            return matriz;
        }



        /// <summary>
        /// Verifica que la union de usuario y contraseña es una combinacion valida en PSIG
        /// </summary>
        /// <param name="pUsuario">Nombre de usuario</param>
        /// <param name="pPassword">Password aplicado al usuario</param>
        public bool UsuarioEsValido(string pUsuario, string pPassword)
        {

            // Only a check: unlike UsuarioAutenticar, this method never touches
            // IntentosLoginRealizados, FechaUltimoIntento or any session.
            Usuario lUsuario = null;
            try
            {
                lUsuario = (from u in mContexto.Usuario
                            where u.UsuarioPsig.ToLower() == pUsuario.ToLower().Trim()
                            select u).FirstOrDefault();

                if (lUsuario == null)
                    return false;
                // Users for whom SoyUsuarioActu is true are always rejected here, whatever the
                // password.
                if (SoyUsuarioActu(lUsuario))
                {
                    return false;
                }
                // The input is encrypted and compared with the stored value, so stored passwords
                // must already be in that same encrypted form.
                string encriptado = mEncriptar.Encrypt(pPassword);
                if (SoyUsuarioSystem(lUsuario))
                {
                    // For the system user, Password decrypts to an integer seed. The input must
                    // parse as an int and pass ValidoNumero against that seed, and a non-numeric
                    // input returns false.
                    int semilla = int.Parse(mEncriptar.Decrypt(lUsuario.Password));
                    int entrada;
                    if (int.TryParse(pPassword, out entrada))
                    {
                        GeneradorPassword gPass = new GeneradorPassword();
                        if (gPass.ValidoNumero(entrada, semilla))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }

                }
                else if (lUsuario.Password != encriptado)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (PsigException ex) { throw ex; }
            catch (ArgumentNullException ex) { throw new PsigException(Constantes.GetDescripcion(ConstantesMensajes.UsuarioErrorAutenticarPsig), ex, 204); }
            catch (Exception e) { throw new PsigException(Constantes.GetDescripcion(ConstantesMensajes.UsuarioErrorAutenticarPsig), e, 200); }
        }

        /// <summary>
        /// Devuelve la información del usuario, validando los parámetros
        /// </summary>
        /// <param name="pUsuario">Usuario a obtener</param>
        /// <param name="pPassword">Password del usuario</param>
        /// <param name="pIdEmpresaSesion">Parámetro para cuando se cambia de usuarios, para mantener la misma empresa</param>
        /// <param name="pPrograma">Programa que realiza la operación</param>
        public TipoRetornoNegocio.RetornoAutenticacionMVC UsuarioAutenticar(string pUsuario, string pPassword, long pIdEmpresaSesion, string pPrograma, Sesion pSesion = null)
        {
            // The lockout state starts disabled. It is switched on only when the company
            // parameters below are found, and it stays disabled for the system user.
            Usuario lUsuario = null;
            bool lEsCantidadIntentos = false;
            bool lEsBlockeo = false;
            int lCantidadIntentos = 0;
            int lMinutosBlockeo = 0;
            try
            {
                lUsuario = (from u in mContexto.Usuario where u.UsuarioPsig.ToLower() == pUsuario.ToLower().Trim() select u).FirstOrDefault();

                if (lUsuario == null)
                    return new TipoRetornoNegocio.RetornoAutenticacionMVC(false, ConstantesMensajes.UsuarioErrorInicio);

                if (SoyUsuarioActu(lUsuario))
                {
                    return new TipoRetornoNegocio.RetornoAutenticacionMVC(false, ConstantesMensajes.UsuarioErrorInicio);
                }
                // Lockout settings are read for the company pIdEmpresaSesion, using the PSIG6
                // constructor when mEsPsig6 is set.
                if (!SoyUsuarioSystem(lUsuario))
                {
                    ComponenteParametroGlobalEmpresaUsuario cParamGlobalEmpresaUsuario;
                    if (mEsPsig6)
                    {
                        cParamGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString, mFullClassNameMotorBD, mEsPsig6);

                    }
                    else
                    {
                        cParamGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                    }
                    // Errors while reading or parsing are swallowed. Because the flag is set
                    // before int.Parse, a non-numeric Valor leaves lEsCantidadIntentos true with
                    // lCantidadIntentos at 0. Values below 1, such as "0" or "-2", become 3.
                    try
                    {
                        ParametroGlobalEmpresaUsuario pCantidadIntentos = cParamGlobalEmpresaUsuario.ParametroGetPorNombre(pIdEmpresaSesion, "IntentosLoginPosibles");
                        if (pCantidadIntentos != null)
                        {
                            lEsCantidadIntentos = true;
                            lCantidadIntentos = int.Parse(pCantidadIntentos.Valor);
                            if (lCantidadIntentos < 1)
                            {
                                lCantidadIntentos = 3;// Definido en caliente
                            }
                        }
                    }
                    catch
                    {

                    }
                    try
                    {
                        // There is no range check on the minutes. With 0, the lock window ends at
                        // the last attempt time, so the lock branch below never refuses.
                        ParametroGlobalEmpresaUsuario pMinutosBlockeo = cParamGlobalEmpresaUsuario.ParametroGetPorNombre(pIdEmpresaSesion, "MinutosBlockeoLoginError");
                        if (pMinutosBlockeo != null)
                        {
                            lEsBlockeo = true;
                            lMinutosBlockeo = int.Parse(pMinutosBlockeo.Valor);
                        }
                    }
                    catch
                    {

                    }
                }
                else
                {
                    // For the system user the count limit stays disabled, so the lockout branch is
                    // never taken. The 3 is only passed on to
                    // ContraseñaIncorrectaSystemAutenticar.
                    lEsCantidadIntentos = false;
                    lCantidadIntentos = 3;// Definido en caliente
                    lEsBlockeo = false;
                    lMinutosBlockeo = 0;
                }
                List<Tuple<string, Exception>> pValidaciones = new List<Tuple<string, Exception>>();
                // A user with no recorded last attempt is treated as if the last attempt were now.
                DateTime LHoraInterIntentos = lUsuario.FechaUltimoIntento ?? DateTime.Now;
                string encriptado = mEncriptar.Encrypt(pPassword);
                // Example with IntentosLoginPosibles 3 and MinutosBlockeoLoginError 10, for a user
                // with 3 failures, the last at 10:00. At 10:05 every attempt is refused, and a
                // wrong one moves FechaUltimoIntento to 10:05, extending the lock to 10:15. At
                // 10:16 a wrong password resets the count to 1, and a correct one proceeds to
                // login.
                if (lEsCantidadIntentos && lUsuario.IntentosLoginRealizados >= lCantidadIntentos)//Pregunto si esta habilitado el Parámetro de Cantidad de Intentos y he superado superado Intentos 
                {
                    var lHoraActualMasUnosMinutosDeUsuario = LHoraInterIntentos.Add(new TimeSpan(0, lMinutosBlockeo, 0));// la hora del úlplltimo intento mas la cantidad de minutos

                    //Hora de sistema mas los X minutos de bloquedo

                    if (lEsBlockeo && DateTime.Now < lHoraActualMasUnosMinutosDeUsuario)//Pregunto si esta habilitado el parámetro de bloqueo y  si la hora de este intento ,es menor a el ultimo.
                    {
                        // Only a wrong password restarts the window. A correct password during the
                        // lock is refused without saving anything.
                        if (lUsuario.Password != encriptado)
                        {
                            lUsuario.FechaUltimoIntento = DateTime.Now;
                            BeforeModificarUsuarioAutenticar(lUsuario, pValidaciones, pPrograma);
                        }
                        return new TipoRetornoNegocio.RetornoAutenticacionMVC(false, ConstantesMensajes.ErrorCantidadMaximaUltimoIntento);
                    }
                    else//Hizo todos lo Intetos posibles o ya paso la hora
                    {


                        if (lUsuario.Password != encriptado)
                        {
                            // The count is set to 1 rather than incremented, so this failure
                            // starts a new round of attempts.
                            lUsuario.IntentosLoginRealizados = 1;
                            lUsuario.FechaUltimoIntento = DateTime.Now;
                            BeforeModificarUsuarioAutenticar(lUsuario, pValidaciones, pPrograma);
                            return new TipoRetornoNegocio.RetornoAutenticacionMVC(false, ConstantesMensajes.UsuarioErrorInicio);
                        }
                        else if (lUsuario.EstadoRegistracion != (short)UsuarioEstadoRegistracion.Completado)
                        {
                            // A correct password with an incomplete registration is refused
                            // without changing the counters.
                            return new TipoRetornoNegocio.RetornoAutenticacionMVC(false, ConstantesMensajes.UsuarioPendienteErrorInicio);
                        }
                        else
                        {
                            return ContraseñaCorrectaAutenticar(lUsuario, pValidaciones, pSesion, pPrograma);
                        }
                    }
                }
                else//Esta Deshabilitado el Parámetro de Cantidad de Intentos o no he superado Intentos 
                {
                    //Evaluo si es el Usuario Sysyem
                    if (SoyUsuarioSystem(lUsuario))
                    {
                        // Same seed check as UsuarioEsValido. Any failure here goes through
                        // ContraseñaIncorrectaSystemAutenticar, which increments the count and
                        // returns a new matrix.
                        int semilla = int.Parse(mEncriptar.Decrypt(lUsuario.Password));
                        int entrada;
                        if (int.TryParse(pPassword, out entrada))
                        {
                            GeneradorPassword gPass = new GeneradorPassword();
                            if (gPass.ValidoNumero(entrada, semilla))
                            {
                                return ContraseñaCorrectaAutenticar(lUsuario, pValidaciones, pSesion, pPrograma);

                            }
                            else
                            {
                                return ContraseñaIncorrectaSystemAutenticar(lUsuario, pValidaciones, lCantidadIntentos, pPrograma);
                            }
                        }
                        else
                        {
                            return ContraseñaIncorrectaSystemAutenticar(lUsuario, pValidaciones, lCantidadIntentos, pPrograma);
                        }
                    }
                    else if (lUsuario.Password != encriptado)
                    {
                        // A wrong password for a normal user increments the count and stamps the
                        // time (see ContraseñaIncorrectaAutenticar).
                        return ContraseñaIncorrectaAutenticar(lUsuario, pValidaciones, pPrograma);

                    }
                    else if (lUsuario.EstadoRegistracion != (short)UsuarioEstadoRegistracion.Completado)
                    {
                        // The entity is marked Modified before the pending-registration refusal is
                        // returned.
                        mContexto.Entry(lUsuario).State = EntityState.Modified;
                        return new TipoRetornoNegocio.RetornoAutenticacionMVC(false, ConstantesMensajes.UsuarioPendienteErrorInicio);
                    }
                    else
                    {
                        return ContraseñaCorrectaAutenticar(lUsuario, pValidaciones, pSesion, pPrograma);

                    }
                }
            }
            catch (PsigException ex) { throw ex; }
            catch (ArgumentNullException ex) { throw new PsigException(Constantes.GetDescripcion(ConstantesMensajes.UsuarioErrorAutenticarPsig), ex, 204); }
            catch (Exception e) { throw new PsigException(Constantes.GetDescripcion(ConstantesMensajes.UsuarioErrorAutenticarPsig), e, 200); }
        }
        /// <summary>
        /// Devuelve la información del usuario, validando los parámetros
        /// </summary>
        /// <param name="pUsuario">Usuario a obtener</param>
        /// <param name="pIdEmpresaSesion">Parámetro para cuando se cambia de usuarios, para mantener la misma empresa</param>
        /// <param name="pPrograma">Programa que realiza la operación</param>
        public TipoRetornoNegocio.RetornoAutenticacionMVC  InsertarSesionPorCambioDeEmpresaAngular(string pUsuario, long pIdEmpresaSesion, string pPrograma, Sesion pSesion)
        {
            // Applies the same lookup, lockout parameters and registration checks as
            // UsuarioAutenticar, but takes no password. It never compares a password and never
            // updates the attempt counters. Every branch that is neither locked nor pending goes
            // to ContraseñaCorrectaPorCambioDeEmpresaAngular with the requested pIdEmpresaSesion.
            Usuario lUsuario = null;
            bool lEsCantidadIntentos = false;
            bool lEsBlockeo = false;
            int lCantidadIntentos = 0;
            int lMinutosBlockeo = 0;
            try
            {
                lUsuario = (from u in mContexto.Usuario where u.UsuarioPsig.ToLower() == pUsuario.ToLower().Trim() select u).FirstOrDefault();

                if (lUsuario == null)
                    return new TipoRetornoNegocio.RetornoAutenticacionMVC(false, ConstantesMensajes.UsuarioErrorInicio);

                if (SoyUsuarioActu(lUsuario))
                {
                    return new TipoRetornoNegocio.RetornoAutenticacionMVC(false, ConstantesMensajes.UsuarioErrorInicio);
                }
                if (!SoyUsuarioSystem(lUsuario))
                {
                    ComponenteParametroGlobalEmpresaUsuario cParamGlobalEmpresaUsuario;
                    if (mEsPsig6)
                    {
                        cParamGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString, mFullClassNameMotorBD, mEsPsig6);

                    }
                    else
                    {
                        cParamGlobalEmpresaUsuario = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                    }
                    try
                    {
                        ParametroGlobalEmpresaUsuario pCantidadIntentos = cParamGlobalEmpresaUsuario.ParametroGetPorNombre(pIdEmpresaSesion, "IntentosLoginPosibles");
                        if (pCantidadIntentos != null)
                        {
                            lEsCantidadIntentos = true;
                            lCantidadIntentos = int.Parse(pCantidadIntentos.Valor);
                            if (lCantidadIntentos < 1)
                            {
                                lCantidadIntentos = 3;// Definido en caliente
                            }
                        }
                    }
                    catch
                    {

                    }
                    try
                    {
                        ParametroGlobalEmpresaUsuario pMinutosBlockeo = cParamGlobalEmpresaUsuario.ParametroGetPorNombre(pIdEmpresaSesion, "MinutosBlockeoLoginError");
                        if (pMinutosBlockeo != null)
                        {
                            lEsBlockeo = true;
                            lMinutosBlockeo = int.Parse(pMinutosBlockeo.Valor);
                        }
                    }
                    catch
                    {

                    }
                }
                else
                {
                    lEsCantidadIntentos = false;
                    lCantidadIntentos = 3;// Definido en caliente
                    lEsBlockeo = false;
                    lMinutosBlockeo = 0;
                }
                List<Tuple<string, Exception>> pValidaciones = new List<Tuple<string, Exception>>();
                DateTime LHoraInterIntentos = lUsuario.FechaUltimoIntento ?? DateTime.Now;
                if (lEsCantidadIntentos && lUsuario.IntentosLoginRealizados >= lCantidadIntentos)//Pregunto si esta habilitado el Parámetro de Cantidad de Intentos y he superado superado Intentos 
                {
                    var lHoraActualMasUnosMinutosDeUsuario = LHoraInterIntentos.Add(new TimeSpan(0, lMinutosBlockeo, 0));// la hora del úlplltimo intento mas la cantidad de minutos

                    //Hora de sistema mas los X minutos de bloquedo

                    if (lEsBlockeo && DateTime.Now < lHoraActualMasUnosMinutosDeUsuario)//Pregunto si esta habilitado el parámetro de bloqueo y  si la hora de este intento ,es menor a el ultimo.
                    {
                        // Inside the lock window the refusal is returned without writing anything.
                        return new TipoRetornoNegocio.RetornoAutenticacionMVC(false, ConstantesMensajes.ErrorCantidadMaximaUltimoIntento);
                    }
                    else//Hizo todos lo Intetos posibles o ya paso la hora
                    {
                        if (lUsuario.EstadoRegistracion != (short)UsuarioEstadoRegistracion.Completado)
                        {
                            return new TipoRetornoNegocio.RetornoAutenticacionMVC(false, ConstantesMensajes.UsuarioPendienteErrorInicio);
                        }
                        else
                        {
                            return ContraseñaCorrectaPorCambioDeEmpresaAngular(lUsuario, pIdEmpresaSesion, pValidaciones, pSesion, pPrograma);
                        }
                    }
                }
                else//Esta Deshabilitado el Parámetro de Cantidad de Intentos o no he superado Intentos 
                {
                    //Evaluo si es el Usuario Sysyem
                    if (SoyUsuarioSystem(lUsuario))
                    {
                        // The system user skips the registration-state check and always continues
                        // to the session.
                        return ContraseñaCorrectaPorCambioDeEmpresaAngular(lUsuario, pIdEmpresaSesion, pValidaciones, pSesion, pPrograma);   
                    }
                    else if (lUsuario.EstadoRegistracion != (short)UsuarioEstadoRegistracion.Completado)
                    {
                        mContexto.Entry(lUsuario).State = EntityState.Modified;
                        return new TipoRetornoNegocio.RetornoAutenticacionMVC(false, ConstantesMensajes.UsuarioPendienteErrorInicio);
                    }
                    else
                    {
                        return ContraseñaCorrectaPorCambioDeEmpresaAngular(lUsuario, pIdEmpresaSesion, pValidaciones, pSesion, pPrograma);
                    }
                }
            }
            catch (PsigException ex) { throw ex; }
            catch (ArgumentNullException ex) { throw new PsigException(Constantes.GetDescripcion(ConstantesMensajes.UsuarioErrorAutenticarPsig), ex, 204); }
            catch (Exception e) { throw new PsigException(Constantes.GetDescripcion(ConstantesMensajes.UsuarioErrorAutenticarPsig), e, 200); }
        }
        /// <summary>
        ///Se utiliza cuando hay un cambio de empresa en PSIG Angular. Luego de ingresar de nuevo la contraseña
        /// </summary>
        private  TipoRetornoNegocio.RetornoAutenticacionMVC  ContraseñaCorrectaPorCambioDeEmpresaAngular(Usuario pUsuario, long pIdEmpresaSesion,List<Tuple<string, Exception>> pValidaciones, Sesion pSesion, string pPrograma)
        {
            // The session is built for the requested company rather than one derived from the
            // user's companies, and the attempt counters are left as they are. It shares this
            // component's Notificacion.
            ComponenteSesion cSesion = CreateComponenteSesion(pIdEmpresaSesion);
            cSesion.Notificacion = this.Notificacion;
            return cSesion.VerificarCantidadUsuarios(pUsuario, pSesion, pPrograma, 0);
        }

        private TipoRetornoNegocio.RetornoAutenticacionMVC ContraseñaIncorrectaSystemAutenticar(Usuario pUsuario,List<Tuple<string, Exception>> pValidaciones, int pMaxCantidadIntentos, string pPrograma) 
        {
            // The count is incremented and saved first, then DameMatrizSystem queries the system
            // user again. Once the incremented count is stored, it decides the seed: going from 2
            // to 3 failures gives 3 % 3 == 0, so a new hour-based seed; going from 3 to 4 reuses
            // the stored seed.
            TipoRetornoNegocio.RetornoAutenticacionMVC resultadoRetorno = ContraseñaIncorrectaAutenticar(pUsuario, pValidaciones, pPrograma);
            resultadoRetorno.Matriz = DameMatrizSystem(pPrograma);


            return resultadoRetorno;

        }
        /// <summary>
        /// Se utiliza cuando PSIG es Angular y la contraseña es correcta. Se utiliza en UsuarioAutenticar
        /// </summary>
        private TipoRetornoNegocio.RetornoAutenticacionMVC ContraseñaCorrectaAutenticar(Usuario pUsuario, List<Tuple<string, Exception>> pValidaciones, Sesion pSesion, string pPrograma)
        {
            // A correct password clears the failure count and the last-attempt date, and that is
            // saved before any session work.
            pUsuario.IntentosLoginRealizados = 0;
            pUsuario.FechaUltimoIntento = null;
            BeforeModificarUsuarioAutenticar(pUsuario, pValidaciones, pPrograma);

            List<EmpresaUsuario> lEmpresasUsuarioHabiles = this.UsuarioGetEmpresaUsuario(pUsuario.IdUsuario).ToList();
            // The login goes to a session only if the user has at least one enabled company, is
            // the system user, or has one of the two Dynamic_Quote roles. Otherwise it returns
            // success with code 0 and creates no session.
            if (lEmpresasUsuarioHabiles.Count > 0 || SoyUsuarioSystem(pUsuario) || pUsuario.Rol == (short)Rol.Dynamic_QuoteConsumer || pUsuario.Rol == (short)Rol.Dynamic_QuoteProcessor)
            {
                Empresa EmpresaHabil = null;

                

               if (!SoyUsuarioSystem(pUsuario))
               {
                  // Prefers the company flagged EmpresaPrincipal and falls back to the first
                  // enabled one. For the system user, the first company ordered by Descripcion is
                  // used instead.
                  EmpresaHabil = lEmpresasUsuarioHabiles.Where(e => e.EmpresaPrincipal).Select(e => e.Empresa).FirstOrDefault();
                  if (EmpresaHabil == null)
                  {
                      EmpresaHabil = lEmpresasUsuarioHabiles.Select(e => e.Empresa).FirstOrDefault();
                  }
               }
               else
               {
                  EmpresaHabil = this.UsuarioGetEmpresas(pUsuario.IdUsuario).OrderBy(e => e.Descripcion).Distinct().FirstOrDefault();
               }

                ComponenteSesion cSesion = null;
                if (EmpresaHabil != null)
                {
                    cSesion = this.CreateComponenteSesion(EmpresaHabil.Instalacion.IdEmpresaGenerica);
                }
                else
                {
                    // When no company was found, as for the Dynamic_Quote roles, the session uses
                    // the generic company of the first installation. If there are no
                    // installations, this fails and ends as PsigException code 200.
                    ComponenteInstalacion cInstalacion = new ComponenteInstalacion(mConnectionString);
                    cSesion = this.CreateComponenteSesion(cInstalacion.InstalacionGetAll().FirstOrDefault().IdEmpresaGenerica);
                }
                cSesion.Notificacion = this.Notificacion;
                return cSesion.VerificarCantidadUsuarios(pUsuario, pSesion, pPrograma, 0);
            }

            return new TipoRetornoNegocio.RetornoAutenticacionMVC(true, 0);
        }

        /// <summary>
        /// Picks the ComponenteSesion constructor by mEsPsig6. Only the PSIG6 variant passes
        /// mFullClassNameMotorBD.
        /// </summary>
        private ComponenteSesion CreateComponenteSesion(long pIdEmpresaSesion)
        {
            ComponenteSesion lCSesion = null;
            if (this.mEsPsig6)
            {
                lCSesion = new ComponenteSesion(this.mConnectionString, this.mFullClassNameMotorBD, pIdEmpresaSesion, this.mEsPsig6);

            }
            else
            {
                lCSesion = new ComponenteSesion(this.mConnectionString, pIdEmpresaSesion, this.mEsPsig6);
            }
            return lCSesion;
        }



        /// <summary>
        /// Increments the failure count by one (2 becomes 3) and stamps the current time, so the
        /// lockout check on the next attempt measures from this moment.
        /// </summary>
        private TipoRetornoNegocio.RetornoAutenticacionMVC ContraseñaIncorrectaAutenticar(Usuario pUsuario, List<Tuple<string, Exception>> pValidaciones, string pPrograma) 
        {
            pUsuario.IntentosLoginRealizados++;
            pUsuario.FechaUltimoIntento = DateTime.Now;
            BeforeModificarUsuarioAutenticar(pUsuario, pValidaciones, pPrograma);
            return new TipoRetornoNegocio.RetornoAutenticacionMVC(false, ConstantesMensajes.UsuarioErrorInicio);
        }

        /// <summary>
        /// Password is replaced by its decrypted form before UsuarioModificar is called, matching
        /// GetMatrizAPartirSemilla, which also passes a plain seed. The connection is closed and
        /// the entity detached from mContexto first, and AfterUpdate then receives the modification
        /// list that UsuarioModificar fills.
        /// </summary>
        private void BeforeModificarUsuarioAutenticar(Usuario pUsuario, List<Tuple<string, Exception>> pValidaciones, string pPrograma)
        {
            pUsuario.Password = mEncriptar.Decrypt(pUsuario.Password);
            mContexto.Database.Connection.Close();
            mContexto.Entry(pUsuario).State = EntityState.Detached;
            List<ModificacionesEntidades> pModificaciones = new List<ModificacionesEntidades>();
            UsuarioModificar(pUsuario, pValidaciones, pModificaciones, pPrograma, false, true);
            AfterUpdate(pUsuario, pModificaciones);
        }
        #endregion
    }

}
