/*
 * Manages user accounts in the partial ComponenteUsuario class. It creates users under per-company
 * locks inside a database transaction, changes and resets passwords, sends activation,
 * notification and recovery mails, and updates theme and culture. Inserts enter through DoInsert,
 * which normalizes the user, calls UsuarioAgregar and then mails the user; updates enter through
 * DoUpdate, which dispatches on a string key. The methods share the EF context mContexto and its
 * connection, and locked reads and saves go through mAssemblyLock, which LoadAssemblyLock must
 * load first. Failures are reported in two ways: message tuples appended to the caller's
 * pValidaciones list, and PeltezoException values carrying a numeric code.
 */
using GenericClases;
using Recursos;
using SevenAuthComponente.Utiles;
using SevenDatos;
using SevenUtilidades;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Resources;
using UtilesGenerales;
using UtilesGenerales.Excepciones;

namespace SevenAuthComponente
{
    public partial class ComponenteUsuario : EntidadesBase<Usuario>, IDisposable
    {
        /// <summary>
        /// Creates the user inside a transaction after taking a lock on every company in
        /// pUsuario.EmpresaUsuario. Business refusals (an invalid email, an existing user or a lock
        /// conflict) are added to pValidaciones, and the user is returned unsaved. Unexpected
        /// failures roll back and throw. The finally block releases the company locks and closes
        /// the connection on every exit, the early return included.
        /// </summary>
        private Usuario UsuarioAgregar(Usuario pUsuario, List<Tuple<string, Exception>> pValidaciones)
        {            
            // Stays null until BeginTransaction runs, so the catch rolls back only when a
            // transaction was actually opened.
            DbTransaction transaction = null;
            // Holds the companies whose lock was already taken; on a conflict or failure partway
            // through the loop, exactly these are released before leaving.
            List<Empresa> mListEmpget = new List<Empresa>();
            // Set by the catch or by a failed release in finally. When it is non-null, finally
            // throws it, so it replaces whatever exception was in flight.
            PeltezoException excepcionOperaciones = null;

            // Holds one flag per company, in EmpresaUsuario order, passed to the lock release in
            // finally. The flags stay false until the transaction is opened and are then all set
            // true, so the release can tell whether the insert stage was reached. Reading Count
            // requires pUsuario and its EmpresaUsuario to be non-null here.
            bool[] ocurrioProcedimientoUsuario = new bool[pUsuario.EmpresaUsuario.Count];

            try
            {
                // Se carga el ensablado donde esta el componente encargado de la semaforizacion para verificar si se puede hacer la Explotacion.
                LoadAssemblyLock();
                
                // Checks the email format first and then that the user name is free; either
                // failure only adds message 13 or 312 and falls through to return pUsuario.
                if (Correo.IsValidEmail(pUsuario.Email))
                {
                    if (!UsuarioExiste(pUsuario.UsuarioPsig))
                    {
                        if (pUsuario != null)
                        {
                            // Takes the lock of each company in turn. For example, with three
                            // companies where the second reports a conflict, the first one's lock
                            // is released, the conflict text is added to pValidaciones and the
                            // method returns without opening a transaction.
                            foreach (EmpresaUsuario item in pUsuario.EmpresaUsuario)
                            {
                                //Obtiene la Empresa de la BD.
                                Empresa lEmpresa = mContexto.Empresa.Where(e => e.IdEmpresa == item.IdEmpresa).FirstOrDefault();
                                try
                                {
                                    // A non-blank result is the description of a conflicting lock;
                                    // a blank result means the lock was granted for the current
                                    // Usuario.IdUsuario.
                                    string mEmpresaDescripcionConflicto = ManejoSemaforo.PuedoExplotar(lEmpresa, mContexto, Usuario.IdUsuario, mAssemblyLock);
                                    if (!string.IsNullOrWhiteSpace(mEmpresaDescripcionConflicto))
                                    {
                                        pValidaciones.Add(new Tuple<string, Exception>(mEmpresaDescripcionConflicto, null));
                                        foreach (Empresa tomada in mListEmpget)
                                            ManejoSemaforo.BorrarSemaforoExplotacion(tomada, mContexto, mAssemblyLock, pValidaciones, true, null, tomada.TrabajaEnSeven, mConnectionString);
                                        return pUsuario;
                                    }

                                    // Detaching stops the context from tracking the company, so
                                    // the later SaveChanges for the new user does not also write
                                    // it.
                                    mContexto.Entry(lEmpresa).State = System.Data.Entity.EntityState.Detached;
                                }
                                catch (Exception ex)
                                {
                                    // A failure while locking releases what was already taken,
                                    // then reports code 105 with the cause as the inner exception.
                                    foreach (Empresa tomada in mListEmpget)
                                        ManejoSemaforo.BorrarSemaforoExplotacion(tomada, mContexto, mAssemblyLock, pValidaciones, true, null, tomada.TrabajaEnSeven, mConnectionString);
                                    throw new PeltezoException(ConstantesUsuario.GetDescripcion(105), ex, 105);
                                }

                                // Added only after its lock succeeded, so the release lists above
                                // never include the company that failed.
                                mListEmpget.Add(lEmpresa);
                            }
                        }
                        else
                        {
                            throw new PeltezoException(ConstantesUsuario.GetDescripcion(105), 105);
                        }
                        
                        // Opens the connection and starts the transaction only once every lock is
                        // held, so no write happens for a user whose companies could not be
                        // locked.
                        UtilesConexion.OpenConnection(mContexto);
                        UtilesConexion.BeginTransaction(mContexto, ref transaction);

                        // From here on, the release in finally receives true for each company.
                        for (int i = 0; i < ocurrioProcedimientoUsuario.Length; i++)
                        {
                            ocurrioProcedimientoUsuario[i] = true;
                        }

                        try
                        {
                            // Enlists the context in the explicit transaction, so the save of the
                            // new user is only made permanent by the Commit below.
                            mContexto.Database.UseTransaction(transaction);                            
                            mContexto.Usuario.Add(pUsuario);
                         
                            mAssemblyLock.SaveChanges(mContexto);
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PeltezoException peltezoEx)
                        {
                            // A PeltezoException from the save is rethrown with its own code but
                            // with the user-component description for that code.
                            throw new PeltezoException(ConstantesUsuario.GetDescripcion(peltezoEx.Codigo), peltezoEx, peltezoEx.Codigo);
                        }

                        // Runs only after the save, using the IdUsuario the saved user now
                        // carries, and only while no validation has been added.
                        if (pValidaciones.Count == 0)
                        {
                            AltaPesosAusenciaDeUnUsuario(mListEmpget, pUsuario.IdUsuario);
                        }

                        // Commits only with an empty validation list.
                        // ImportoDatosBorroDatosSistema then runs after the commit, receiving the
                        // per-company flags and the same list.
                        if (pValidaciones.Count == 0)
                        {
                            transaction.Commit();
                            ImportoDatosBorroDatosSistema(pUsuario.EmpresaUsuario, ocurrioProcedimientoUsuario, pValidaciones);
                        }
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(312), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(13), null));
                }
                return pUsuario;
            }
            catch (Exception ExcepcionOperacion)
            {
                // Code 200 is the default for any exception not matched below. Each following
                // check overwrites the code, so when several types match, the last one decides.
                int codigo = 200;
                string mensaje = string.Format(Constantes.GetDescripcion(353), Constantes.GetDescripcion(400));
                
                //Manejo de errores no predecibles incluye los siguientes y puede ser que mas.
                if (ExcepcionOperacion is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    codigo = 121;
                }

                if (ExcepcionOperacion is System.ArgumentNullException)
                {
                    codigo = 204;
                }

                if (ExcepcionOperacion is NotSupportedException)
                {
                    codigo = 203;
                }

                if (ExcepcionOperacion is ObjectDisposedException)
                {
                    codigo = 202;
                }

                if (ExcepcionOperacion is InvalidOperationException)
                {
                    codigo = 201;
                }

                // A PeltezoException already carries its code, so it is rolled back and rethrown
                // unchanged, leaving excepcionOperaciones null.
                if (ExcepcionOperacion is PeltezoException)
                {
                    if (transaction != null)
                        transaction.Rollback();
                    throw ExcepcionOperacion;
                }

                // Keeps the wrapped exception for finally, which throws it after releasing the
                // locks; because of that, the rethrow below never reaches the caller.
                excepcionOperaciones = new PeltezoException(mensaje, ExcepcionOperacion, codigo);

                if (transaction != null)
                    transaction.Rollback();
                throw ExcepcionOperacion;
            }
            finally
            {
                // Counts the companies whose release call completed and serves as the index into
                // the flag array.
                int contAux = 0;
                foreach (EmpresaUsuario item in pUsuario.EmpresaUsuario)
                {
                    try
                    {
                        // Runs for every company in EmpresaUsuario, including ones the lock loop
                        // never reached, reloading each from the database because the earlier
                        // instances were detached.
                        Empresa lEmpresa = mContexto.Empresa.Where(e => e.IdEmpresa == item.IdEmpresa).FirstOrDefault();
                        // Se encarga de desanclar a la Empresa si es que se ancló con todo ok.
                        ManejoSemaforo.BorrarSemaforoExplotacion(lEmpresa, mContexto, mAssemblyLock, pValidaciones, ocurrioProcedimientoUsuario[contAux], excepcionOperaciones, lEmpresa.TrabajaEnSeven, mConnectionString);
                        contAux++;
                    }
                    catch (PeltezoException ex)
                    {
                        // A failed release does not stop the loop; the last such error is kept and
                        // thrown after the connection closes.
                        excepcionOperaciones = ex;
                    }
                }                
                
                // Closes the connection on every exit, since it was opened through UtilesConexion
                // rather than by the context.
                mContexto.Database.Connection.Close();

                if (excepcionOperaciones != null)
                    throw excepcionOperaciones;
            }
        }

