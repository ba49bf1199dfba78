/*
 * Business methods of the user component: connection attributes of a company, the AUTOEXEC name,
 * the companies a user may enter, a one-row sequential user read, login and logout, session
 * activity updates and permission checks for a controller and action. Each method reads through
 * the shared mContexto and rethrows failures as PsigException, with code 204 for
 * ArgumentNullException and 200 for any other exception; most methods pass an existing
 * PsigException on unchanged. The session methods pick a ComponenteSesion through the user's
 * principal company, or else the first installation's generic company. The permission check keeps
 * cached company ids and a company context, and LimpiarBufferPermisos resets them.
 */
#region Using
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using SevenAuthComponente.TipoRetornoNegocio;
using SevenDatos;
using SevenUtilidades;
using UtilesGenerales;
using UtilesGenerales.Encriptar;
using UtilesGenerales.Excepciones;
using Constantes = UtilesGenerales.Constantes;

#endregion

namespace SevenAuthComponente
{
    /// <summary>
    /// Componente de Usuario.
    /// </summary>
    public partial class ComponenteUsuario : EntidadesBase<Usuario>, IDisposable
    {
        #region Metodos Publicos
        
        /// <summary>
        /// Retorna valores necesarios para la conexion.
        /// </summary>
        /// <param name="pIdEmpresa">Id de la empresa.</param>
        /// <param name="pNombreAtributo">Nombre del atributo.</param>
        /// <returns>Retorna el valor del atributo buscado.</returns>
        public string GetValorAtributo(Int64 pIdEmpresa, string pNombreAtributo)
        {
            Empresa empresa = null;
            ComponenteEmpresa ce = null;
                
            string ValorRet = null;
            try
            {
                ValorRet = null;
                // Unknown ids give null here, which is then turned into the Empresa_no_existe
                // PsigException instead of a null dereference.
                empresa = mContexto.Empresa.Where(em => em.IdEmpresa == pIdEmpresa).FirstOrDefault();

                if (empresa == null)
                        throw new PsigException(ConstantesEmpresa.GetDescripcion((long)ConstantesEmpresa.EEmpresa.Empresa_no_existe), (int)ConstantesEmpresa.EEmpresa.Empresa_no_existe);

                // Built before the switch although only the UsuarioBD and ClaveBD cases call it;
                // it shares this component's context and connection string.
                ce = new ComponenteEmpresa(mContexto, this.mConnectionString);

                // A null or unlisted name falls to the default case, so the six fixed names take
                // precedence over any connection attribute with the same name.
                switch (pNombreAtributo)
                {
                    case "Dir":
                        ValorRet = empresa.DirectorioPsig;
                    break;
                            
                    case "EsBD":
                        // The boolean is exposed as text: TrabajaBD true gives "1", false gives
                        // "0", the same encoding AtributosEmpresa uses.
                        ValorRet = !empresa.TrabajaBD ? "0" : "1";
                    break;
                            
                    case "NombreBiblioteca":
                        ValorRet = empresa.NombreBiblioteca;
                    break;
                            
                    case "UNCPsig":
                        ValorRet = empresa.UNCPsig;
                    break;
                    
                    case "UsuarioBD":
                        ValorRet = ce.EmpresaGetUsuario(empresa);
                    break;

                    case "ClaveBD":
                        // The second argument is passed as true to ComponenteEmpresa; the value
                        // returned is what the caller receives for ClaveBD.
                        ValorRet = ce.EmpresaGetPassword(empresa, true);
                    break;

                    default:
                        // Only attributes with Tipo 2 are searched; First throws
                        // InvalidOperationException when nothing matches, which the generic catch
                        // below turns into a PsigException with code 200.
                        ValorRet = empresa.EmpresaAtributosConexion.Where(ea => ea.AtributosConexion.Nombre == pNombreAtributo && ea.AtributosConexion.Tipo == 2).First().Valor;
                    break;
                }
            }
            catch (ArgumentNullException a)
            {
                // ArgumentNullException is mapped to code 204 while every other non-Psig exception
                // gets 200, so callers can tell the two apart by code.
                throw new PsigException(Constantes.GetDescripcion(350), a, 204);
            }
            catch (PsigException p)
            {
                throw p;
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(350), e, 200);
            }
            return ValorRet;
        }