        /// <summary>
        /// Looks the user up by id and delegates to the shared password change.
        /// </summary>
        public bool UsuarioChangePassword(long pIdUsuario, string pNewPassword, string pOldPassword, List<Tuple<string, Exception>> pValidaciones, bool pNoCheckeoContraseñas)
        {
            var usuario = UsuarioGet(pIdUsuario);
            return UsuarioChangePassword(usuario, pNewPassword, pOldPassword, pValidaciones, pNoCheckeoContraseñas);
        }

        /// <summary>
        /// Same as the id overload, but looks the user up by user name.
        /// </summary>
        public bool UsuarioChangePassword(string pUsuarioPeltezo, string pNewPassword, string pOldPassword, List<Tuple<string, Exception>> pValidaciones, bool pNoCheckeoContraseñas)
        {
            var usuario = UsuarioGet(pUsuarioPeltezo);
            return UsuarioChangePassword(usuario, pNewPassword, pOldPassword, pValidaciones, pNoCheckeoContraseñas);
        }

        /// <summary>
        /// Returns false only when no user was found. Every other outcome, rejected passwords
        /// included, returns true with the reason in pValidaciones, so callers must check the list
        /// and not just the result.
        /// </summary>
        private bool UsuarioChangePassword(SevenDatos.Usuario pUsuario, string pNewPassword, string pOldPassword, List<Tuple<string, Exception>> pValidaciones, bool pNoCheckeoContraseñas)
        {
            if (pUsuario != null)
            {
                // Users matched by SoyUsuarioSystem or SoyUsuarioActu are refused with message 50
                // before any password is compared.
                if (SoyUsuarioSystem(pUsuario) || SoyUsuarioActu(pUsuario))
                {
                    pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(50), null));
                }
                else if (pUsuario.Password == mEncriptar.Encrypt(pNewPassword))
                    pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(56), null));
                else
                {
                    // The stored password is kept in encrypted form, so the supplied old password
                    // is encrypted the same way before the comparison.
                    UtilesGenerales.Encriptar.CEncriptador lEncriptador = new UtilesGenerales.Encriptar.CEncriptador();
                    string lOldPasswordCrypt = lEncriptador.Encrypt(pOldPassword);
                    // pNoCheckeoContraseñas skips the old-password match, but the new password
                    // still has to pass the strength criteria.
                    if (pNoCheckeoContraseñas || pUsuario.Password == lOldPasswordCrypt)
                    {
                        // Loads the criteria for this user name before GetCantidadCorroborada
                        // checks the new password; RetornarError supplies the text of the rule
                        // that failed.
                        UtilesValidezPassword.CargarCriterios(pUsuario.UsuarioPsig, null, mConnectionString);
                        if (UtilesValidezPassword.GetCantidadCorroborada(pNewPassword))
                        {
                            // Builds a fresh Usuario that copies every stored field except the
                            // password and a date set to now, keeping Hash and VersionFila.
                            Usuario lUsuarioUpd = new Usuario(pUsuario.IdUsuario, pUsuario.Email, pNewPassword, pUsuario.Nombre, pUsuario.Apellido, pUsuario.Cultura,
                                                              pUsuario.FechaRegistro, DateTime.Now, pUsuario.EstadoRegistracion, pUsuario.Rol, pUsuario.UsuarioPsig, pUsuario.Hash, pUsuario.VersionFila);
                            // Detaching the loaded instance lets Update work on a new object with
                            // the same key without a tracking conflict in the context.
                            Detach(pUsuario);
                            // The "ChangePassword" key routes through DoUpdate to
                            // UsuarioModificar.
                            Update(lUsuarioUpd, pValidaciones, "ChangePassword");
                        }
                        else
                            pValidaciones.Add(new Tuple<string, Exception>(UtilesValidezPassword.RetornarError(), null));
                    }
                    else
                        pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(17), null));
                }
            }
            else
            {
                pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(3), null));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts a password reset: it reads the user under lock by trimmed name, stores a new GUID
        /// in Hash and mails the reset link or code.
        /// </summary>
        public void UsuarioGeneratePasswordReset(string pUsuarioPeltezo, string urlDomain, List<Tuple<string, Exception>> pValidaciones)
        {
            try
            {
                LoadAssemblyLock();
                UtilesConexion.OpenConnection(mContexto);
                string[] lFields = new string[1] { "UsuarioPsig" };
                object[] lValues = new object[1] { pUsuarioPeltezo.Trim() };
                Usuario lUsuario;                

                // Codigo 0 means the locked read succeeded and lUsuario was filled; any other code
                // becomes a validation entry that carries the lock's exception.
                RetornoNegocio lRetorno = mAssemblyLock.EjecutarSentenciaLock<Usuario>(mContexto, lFields, lValues, out lUsuario, null, "");

                if (lRetorno.Codigo == 0)
                {
                    mContexto.Usuario.Attach(lUsuario);

                    // Only users whose EstadoRegistracion is 1 can reset; any other user gets the
                    // same not-exists-or-unconfirmed message as an unknown name.
                    if (lUsuario == null || lUsuario.EstadoRegistracion != 1)
                    {
                        ResourceManager rm = new ResourceManager(typeof(Recursos.Mensajes));
                        pValidaciones.Add(new Tuple<string, Exception>(rm.GetString("Error_Usuario_NoExiteONoConfirmado"), null));
                    }
                    else
                    {
                        if (SoyUsuarioSystem(lUsuario) || SoyUsuarioActu(lUsuario))
                        {
                            pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(50), null));
                            return;
                        }

                        // The GUID becomes the token that ResetPassword later looks up. It is
                        // saved before the mail goes out, so the link works as soon as it arrives.
                        lUsuario.Hash = Guid.NewGuid().ToString();
                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PeltezoException peltezoEx)
                        {
                            throw new PeltezoException(ConstantesUsuario.GetDescripcion(peltezoEx.Codigo), peltezoEx, peltezoEx.Codigo);
                        }

                        // Goes to lUsuario.Email; the recovery method looks the user up again by
                        // name, ignoring case.
                        EnviarMailRecuperarContraseña(lUsuario.Email, urlDomain, pUsuarioPeltezo.Trim());
                    }
                }
                else
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(lRetorno.Codigo), lRetorno.ExcepcionPsig));
            }
            catch (PeltezoException ExcepcionPeltezo)
            {
                // A PeltezoException passes through; anything else is wrapped with message 360 and
                // code 200.
                throw ExcepcionPeltezo;
            }
            catch (Exception ExcepcionOperacion)
            {
                throw new PeltezoException(Constantes.GetDescripcion(360), ExcepcionOperacion, 200);
            }
        }

        /// <summary>
        /// Completes a reset: the user holding pHash gets the new password and has Hash set to
        /// null, so the same token cannot match twice.
        /// </summary>
        public void ResetPassword(string pHash, string pPassword, List<Tuple<string, Exception>> pValidaciones)
        {
            var usuario = mContexto.Usuario.Where(u => u.Hash == pHash).FirstOrDefault();
            // An empty hash is refused even if some user matches it, and it reports the
            // expired-token message just like an unknown hash.
            if (usuario != null && !string.IsNullOrEmpty(pHash))
            {
                if (SoyUsuarioSystem(usuario) || SoyUsuarioActu(usuario))
                {
                    pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(50), null));
                    return;
                }

                // The null in the Hash position clears the token; VersionFila is carried over
                // unchanged.
                var usuarioUpd = new Usuario(usuario.IdUsuario, usuario.Email, pPassword, usuario.Nombre, usuario.Apellido, usuario.Cultura,
                                             usuario.FechaRegistro, DateTime.Now, usuario.EstadoRegistracion, usuario.Rol, usuario.UsuarioPsig, null, usuario.VersionFila);

                mContexto.Entry(usuario).State = System.Data.Entity.EntityState.Detached;

                // The "Entidad" key routes through DoUpdate to UsuarioModificar.
                Update(usuarioUpd, pValidaciones, "Entidad");
            }
            else
            {
                ResourceManager rm = new ResourceManager(typeof(Recursos.Mensajes));
                pValidaciones.Add(new Tuple<string, Exception>(rm.GetString("Error_Usuario_TokenExpirado"), null));
            }
        }

        /// <summary>
        /// Public entry point that resends the activation mail through the same private sender used
        /// after an insert.
        /// </summary>
        public void ReenviarMailActivacion(string pUsuarioPeltezo, string url, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink)
        {
            EnviarMailActivacion(pUsuarioPeltezo, url, pValidaciones, InsertActivacionSinLink);
        }
        
        /// <summary>
        /// Mails the activation message. With InsertActivacionSinLink, the body shows the hash as a
        /// bold code instead of an ActivarUsuario link. Every failure ends as a PeltezoException
        /// with code 358.
        /// </summary>
        private void EnviarMailActivacion(string pUsuarioPeltezo, string url, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink)
        {
            try
            {
                var usuario = mContexto.Usuario.Where(u => u.UsuarioPsig == pUsuarioPeltezo).FirstOrDefault();
                if (usuario != null)
                {
                    ResourceManager rm = new ResourceManager(typeof(Entidades));
                    // The link carries the user name and the hash as query parameters for the
                    // ActivarUsuario action.
                    url = url + "/Usuarios/ActivarUsuario?usuarioPeltezo=" + pUsuarioPeltezo + "&hash=" + usuario.Hash;
                    string mensaje = rm.GetString("EmailActivacionSubject");
                    string cuerpo;

                    if (InsertActivacionSinLink)
                    {
                        cuerpo = rm.GetString("EmailActivacionBodySinLink");
                        url = "<br/> <b>" + usuario.Hash + "</b>";
                    }
                    else
                    {
                        cuerpo = rm.GetString("EmailActivacionBody");
                    }

                    string nombre = usuario.Nombre + " " + usuario.Apellido;

                    // The body template receives {0} the full name, {1} the user name and {2} the
                    // link or the code.
                    cuerpo = string.Format(cuerpo, nombre, usuario.UsuarioPsig, url);

                    var CC = new List<string>();
                    var Para = new List<string>() { usuario.Email };

                    // Builds the channel for the user's first installation; a user with none makes
                    // First throw, which the catch reports as code 358.
                    EmailCanal lCanalEmail = new EmailCanal(mConnectionString, mFullClassNameMotorBD, usuario.InstalacionUsuario.First().IdInstalacion);
                    var lResultado = lCanalEmail.EnviarEmail(Para, CC, CC, mensaje, cuerpo, true);

                    // A non-zero channel code becomes an exception carrying that code, which the
                    // catch turns into code 358 with the channel text appended.
                    if (lResultado.Codigo != 0)
                    {                        
                        throw new PeltezoException(lResultado.Descripcion, lResultado.Codigo);
                    }
                }
                else
                {
                    // Code 3 raised here is also rewrapped as 358 by the catch.
                    throw new PeltezoException(Constantes.GetDescripcion(358), 3);
                }
            }
            catch (Exception e)
            {
                // Normalizes every failure to code 358. A PeltezoException already at 358 is
                // rethrown as is; one with code 5 and text X becomes code 358 with the 358
                // description, a space and X; any other exception is wrapped with the bare 358
                // description.
                var mensaje = Constantes.GetDescripcion(358);
                if (e is PeltezoException)
                {
                    PeltezoException excepcion = (PeltezoException)e;
                    //Si la excepcion normal contiene el codigo de error al enviar el email
                    if (excepcion.Codigo == 358)
                    {
                        throw e;
                    }
                    else
                    {
                        throw new PeltezoException((mensaje + " " + excepcion.Message), e, 358);
                    }
                }
                else
                {
                    throw new PeltezoException(mensaje, e, 358);
                }
            }            
        }
        
        /// <summary>
        /// Mails a notification to an existing user. With a non-empty url, the body template gets
        /// the link as {2}; otherwise the SinUrl template is filled with only the name and user
        /// name. Failures are normalized to code 358, as in the activation mail.
        /// </summary>
        private void EnviarMailNotificacion(string pUsuarioPeltezo, string url, List<Tuple<string, Exception>> pValidaciones)
        {
            try
            {                
                var usuario = mContexto.Usuario.Where(u => u.UsuarioPsig == pUsuarioPeltezo).FirstOrDefault();
                if (usuario != null)
                {
                    ResourceManager rm = new ResourceManager(typeof(Entidades));

                    string mensaje = rm.GetString("EmailNotificacionSubject");
                    string nombre = usuario.Nombre + " " + usuario.Apellido;
                    string cuerpo;

                    if (!string.IsNullOrEmpty(url))
                    {
                        cuerpo = rm.GetString("EmailNotificacionBody");
                        cuerpo = string.Format(cuerpo, nombre, usuario.UsuarioPsig, url);
                    }
                    else
                    {
                        cuerpo = rm.GetString("EmailNotificacionBodySinUrl");
                        cuerpo = string.Format(cuerpo, nombre, usuario.UsuarioPsig);
                    }

                    var CC = new List<string>();
                    var Para = new List<string>() { usuario.Email };

                    // Uses the user's first installation, so a user with no installation also ends
                    // up as code 358.
                    EmailCanal lCanalEmail = new EmailCanal(mConnectionString, mFullClassNameMotorBD, usuario.InstalacionUsuario.First().IdInstalacion);

                    var lResultado = lCanalEmail.EnviarEmail(Para, CC, CC, mensaje, cuerpo, true);

                    if (lResultado.Codigo != 0)
                    {
                        throw new PeltezoException(lResultado.Descripcion, lResultado.Codigo);
                    }
                }
                else
                {
                    throw new PeltezoException(Constantes.GetDescripcion(358), 3);
                }
            }
            catch (Exception e)
            {
                var mensaje = Constantes.GetDescripcion(358);
                if (e is PeltezoException)
                {
                    PeltezoException excepcion = (PeltezoException)e;
                    //Si la excepcion normal contiene el codigo de error al enviar el email
                    if (excepcion.Codigo == 358)
                    {
                        throw e;
                    }
                    else
                    {
                        throw new PeltezoException((mensaje + " " + excepcion.Message), e, 358);
                    }
                }
                else
                {
                    throw new PeltezoException(mensaje, e, 358);
                }
            }
        }

        /// <summary>
        /// Mails the recovery message to pEmail. When pUrl is set, it includes a ResetPassword link
        /// holding the hash; otherwise it puts the hash itself in the body.
        /// </summary>
        private void EnviarMailRecuperarContraseña(string pEmail, string pUrl, string pUsuarioPELTEZO)
        {
            try
            {
                // The user name match ignores case, unlike the exact match in the activation and
                // notification mails.
                var usuario = mContexto.Usuario.Where(u => u.UsuarioPsig.ToLower() == pUsuarioPELTEZO.ToLower()).FirstOrDefault();
                if (usuario != null)
                {
                    string asunto = Entidades.EmailRecuperarContraseñaSubject;
                    string nombre = usuario.Nombre + " " + usuario.Apellido;
                    string mensaje = "";

                    if (!string.IsNullOrEmpty(pUrl))
                    {
                        pUrl = pUrl + "/Usuarios/ResetPassword?hash=" + usuario.Hash;
                        mensaje = Entidades.MailRecuperarContraseñaBody;
                        mensaje = string.Format(mensaje, nombre, pUrl);
                    }
                    else
                    {
                        mensaje = Entidades.MailRecuperarContraseñaBodySinURL;
                        mensaje = string.Format(mensaje, nombre, usuario.Hash);
                    }

                    var CC = new List<string>();
                    // The recipient is the pEmail argument, not the address of the user read here.
                    var Para = new List<string>() { pEmail };

                    EmailCanal lCanalEmail = new EmailCanal(mConnectionString, mFullClassNameMotorBD, usuario.InstalacionUsuario.First().IdInstalacion);
                    var lResultado = lCanalEmail.EnviarEmail(Para, CC, CC, asunto, mensaje, true);

                    if (lResultado.Codigo != 0)
                    {
                        throw new PeltezoException(lResultado.Descripcion, lResultado.Codigo);
                    }
                }
                else
                {
                    // Not finding the user throws code 358 directly, so the catch rethrows it
                    // unchanged.
                    throw new PeltezoException(Constantes.GetDescripcion(358), 358);
                }
            }
            catch (Exception e)
            {
                var mensaje = Constantes.GetDescripcion(358);
                if (e is PeltezoException)
                {
                    PeltezoException excepcion = (PeltezoException)e;
                    //Si la excepcion contiene el codigo de error al enviar el email
                    if (excepcion.Codigo == 358)
                    {
                        throw e;
                    }
                    else
                    {
                        throw new PeltezoException((mensaje + " " + excepcion.Message), e, 358);
                    }
                }
                else
                {
                    throw new PeltezoException(mensaje, e, 358);
                }
            }            
        }

        /// <summary>
        /// Normalizes the new user before the insert: state 1, a trimmed user name, a trimmed
        /// lower-case email, an encrypted password and a new GUID hash. After UsuarioAgregar, and
        /// only while pValidaciones is still empty, state 0 sends the activation mail and any other
        /// state sends the notification mail.
        /// </summary>
        protected override Usuario DoInsert(Usuario pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            try
            {
                pObjeto.EstadoRegistracion = 1;
                pObjeto.UsuarioPsig = pObjeto.UsuarioPsig.Trim();
                pObjeto.Email = pObjeto.Email.ToLower().Trim();
                pObjeto.Password = mEncriptar.Encrypt(pObjeto.Password);
                pObjeto.Hash = Guid.NewGuid().ToString();

                Usuario lUsuario = UsuarioAgregar(pObjeto, pValidaciones);
                if (pValidaciones.Count == 0 && pObjeto.EstadoRegistracion == 0)
                {
                    EnviarMailActivacion(pObjeto.UsuarioPsig, UrlDomain, pValidaciones, InsertActivacionSinLink);
                }
                else if (pValidaciones.Count == 0)
                {
                    EnviarMailNotificacion(pObjeto.UsuarioPsig, UrlDomain, pValidaciones);
                }
                return lUsuario;
            }
            catch (PeltezoException e1)
            {
                throw e1;
            }
            catch (Exception e)
            {
                // Errors other than PeltezoException become message 361 with code 200.
                throw new PeltezoException(Constantes.GetDescripcion(361), e, 200);
            }
        }

        /// <summary>
        /// Dispatches on pContante, and unknown keys return null without doing anything. "Entidad"
        /// and "ChangePassword" both call UsuarioModificar and differ only in the program text
        /// passed.
        /// </summary>
        protected override Usuario DoUpdate(Usuario pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<UtilesLogEntidad.ModificacionesEntidades> pDiccionario)
        {
            if (pContante == "Entidad")
                return UsuarioModificar(pObjeto, pValidaciones, pDiccionario, "Modificar Usuario", true, false);
            if (pContante == "ChangePassword")
                return UsuarioModificar(pObjeto, pValidaciones, pDiccionario, "Change Password", true, false);
            if (pContante == "TemaCultura")
                return UsuarioModifcarTemaCultura(pObjeto, pValidaciones, pDiccionario, "Modificar Usuario Tema Cultura");
            if (pContante == "ActivarUsuario")
                return UsuarioActivar(pObjeto, pValidaciones, pDiccionario, "Activar Usuario");
            if (pContante == "AgregarEmpresa")
                return UsuarioAsignarEmpresas(pObjeto, pValidaciones, pDiccionario, "Asignar Empresas a un Usuario");
            if (pContante == "AgregarUsuarioRolEmpresa")
                return RolEmpresaUsuarioAgregar(pObjeto, pValidaciones, pDiccionario, "Agregar Rol Empresa Usuario");
            if (pContante == "AgregarInstalacion")
                return UsuarioAsignarInstalaciones(pObjeto, pValidaciones, pDiccionario, "Agregar una Instalación al Usuario");          
            return null;
        }
        
        /// <summary>
        /// Updates only Tema and Cultura of the stored user inside its own transaction, reading the
        /// row under lock by user name. Blank values in pObjeto keep the stored ones, and the
        /// method returns pObjeto, not the reloaded user.
        /// </summary>
        private Usuario UsuarioModifcarTemaCultura(Usuario pObjeto, List<Tuple<string, Exception>> pValidaciones, List<UtilesLogEntidad.ModificacionesEntidades> pDiccionario
                                                   , string pPrograma)
        {
            // Begins the transaction before the try, so transaction is set whenever the catch
            // runs.
            DbTransaction transaction = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref transaction);

            try
            {
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(transaction);

                string[] lFields = new string[1] { "UsuarioPsig" };
                object[] lValues = new object[1] { pObjeto.UsuarioPsig };

                Usuario lUsuario;

                // Codigo 0 means lUsuario was read under lock; otherwise the lock's code and
                // exception go to pValidaciones and nothing is written.
                RetornoNegocio lRetorno = mAssemblyLock.EjecutarSentenciaLock<Usuario>(mContexto, lFields, lValues, out lUsuario, null, "");

                if (lRetorno.Codigo == 0)
                {
                    mContexto.Usuario.Attach(lUsuario);
                    if (!string.IsNullOrWhiteSpace(pObjeto.Tema))
                    {
                        lUsuario.Tema = pObjeto.Tema;
                    }
                    if (!string.IsNullOrWhiteSpace(pObjeto.Cultura))
                    {
                        lUsuario.Cultura = pObjeto.Cultura;
                    }

                    // Raises the row version by hand, for example from 4 to 5, and marks the
                    // entity Modified so that the save writes all of its properties.
                    lUsuario.VersionFila++;
                    mContexto.Entry(lUsuario).State = System.Data.Entity.EntityState.Modified;

                    // Records the change into pDiccionario under pPrograma before the save.
                    CargarDatosEntidadADiccionario(lUsuario, Metodos.Update, pDiccionario, pPrograma, null);

                    // se guarda el cambio al usuario.
                    try
                    {
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PeltezoException peltezoEx)
                    {
                        throw new PeltezoException(ConstantesUsuario.GetDescripcion(peltezoEx.Codigo), peltezoEx, peltezoEx.Codigo);
                    }
                                        
                    transaction.Commit();
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(lRetorno.Codigo), lRetorno.ExcepcionPsig));
                }
                return pObjeto;
            }
            catch (Exception ExcepcionOperacion)
            {
                // Rolls back every exception, a PeltezoException from the save included, and
                // rethrows it as message 354 with a code chosen as in UsuarioAgregar: 200 unless a
                // later type check matches.
                transaction.Rollback();
                int codigo = 200;

                //Manejo de errores no predecibles incluye los siguientes y puede ser que mas.
                if (ExcepcionOperacion is System.Data.Entity.Core.OptimisticConcurrencyException)
                {
                    codigo = 121;
                }

                if (ExcepcionOperacion is System.ArgumentNullException)
                {
                    codigo = 204;
                }

                if (ExcepcionOperacion is NotSupportedException)
                {
                    codigo = 203;
                }

                if (ExcepcionOperacion is ObjectDisposedException)
                {
                    codigo = 202;
                }

                if (ExcepcionOperacion is InvalidOperationException)
                {
                    codigo = 201;
                }

                throw new PeltezoException(string.Format(Constantes.GetDescripcion(354), Constantes.GetDescripcion(400)), ExcepcionOperacion, codigo);
            }
            finally
            {
                // Closes the connection on every exit, whether after a commit or a rollback.
                mContexto.Database.Connection.Close();
            }
        }
      
        /// <summary>
        /// Wraps UsuarioConfiguracionCantidadLineasGet: an ArgumentNullException becomes message
        /// 352 with code 204, and any other exception, a PeltezoException included, becomes message
        /// 352 with code 200.
        /// </summary>
        public int CantidadLineasUsuario(long IdUsuario, long pIdEmpresaGenericaInstalacion)
        {
            try
            {
                return UsuarioConfiguracionCantidadLineasGet(IdUsuario, pIdEmpresaGenericaInstalacion);
            }
            catch (ArgumentNullException ex)
            {
                throw new PeltezoException(Constantes.GetDescripcion(352), ex, 204);
            }            
            catch (Exception ex)
            {
                throw new PeltezoException(Constantes.GetDescripcion(352), ex, 200);
            }
        }
    }
}