        /// <summary>
        /// Retorna el archivo AUTOEXEC que pertenece a la empresa seleccionada
        /// </summary>
        /// <param name="pIdEmpresa">Empresa seleccionada por el usuario en el login</param>
        /// <param name="pIdUsuario">ID del usuario</param>
        /// <returns>AUTOEXEC</returns>
        public string GetAutoexec(Int64 pIdEmpresa, Int64 pIdUsuario)
        {
            try
            {
                // The system user skips the company lookup entirely and always gets the literal
                // "AUTOEXEC", whatever pIdEmpresa is.
                if (SoyUsuarioSystem(this.UsuarioGet(pIdUsuario)))
                {
                    return "AUTOEXEC";
                }

                // The link between user and company is required; a user not assigned to pIdEmpresa
                // gets the same Empresa_no_existe error as a missing company.
                EmpresaUsuario empresaUsuario = mContexto.EmpresaUsuario.Where(em => em.IdEmpresa == pIdEmpresa && em.IdUsuario == pIdUsuario).FirstOrDefault();
                if (empresaUsuario == null)
                    throw new PsigException(ConstantesEmpresa.GetDescripcion((long)ConstantesEmpresa.EEmpresa.Empresa_no_existe), (int)ConstantesEmpresa.EEmpresa.Empresa_no_existe);

                // A link with no ComAutoExec falls back to "AUTOEXEC", so a non-system user only
                // gets a custom value when one is stored.
                if (empresaUsuario.ComAutoExec == null)
                    return "AUTOEXEC";
        
                return empresaUsuario.ComAutoExec;

            }
            catch (ArgumentNullException a)
            {
                throw new PsigException(Constantes.GetDescripcion(350), a, 204);
            }
            catch (PsigException p)
            {
                throw p;
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(350), e, 200);
            }

        }
        
        /// <summary>
        /// Retorna todos los datos necesarios para la conexion.
        /// </summary>
        /// <param name="idEmpresa">Id de la empresa.</param>
        /// <returns>Retorna una lista con todos los atributos para la conexion.</returns>
        public List<Tuple<string, string>> AtributosEmpresa(Int64 idEmpresa)
        {
            try
            {
                List<Tuple<string, string>> atributos = new List<Tuple<string, string>>();
                Empresa empresa = mContexto.Empresa.Where(em => em.IdEmpresa == idEmpresa).FirstOrDefault();

                if (empresa == null)
                    throw new PsigException(ConstantesEmpresa.GetDescripcion((long)ConstantesEmpresa.EEmpresa.Empresa_no_existe), (int)ConstantesEmpresa.EEmpresa.Empresa_no_existe);

                // Order of the list is fixed: Dir, EsBD, NombreBiblioteca, UNCPsig, then every
                // linked connection attribute, then UsuarioBD and ClaveBD last.
                atributos.Add(new Tuple<string, string>("Dir", empresa.DirectorioPsig));
                atributos.Add(new Tuple<string, string>("EsBD", empresa.TrabajaBD? "1" : "0"));
                atributos.Add(new Tuple<string, string>("NombreBiblioteca", empresa.NombreBiblioteca));
                atributos.Add(new Tuple<string, string>("UNCPsig", empresa.UNCPsig));

                // Unlike GetValorAtributo, attributes of every Tipo are added here, and a name
                // that repeats a fixed one gives a second tuple rather than replacing it.
                foreach (EmpresaAtributosConexion d in empresa.EmpresaAtributosConexion)
                {
                    atributos.Add(new Tuple<string, string>(d.AtributosConexion.Nombre, d.Valor));
                }
                ComponenteEmpresa ce = new ComponenteEmpresa(mContexto, this.mConnectionString);
                // Database user and password are resolved through ComponenteEmpresa after the
                // loop, with the password call using the same true flag as GetValorAtributo.
                atributos.Add(new Tuple<string, string>("UsuarioBD", ce.EmpresaGetUsuario(empresa)));
                atributos.Add(new Tuple<string, string>("ClaveBD", ce.EmpresaGetPassword(empresa, true)));
                
                return atributos;
            }
            catch (ArgumentNullException a)
            {
                throw new PsigException(Constantes.GetDescripcion(350), a, 204);
            }
            catch (PsigException p)
            {
                throw p;
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(350), e, 200);
            }
            
        }

        /// <summary>
        /// Retorna la lista de empresas a las que pertenece un usuario retorna TODAS las empresas en el caso de un usuario System
        /// </summary>
        /// <param name="pIdUsuario">Identificador del usuario</param>
        /// <returns>Lista de empresas a las que pertenece el usuario</returns>
        public List<Tuple<long, string>> EmpresasDelUsuario(Int64 pIdUsuario)
        {
            try
            {
                List<Tuple<long, string>> empresas = new List<Tuple<long, string>>();
                // The user is loaded before the id test below, so the lookup runs even for id 0.
                var u = UsuarioGet((Int64)pIdUsuario);
                // Id 0, the system user and the updater user all see every company instead of only
                // their assignments.
                if (pIdUsuario == 0 || SoyUsuarioSystem(u) || SoyUsuarioActu(u))
                {
                    // Excludes ids of 0 or less and each installation's generic company, sorted by
                    // description; the query is materialised with ToList before the loop.
                    foreach (var x in mContexto.Empresa.Where(emp => emp.IdEmpresa > 0 && emp.Instalacion.IdEmpresaGenerica != emp.IdEmpresa).OrderBy(em => em.Descripcion).ToList())
                    {
                        empresas.Add(new Tuple<long, string>(x.IdEmpresa, x.Descripcion));
                    }
                }
                else
                {
                    // Ordinary users get only the companies linked through EmpresaUsuario, also
                    // sorted by company description.
                    foreach (var x in mContexto.EmpresaUsuario.Where(eu => eu.IdUsuario == pIdUsuario).OrderBy(emu => emu.Empresa.Descripcion).ToList())
                    {
                        empresas.Add(new Tuple<long, string>(x.Empresa.IdEmpresa, x.Empresa.Descripcion));
                    }
                }
                return empresas;
            }
            catch (ArgumentNullException a)
            {
                throw new PsigException(Constantes.GetDescripcion(350), a, 204);
            }
            catch (PsigException p)
            {
                throw p;
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(350), e, 200);
            }
        }
        /// <summary>
        /// Returns a list with zero or one entry whose text is
        /// UsuarioPsig;Nombre;Apellido;decrypted password. With pUsuarioObtenerDatos false it reads
        /// the next user in UsuarioPsig order after pUsuarioPSIG, so feeding back the last name
        /// read walks all users. Null or empty starts from the first. With it true the exact user
        /// is read.
        /// </summary>
        public List<Tuple<long, string>> LecturaSecuencialPnetUtil(string pUsuarioPSIG, bool pUsuarioObtenerDatos)
        {
            try
            {
                List<Tuple<long, string>> usuario = new List<Tuple<long, string>>();
                Usuario u;

                // The first else pairs with the inner string test and the second else with this
                // outer flag test.
                if (!pUsuarioObtenerDatos)
                    if (!string.IsNullOrEmpty(pUsuarioPSIG))
                        u = mContexto.Usuario.Where(usu => usu.UsuarioPsig.ToUpper() != UsuarioSystem.ToUpper() && usu.UsuarioPsig.ToUpper() != UsuarioActualizador.ToUpper() && usu.IdUsuario != 0 && String.Compare(usu.UsuarioPsig, pUsuarioPSIG) > 0).OrderBy(usu => usu.UsuarioPsig).FirstOrDefault();
                    else
                        u = mContexto.Usuario.Where(usu => usu.UsuarioPsig.ToUpper() != UsuarioSystem.ToUpper() && usu.UsuarioPsig.ToUpper() != UsuarioActualizador.ToUpper() && usu.IdUsuario != 0).OrderBy(usu => usu.UsuarioPsig).FirstOrDefault();
                else
                {
                    // Exact lookup; a missing user raises a plain Exception with description 3,
                    // which the generic catch wraps as a PsigException with code 200.
                    u = UsuarioGet(pUsuarioPSIG);
                    if (u == null)
                        throw new Exception(ConstantesUsuario.GetDescripcion(3));
                }

                // In sequential mode a null user means no name sorts after pUsuarioPSIG, and the
                // empty list tells the caller the walk is finished.
                if (u == null)
                    return usuario;

                // Example: a user "ANA" named Ana Diaz gives "ANA;Ana;Diaz;" followed by the
                // decrypted value of the stored password.
                usuario.Add(new Tuple<long, string>(u.IdUsuario, u.UsuarioPsig + ";" + u.Nombre + ";" + u.Apellido + ";" + mEncriptar.Decrypt(u.Password)));
                return usuario;
            }
            catch (ArgumentNullException a)
            {
                throw new PsigException(Constantes.GetDescripcion(350), a, 204);
            }
            catch (PsigException p)
            {
                throw p;
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(350), e, 200);
            }
        }

        /// <summary>
        /// Desloguea un usuario
        /// </summary>
        /// <param name="pIdUsuario">Identificador del usuario que hizo el logueo</param>
        /// <param name="pIdSesion">Identificador de la sesión</param>
        /// <returns></returns>
        public bool Desloguear(Int32 pIdUsuario, Int64 pIdSesion, string pPrograma)
        {
            // Declared outside the try so the finally block can dispose it whether deletion
            // succeeded or threw.
            ComponenteSesion csSesion = null;
            try
            {
                var u = this.UsuarioGet((Int64)pIdUsuario);
                Empresa principal = null;

                // The user's company links, materialised once; their count decides below which
                // generic company the session component is built for.
                var eu = this.UsuarioGetEmpresaUsuario(u.IdUsuario).ToList();

                // The principal company is the link flagged EmpresaPrincipal, or else the first
                // link; for the system user it is the first of its companies by description.
                if (eu.Count > 0 || SoyUsuarioSystem(u) )
                {
                    if (!SoyUsuarioSystem(u))
                    {
                        principal = eu.Where(e => e.EmpresaPrincipal).Select(e => e.Empresa).FirstOrDefault();
                        if (principal == null)
                            principal = eu.Select(e => e.Empresa).FirstOrDefault();

                    }
                    else
                    {
                        principal = this.UsuarioGetEmpresas(u.IdUsuario).OrderBy(e => e.Descripcion).Distinct().FirstOrDefault();
                    }
                }

                // With no company links, including a system user without links, the session
                // component uses the generic company of the first installation returned.
                if (eu.Count == 0)
                {
                    ComponenteInstalacion cs = new ComponenteInstalacion(mConnectionString);

                    csSesion = CreateComponenteSesion(cs.InstalacionGetAll().FirstOrDefault().IdEmpresaGenerica);
                }
                else
                    csSesion = CreateComponenteSesion(principal.Instalacion.IdEmpresaGenerica);
                    
                // Shares this component's notification target with the session component before
                // any deletion runs.
                csSesion.Notificacion = this.Notificacion;

                Int32 intento = 0;
                List<Tuple<string, Exception>> excepciones = new List<Tuple<string, Exception>>();
                // Each pass deletes the requested session first, then the expired ones under the
                // program name "Desloguear Sesion", with errors collected in excepciones instead
                // of thrown. The list is never cleared, so any error in the first pass causes
                // exactly one more pass, and two passes is the limit. The requested session is
                // dropped from the expired list when it appears there, so it is not deleted twice
                // in one pass.
                do
                {
                    // Both lists are read again on every pass, so a retry only sees sessions still
                    // present.
                    Sesion s = csSesion.SesionGet(pIdSesion);
                    List<Sesion> lsSesionExpire = csSesion.GetListSesionExpire();
                    //agrego la sesion q se solicita eliminar
                    var lsSesionEliminar = new List<Sesion>();
                    if (s != null)
                        lsSesionEliminar.Add(s);
                    //Si la lista contiene la sesion, la elimino, porque ya la estoy insertando en la otra lista
                    if (s != null && lsSesionExpire.Contains(s))
                        lsSesionExpire.Remove(s);

                    //elimino la primera lista sin controlar errores
                    csSesion.DeleteList(lsSesionEliminar, excepciones, pPrograma, u.IdUsuario);
                    //Trago los posibles errores de bloqueos de la lista de sesiones expire
                    csSesion.DeleteList(lsSesionExpire, excepciones, "Desloguear Sesion", u.IdUsuario);
                    //Hago dos intentos por si saco mas de una sesion
                    intento++;
                }while (excepciones.Count > 0 && intento < 2);

            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(350), e, 200);
            }
            finally
            {
                if (csSesion != null)
                    csSesion.Dispose();
            }
            // Deletion errors never reach the caller; true is returned whenever no exception
            // escaped, even if excepciones still holds entries.
            return true;
        }

        /// <summary>
        /// Joins terminal and session id with a semicolon: terminal "T01" and session 42 give
        /// "T01;42".
        /// </summary>
        private string GenerarIdProcesoPsig6(string pTerminal, Int64 pIdSesion)
        {
            return pTerminal + ";" + pIdSesion;
        }

        /// <summary>
        /// Autentica el usuario contra el servicio de autenticacion
        /// </summary>
        /// <param name="pUsuario">Nombre de usuario</param>
        /// <param name="pPassword">Password del usuario</param>
        /// <param name="pTerminal">Identificador de la terminal o equipo</param>
        /// <param name="pSistemaOperativo">Sistema operativo de la terminal</param>
        /// <returns>Datos del usuario loguiado</returns>
        public RetornoAutenticacion Autenticar(string pUsuario, string pPassword, string pTerminal, string pSistemaOperativo, string pIdProceso, string pPrograma, long? pIdSesion, String pIdProcesoAUtilizar)
        {
            try
            {
                // The result starts as ERROR and keeps that code unless one of the paths below
                // sets another.
                RetornoAutenticacion retorno = new RetornoAutenticacion();
                retorno.Codigo = RetornoAutenticacion.CodigoMesaje.ERROR;

                // Session data for this login attempt; the IP is taken from the host running this
                // code, and login time and last action share one timestamp.
                Sesion sesion = new Sesion();
                sesion.TerminalPsig = pTerminal;
                sesion.IpPublica = UtilesGral.GetIPString();
                sesion.SistemaOperarivo = pSistemaOperativo;
                sesion.TipoAcceso = "Psig";
                sesion.FechaLogueo = sesion.UltimaAccion = DateTime.Now;
                
                // A non-empty pIdProceso means an existing session is reused, so pIdSesion must
                // then have a value; Value on a null throws InvalidOperationException, reported as
                // code 200.
                if (!string.IsNullOrEmpty(pIdProceso))
                {
                    sesion.IdSesion = pIdSesion.Value;
                    retorno.IdProceso = pIdProceso;
                    retorno.IdSesion = pIdSesion.Value;
                }

                RetornoAutenticacionMVC result = null;
                
                try
                {
                    // IdEmpresaGenerica stays 0 for an unknown user, for the system user without a
                    // principal link and for users with no companies.
                    bool exUsuario = this.UsuarioExiste(pUsuario);
                    long IdEmpresaGenerica = 0;
                    if (exUsuario)
                    {
                        Usuario u = this.UsuarioGet(pUsuario);

                        // The principal link's installation wins; only without one is the first of
                        // the user's companies used, and the system user skips that fallback.
                        var p = this.UsuarioGetEmpresaUsuarioPrincipal(u.IdUsuario);
                        if (p != null)
                            IdEmpresaGenerica = p.Empresa.Instalacion.IdEmpresaGenerica;
                        else if (!SoyUsuarioSystem(u))
                        {
                            var emp = this.UsuarioGetEmpresas(u.IdUsuario).ToList();
                            if (emp.Count > 0)
                                IdEmpresaGenerica = emp.First().Instalacion.IdEmpresaGenerica;
                        }
                    }

                    // Authentication itself is delegated here, filling the prepared session and
                    // returning the result code, the login flag and the matrix.
                    result = this.UsuarioAutenticar(
                        pUsuario, pPassword,
                        IdEmpresaGenerica,
                        pPrograma,
                        sesion
                        );
                }
                catch (PsigException ex)
                {
                    
                    // Only an inactive-user PsigException becomes a normal INACTIVO result; every
                    // other PsigException propagates to the caller.
                    if (ex.Codigo == (int)ConstantesUsuario.EConstantes.Usuario_inactivo)
                    {
                        retorno.Codigo = RetornoAutenticacion.CodigoMesaje.INACTIVO;
                        retorno.Mensaje = ex.Message;
                        return retorno;
                    }
                    else
                    {
                        throw ex;
                    }
                }

                //ACTUALIZO EL IDPROCESO EN EL RETORNO ANTERIOR
                if (string.IsNullOrEmpty(pIdProceso)
                    && result.Sesion != null)
                {
                    // For a new login the process id comes from pIdProcesoAUtilizar and the
                    // session id from the session created during authentication.
                    retorno.IdProceso = pIdProcesoAUtilizar;
                    retorno.IdSesion = result.Sesion.IdSesion;
                }
                   

                retorno.SeLogueo = result.SeLogueo;
                retorno.Matriz = result.Matriz;
                
                // Maps the numeric result code onto the message enum: code 5 gives NOEXISTE and
                // unlisted codes give ERROR.
                switch (result.Codigo)
                {
                    case 5:
                        retorno.Codigo = RetornoAutenticacion.CodigoMesaje.NOEXISTE;
                        break;
                    case (int)ConstantesUsuario.EConstantes.Usuario_passwordNocoincide:
                        retorno.Codigo =  RetornoAutenticacion.CodigoMesaje.INCORRECTO;
                        break;
                    case (int)ConstantesUsuario.EConstantes.Usuario_bloqueado:
                        retorno.Codigo = RetornoAutenticacion.CodigoMesaje.BLOQUEADO;
                        break;
                    case (int)ConstantesUsuario.EConstantes.Usuario_inactivo:
                        retorno.Codigo = RetornoAutenticacion.CodigoMesaje.INACTIVO;
                        break;
                    case (int)SevenDatos.Constantes.EConstantes.Proceso_Correcto:
                        retorno.Codigo = RetornoAutenticacion.CodigoMesaje.LOGUDEADO;
                        break;
                    default:
                        retorno.Codigo = RetornoAutenticacion.CodigoMesaje.ERROR;
                        break;
                }

                retorno.Mensaje = result.MensajeError;
                retorno.Sesion = result.Sesion;

                // Extra data is loaded only after a successful login, reading the user again by
                // name.
                if (result.SeLogueo)
                {
                    Usuario us = this.UsuarioGet(pUsuario);
                    retorno.IdUsuario = us.IdUsuario;
                    retorno.Cultura = us.Cultura;
                    retorno.UsuarioPsig = us.UsuarioPsig;
                    retorno.Rol = us.Rol;
                 
                    // When a password change is required the company list stays empty and the code
                    // is replaced by MODIFICARCONTRASEÑA, even after a LOGUDEADO mapping.
                    if (!CambioContraseña(us))
                    {
                        if (SoyUsuarioSystem(us))
                        {
                            // The system user receives every Empresa row unfiltered, unlike
                            // EmpresasDelUsuario, which drops ids of 0 or less and generic
                            // companies.
                            foreach (Empresa d in mContexto.Empresa.ToList())
                            {
                                retorno.ListaEmpresas.Add(new Tuple<long, string>(d.IdEmpresa, d.Descripcion));
                            }
                        }
                        else
                        {
                            // Other users receive their linked companies, in the order the
                            // navigation collection yields them.
                            foreach (EmpresaUsuario d in us.EmpresaUsuario.ToList())
                            {
                                retorno.ListaEmpresas.Add(new Tuple<long, string>(d.Empresa.IdEmpresa, d.Empresa.Descripcion));
                            }
                        }
                    }
                    else
                    {
                        retorno.Codigo = RetornoAutenticacion.CodigoMesaje.MODIFICARCONTRASEÑA;
                        retorno.Mensaje = ConstantesUsuario.GetDescripcion(18); //Usuario Debe cambiar Clave.
                    }
                }
                return retorno;
            }
            catch (ArgumentNullException a)
            {
                throw new PsigException(Constantes.GetDescripcion(350), a, 204);

            }
            catch (PsigException p)
            {
                throw p;
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(350), e, 200);
            }
        }

        /// <summary>
        /// Actualiza la fecha de ultima accion en la tabla Sesion
        /// </summary>
        /// <param name="pIdUsuario">Identificador del usuario a actualizar</param>
        /// <param name="pIdSesion">Identificador de la sesion a actualizar</param>
        /// <returns>Retorna true si se produjeron errores al actualizar</returns>
        public bool UsuarioRealizaAccion(long pIdUsuario, long pIdSesion)
        {
            try
            {
                // Collects update errors instead of throwing; their presence is what this method
                // reports.
                List<Tuple<string, Exception>> excepciones = new List<Tuple<string, Exception>>();
                var u = this.UsuarioGet(pIdUsuario);
                Empresa principal = null;

                // Same principal-company choice as Desloguear, but here a null principal, not an
                // empty link list, selects the installation fallback.
                var eu = this.UsuarioGetEmpresaUsuario(u.IdUsuario).ToList();

                if (eu.Count > 0 || SoyUsuarioSystem(u))
                {
                    if (!SoyUsuarioSystem(u))
                    {
                        principal = eu.Where(e => e.EmpresaPrincipal).Select(e => e.Empresa).FirstOrDefault();
                        if (principal == null)
                            principal = eu.Select(e => e.Empresa).FirstOrDefault();

                    }
                    else
                    {
                        principal = this.UsuarioGetEmpresas(u.IdUsuario).OrderBy(e => e.Descripcion).Distinct().FirstOrDefault();
                    }
                 
                }
                ComponenteSesion csSesion;
                if (principal == null)
                {
                    ComponenteInstalacion cs = new ComponenteInstalacion(mConnectionString);

                    csSesion = CreateComponenteSesion(cs.InstalacionGetAll().FirstOrDefault().IdEmpresaGenerica);
                }
                else
                    csSesion = CreateComponenteSesion(principal.Instalacion.IdEmpresaGenerica);
                csSesion.Notificacion = this.Notificacion;

                // Only id, user, access type and the current time are set; the session component's
                // Update uses this object to move the last-action time.
                Sesion s = new Sesion();
                s.IdSesion = pIdSesion;
                s.IdUsuario = pIdUsuario;
                s.TipoAcceso = "Psig";
                s.UltimaAccion = DateTime.Now;

                // The call name "ActualizarHoraUltimaAccion" is passed along with the excepciones
                // list that the update fills.
                csSesion.Update(s, excepciones, "ActualizarHoraUltimaAccion");

                // Returns false when the update recorded no errors and true otherwise; any thrown
                // exception, a PsigException included, is wrapped with code 200.
                if (excepciones.Count == 0)
                    return false;

            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(200), e, 200);
            }
            return true;
        }

        /// <summary>
        /// Valida si los permisos, tienen que se consultados en la base de la empresa. o en la BD AUTH
        /// </summary>
        /// <param name="idUsuario">Identificador de Usuario</param>
        /// <param name="pIdEmpresa">Identificador de empresa</param>
        /// <param name="pControlador">Controlador PSIG</param>
        /// <param name="pAccion">Acccion PSIG</param>
        /// <returns></returns>
        public RetornoValidarPermiso UsuarioValidarPermisoAccionSistema(long idUsuario, long pIdEmpresa, String pControlador, String pAccion, long pIdSesion)
        {
            // Defaults apply to the system user, who is allowed without a session update or
            // permission lookup.
            RetornoValidarPermiso retorno = new RetornoValidarPermiso() { EsValido = true, ValorDeterminado = true };

            try
            {
                Usuario usuario = mContexto.Usuario.Where(u => u.IdUsuario == idUsuario).FirstOrDefault();
                if (usuario != null)
                {
                    
                    // Every permission check by a non-system user also refreshes session activity,
                    // and its error flag is returned as ExpiroSesion.
                    if (!SoyUsuarioSystem(usuario))
                    {
                        retorno.ExpiroSesion = this.UsuarioRealizaAccion(usuario.IdUsuario, pIdSesion);

                        // The company context is reloaded only when the company differs from the
                        // cached mIdEmpresaPermiso, so repeated checks for one company reuse it.
                        if (mIdEmpresaPermiso != pIdEmpresa)
                            GetContextoEmpresa(pIdEmpresa);

                        // With no company context, the exploded permissions in the authentication
                        // database are read, filtered also by company.
                        if (mContextoEmpresa == null)
                        {
                            // AsNoTracking keeps these read-only rows out of the context's change
                            // tracking.
                            var paN = mContexto.PermisoAccionSistemaExplotado.AsNoTracking().Where(pa => pa.IdUsuario == idUsuario && pa.IdEmpresa == pIdEmpresa && pa.ControladorPsig == pControlador && pa.AccionPsig == pAccion).FirstOrDefault();
                            if (paN == null)
                            {
                                // A missing row means no stored answer: the value comes from the
                                // buffer criterion and ValorDeterminado false marks it as not
                                // found.
                                retorno.EsValido = GetBufferCriterioAccionSistema(idUsuario, pIdEmpresa, pControlador, pAccion);
                                retorno.ValorDeterminado = false;
                            }
                            else
                            {
                                retorno.EsValido = paN.CriterioAuthAccionSistema;
                            }
                        }
                        else
                        {
                            //Comparacion no refactorizar IF
                            var permiso = mContextoEmpresa.permisoaccionsistemaexplotado.AsNoTracking().Where(pa => pa.idusuario == idUsuario && pa.controladorpsig == pControlador && pa.accionpsig == pAccion).FirstOrDefault();
                            // The company database's own table is filtered only by user,
                            // controller and action; the same not-found handling as above applies,
                            // using the company variant of the buffer.
                            if (permiso == null)
                            {
                                retorno.EsValido = GetBufferCriterioAccionSistemaEnEmpresa(idUsuario, pIdEmpresa, pControlador, pAccion);
                                retorno.ValorDeterminado = false;
                            }
                            else
                            {
                                retorno.EsValido = permiso.criterioauthaccion;
                            }
                        }
                    }
                }
                else
                {
                    // An unknown user id is refused, with ValorDeterminado false as no stored
                    // permission was found.
                    retorno.EsValido = false;
                    retorno.ValorDeterminado = false;
                }

            }
            catch (Exception e)
            {
                // All failures, including PsigException from the session update, are wrapped with
                // description 357 and code 200.
                throw new PsigException(Constantes.GetDescripcion(357), e, 200);
            }

            return retorno;
        }
        
        /// <summary>
        /// Limpia los permisos que estan en buffer
        /// </summary>
        /// <param name="pIdUsuario">Identificador de Usuario</param>
        /// <param name="pIdSesion">Identificador de la sesion</param>
        /// <returns>Retorna True si se produjeron errores al actualizar la sesion</returns>
        public bool LimpiarBufferPermisos(long pIdUsuario, long pIdSesion)
        {
            try
            {
                // Setting the cached company ids to -1 makes the next check for any other company
                // id reload its context and data.
                this.mIdEmpresaPermisoAccion = -1;
                this.mIdEmpresaPermisoDato = -1;
                this.mIdEmpresaPermiso = -1;
                // Recreates the context from the current connection string, so later reads no
                // longer use the previous context's state.
                this.CrearContexto(this.mConnectionString); //Por si cambio la cadena de conexion
                // Ends with a session activity update, returning true when that update recorded
                // errors.
                return UsuarioRealizaAccion(pIdUsuario, pIdSesion);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(357), e, 200);
            }
        }
        #endregion
    }
}
