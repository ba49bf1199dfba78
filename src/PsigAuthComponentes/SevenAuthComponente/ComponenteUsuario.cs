/*
 * Reads and updates user records and the companies and roles linked to them, all through the
 * mContexto entity context inherited from EntidadesBase<Usuario>. Users are found by id, by
 * UsuarioPsig name or by hash, and the name and id lookups fall back to
 * ComponenteUsuariosEliminados when the active table has no match. The SYSTEM account is handled
 * apart in the company queries: it sees every company with a positive id except each
 * installation's generic company, while other users see only the companies joined to them through
 * EmpresaUsuario. Most methods turn failures into a PsigException with code 201 for
 * InvalidOperationException, 204 for ArgumentNullException and 200 for anything else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using GenericClases;
using UtilesGenerales.Excepciones;
using UtilesGenerales;
namespace SevenAuthComponente
{
    public partial class ComponenteUsuario : EntidadesBase<Usuario>, IDisposable
    {
        /// <summary>
        /// Encryption helper created once per component instance and kept for the component's
        /// lifetime.
        /// </summary>
        private readonly UtilesGenerales.Encriptar.CEncriptador mEncriptar = new UtilesGenerales.Encriptar.CEncriptador();
        PSIGDatos.PsigEntities mContextoEmpresa { get; set; }
        private readonly bool mEsPsig6;
        private long mIdEmpresaPermisoDato = -1;
        private List<BufferCriterioDato> ListaBufferCriterioDato;
        private long mIdEmpresaPermisoAccion = -1;
        private List<BufferCriterioAccionSistema> ListaBufferCriterioAccionSistema;
        private long mIdEmpresaPermiso = -1;
        /// <summary>
        /// Both account names are upper case, so UsuarioGetAll can compare them directly against an
        /// upper-cased column, while the SoyUsuario checks upper-case both sides.
        /// </summary>
        public const string UsuarioSystem = "SYSTEM";
        public const string UsuarioActualizador = "$ACTU";
        /// <summary>
        /// The SYSTEM account's login-attempt limit is private, while the general limit below is
        /// public; both are set to 3.
        /// </summary>
        private const int CantidadIntentosLoginUsuarioSystem = 3;
        public const int CantidadIntentosLoginUsuario = 3;
        public string UrlDomain { get; set; }
        
        /// <summary>
        /// The only constructor that keeps the caller's pEsPsig6 flag; the other two set mEsPsig6
        /// to false.
        /// </summary>
        public ComponenteUsuario(string pConnectionString, string pFullClassNameLockMotor, bool pEsPsig6) :
            base(pConnectionString, pFullClassNameLockMotor)
        {
            mContextoEmpresa = null;
            mEsPsig6 = pEsPsig6;
        }

        /// <summary>
        /// Reuses a context the caller already has, and stores the separate system connection
        /// string in mConnectionString, which UsuarioObtenerId and UsuarioObtenerUsuarioPsig pass
        /// on when they create a ComponenteUsuariosEliminados.
        /// </summary>
        public ComponenteUsuario(SevenDatos.SevenAuthEntities pContext, string pConnectionStringSistema) :
            base(pContext)
        {
            mContextoEmpresa = null;
            mEsPsig6 = false;
            mConnectionString = pConnectionStringSistema;
        }

        /// <summary>
        /// Para todo constructor que use el connectionString, siempre se le debe pasar
        /// el connectionString de SEVENAUTH.
        /// </summary>
        /// <param name="pConnectionString"></param>
        public ComponenteUsuario(string pConnectionString) :
            base(pConnectionString)
        {
            mContextoEmpresa = null;
            mEsPsig6 = false;
        }
        /// <summary>
        /// Compares case-insensitively, so a user stored as "System" or "system" also counts as
        /// SYSTEM. A null pUsuario or a null UsuarioPsig throws at the ToUpper call.
        /// </summary>
        public static bool SoyUsuarioSystem(Usuario pUsuario)
        {
            if (pUsuario.UsuarioPsig.ToUpper() == ComponenteUsuario.UsuarioSystem.ToUpper())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads the user by id and applies the same case-insensitive SYSTEM comparison as the
        /// static overload above.
        /// </summary>
        public bool SoyUsuarioSystem(long pIdUsuario)
        {
            
            if ((mContexto.Usuario.Where(u=>u.IdUsuario==pIdUsuario).FirstOrDefault()).UsuarioPsig.ToUpper() == ComponenteUsuario.UsuarioSystem.ToUpper())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same comparison as SoyUsuarioSystem, made against the "$ACTU" updater account.
        /// </summary>
        public static bool SoyUsuarioActu(Usuario pUsuario)
        {
            if (pUsuario.UsuarioPsig.ToUpper() == ComponenteUsuario.UsuarioActualizador.ToUpper())
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// True as soon as any user row has Rol equal to 20. FirstOrDefault means the query stops
        /// at the first match instead of counting the rows.
        /// </summary>
        public bool ExisteUsuariosParaMantPA()
        {
           return mContexto.Usuario.Where(u=>u.Rol==20).FirstOrDefault() != null;
        }
                
        /// <summary>
        /// Returns null when no user has the id. Only the query itself is inside the try, so only
        /// query errors are wrapped into PsigException.
        /// </summary>
        public Usuario UsuarioGet(long pIdUsuario)
        {
            try
            {
                Usuario Usuario = mContexto.Usuario.Where(u => u.IdUsuario == pIdUsuario).FirstOrDefault();
                return Usuario;
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ex, 200);
            }
        }

        /// <summary>
        /// When the id does not exist, the method does nothing and raises no error.
        /// </summary>
        public void UpdateUsuario(long pIdUsuario, PSIGUsuario pPSIGUsuario)
        {
            try
            {
                Usuario ulUsuario = UsuarioGet(pIdUsuario);
                if (null != ulUsuario)
                {   
                    // Builds a full replacement entity. Email (lower-cased), names, culture, role
                    // and UsuarioPsig come from the DTO. Registration date, password date,
                    // registration state, Hash and VersionFila are copied from the stored row, so
                    // this path never changes them.
                    Usuario UsuarioTemp = new Usuario(pIdUsuario, pPSIGUsuario.Email.ToLower(), pPSIGUsuario.Nombre, pPSIGUsuario.Apellido, pPSIGUsuario.Cultura, ulUsuario.FechaRegistro, ulUsuario.FechaPassword, ulUsuario.EstadoRegistracion, pPSIGUsuario.RolAdministracion, pPSIGUsuario.UsuarioPsig, ulUsuario.Hash, ulUsuario.VersionFila);
                    //es muy necesario para poder actualizar manualmente.
                    Detach(ulUsuario);
                    //se crea para evitar error en métodos comunes por no tener el listado de entidades que se 
                    //deben de actualizar.
                    List<Tuple<string, Exception>> erroresActualizar = new List<Tuple<string, Exception>>();
                    //La entidad se actualiza completamente con Update.
                    this.Update(UsuarioTemp, erroresActualizar, "Entidad");
                }
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ex, 200);
            }
        }

        /// <summary>
        /// Maps the stored user, including Tema and Rol as RolAdministracion, into the PSIGUsuario
        /// DTO. An unknown id leaves pUsuario null, so the property reads fail and surface through
        /// the general catch as a PsigException with code 200.
        /// </summary>
        public PSIGUsuario GetPSIGUsuario(long pIdUsuario)
        {
            try
            {
                Usuario pUsuario = mContexto.Usuario.Where(u => u.IdUsuario == pIdUsuario).FirstOrDefault();

                PSIGUsuario psigUsuario = new PSIGUsuario
                {
                    Email = pUsuario.Email,
                    Nombre = pUsuario.Nombre,
                    Apellido = pUsuario.Apellido,
                    UsuarioPsig = pUsuario.UsuarioPsig,
                    Cultura = pUsuario.Cultura,
                    RolAdministracion = pUsuario.Rol,
                    Tema = pUsuario.Tema
                };
              
                return psigUsuario;
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ex, 200);
            }
        }
        /// <summary>
        /// Matching ignores case, and the argument is trimmed while the stored value is not. For
        /// example, " Juan " finds a stored "JUAN", but a stored "juan " is not found.
        /// </summary>
        public Usuario UsuarioGet(string pUsuarioPsig)
        {
            try
            {
                Usuario Usuario = mContexto.Usuario.Where(u => u.UsuarioPsig.ToLower() == pUsuarioPsig.ToLower().Trim()).FirstOrDefault();
                return Usuario;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ex, 200);
            }
        }
        /// <summary>
        /// Hash lookup with the same rules as the name lookup: case-insensitive, and only the
        /// argument is trimmed. The result is null when nothing matches.
        /// </summary>
        public Usuario UsuarioGetPorHash(string pHash)
        {
            try
            {
                Usuario Usuario = mContexto.Usuario.Where(u => u.Hash.ToLower() == pHash.ToLower().Trim()).FirstOrDefault();
                return Usuario;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(350), ex, 200);
            }
        }
        /// <summary>
        /// Obtiene el id del usuario en función de su nombre.
        /// </summary>
        /// <param name="pUsuarioPsig">Nombre del usuario del que obtener su id</param>
        /// <returns>Id del usuario con el nombre pUsuarioPsig</returns>
        public Int64 UsuarioObtenerId(string pUsuarioPsig)
        {
            // Goes through UsuarioGet(string), so the same case and trim rules apply before the
            // fallback to deleted users.
            Usuario Usuario = this.UsuarioGet(pUsuarioPsig);

            if (Usuario != null)
            {
                return Usuario.IdUsuario;
            }
            else
            {
                //revisar si el usuario fue eliminado.
                ComponenteUsuariosEliminados miComponenteUsuariosEliminado = new ComponenteUsuariosEliminados(this.mContexto, mConnectionString);
                // The deleted-users component is built on this same context and connection string.
                // The result therefore comes from either the active table or the deleted-user
                // store, searched in that order.
                return miComponenteUsuariosEliminado.UsuarioEliminadoGet(pUsuarioPsig).IdUsuario;
            }
        }

        ///<summary>
        ///Obtiene el nombre asociado a un id de usuario, si el id es de un usuario eliminado
        ///devuelve el softname del mismo, si el idsoftname es invalido lanza excepcion
        ///</summary>
        public String UsuarioObtenerUsuarioPsig(Int64 pIdUsuario)
        {   
            // Se busca el usuario con el idUsuario pasado como parámetro
            Usuario Usuario= this.UsuarioGet(pIdUsuario);
            //Preguntamos si se encontró un usuario con idUsuario pasado como parámetro
            if (Usuario != null)
            {
                //Si no es nulo, el pusuario se encontró, se devuelve el nombre de usuario
                return Usuario.UsuarioPsig;
            }
            else
            {
               //Si el usuario es nulo, no se encontró, pudiendo ser un usuario eliminado

                //revisar si el usuario fue eliminado
                ComponenteUsuariosEliminados miComponenteUsuariosEliminado = new ComponenteUsuariosEliminados(this.mContexto, mConnectionString);
                // Same fallback as UsuarioObtenerId, here keyed by id and returning the name.
                return miComponenteUsuariosEliminado.UsuarioEliminadoGet(pIdUsuario).UsuarioPsig;
            }
        }


        /// <summary>
        /// Lists ordinary users only. SYSTEM, $ACTU and every row with IdUsuario of zero or less
        /// are left out. The query is returned unexecuted, so errors raised later while the caller
        /// enumerates it are not wrapped by these catch blocks.
        /// </summary>
        public IQueryable<Usuario> UsuarioGetAll(string pFiltroBusqueda = null)
        {
            try
            {
                // With no filter, rows are sorted by UsuarioPsig in upper case and then by Email.
                // The filtered branch sorts by UsuarioPsig as stored.
                if (pFiltroBusqueda == null)
                {
                    IQueryable<Usuario> Usuario = mContexto.Usuario.Where(
                        u => (u.UsuarioPsig.ToUpper() != ComponenteUsuario.UsuarioSystem)
                        && (u.UsuarioPsig.ToUpper() != ComponenteUsuario.UsuarioActualizador)
                        && (u.IdUsuario > 0)).OrderBy(u => u.UsuarioPsig.ToUpper()).ThenBy(u => u.Email);
                    return Usuario;
                }
                else
                {
                    // The filter is lower-cased once and matched as a substring of the lower-cased
                    // name, surname, email or UsuarioPsig. For example, "gar" matches an Apellido
                    // of "García" or an email of "GARCIA@x".
                    String filtroBusqueda = pFiltroBusqueda.ToLower();
                    IQueryable<Usuario> Usuario = mContexto.Usuario
                        .Where(
                        u => (u.UsuarioPsig.ToUpper() != ComponenteUsuario.UsuarioSystem)
                        && (u.UsuarioPsig.ToUpper() != ComponenteUsuario.UsuarioActualizador)
                        && (u.IdUsuario > 0)
                        && (
                        u.Nombre.ToLower().Contains(filtroBusqueda)
                        || u.Apellido.ToLower().Contains(filtroBusqueda)
                        || u.Email.ToLower().Contains(filtroBusqueda)
                        || u.UsuarioPsig.ToLower().Contains(filtroBusqueda)
                        )
                        ).OrderBy(u => u.UsuarioPsig).ThenBy(u => u.Email);
                    return Usuario;
                }
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(351), ex, 204);
            }            
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(351), ex, 200);
            }
        }

        /// <summary>
        /// Returns the unexecuted query of the user's company links, so the caller decides when it
        /// runs.
        /// </summary>
        public IQueryable<EmpresaUsuario> UsuarioGetAllEmpresaUsuario(long pIdUsuario)
        {
            try
            {
                return mContexto.EmpresaUsuario.Where(eu => eu.IdUsuario == pIdUsuario);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 200);
            }
        }

        /// <summary>
        /// For SYSTEM, returns every company with a positive id that is not its installation's
        /// generic company, ignoring EmpresaUsuario. For other users, returns the companies reached
        /// through their own links, with Distinct removing repeats.
        /// </summary>
        public IEnumerable<Empresa> UsuarioGetEmpresas(long pIdUsuario)
        {
            try
            {
                if (SoyUsuarioSystem(this.UsuarioGet(pIdUsuario)))
                {
                    return mContexto.Empresa.Where(emp => emp.IdEmpresa > 0 && emp.Instalacion.IdEmpresaGenerica != emp.IdEmpresa).OrderBy(e => e.Descripcion);
                }
                else
                {
                    return mContexto.EmpresaUsuario.Where(eu => eu.IdUsuario == pIdUsuario).Select(eu => eu.Empresa).OrderBy(e => e.Descripcion).Distinct();
                }
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 200);
            }
        }
        /// <summary>
        /// For SYSTEM, returns the link rows of every user for every positive company id, not just
        /// SYSTEM's own links.
        /// </summary>
        public IEnumerable<EmpresaUsuario> UsuarioGetEmpresaUsuario(long pIdUsuario)
        {
            try
            {
                if (SoyUsuarioSystem(this.UsuarioGet(pIdUsuario)))
                {
                    return mContexto.EmpresaUsuario.Where(emp => emp.IdEmpresa > 0);
                }
                else
                {
                    return mContexto.EmpresaUsuario.Where(eu => eu.IdUsuario == pIdUsuario).Distinct();
                }
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 200);
            }
        }

        /// <summary>
        /// Chooses companies exactly as UsuarioGetEmpresas does, then copies them into PSIGEmpresa
        /// objects. The foreach runs the query inside the try, so database errors raised during
        /// enumeration are also wrapped.
        /// </summary>
        public List<PSIGEmpresa> UsuarioGetPSIGEmpresas(long pIdUsuario)
        {
            try
            {
                IEnumerable<Empresa> empr;
                if (SoyUsuarioSystem(this.UsuarioGet(pIdUsuario)))
                {
                    empr = mContexto.Empresa.Where(emp => emp.IdEmpresa > 0 && emp.IdEmpresa != emp.Instalacion.IdEmpresaGenerica).OrderBy(e => e.Descripcion);
                }
                else
                {
                    empr= mContexto.EmpresaUsuario.Where(eu => eu.IdUsuario == pIdUsuario).Select(eu => eu.Empresa).OrderBy(e => e.Descripcion).Distinct();
                }

                List<PSIGEmpresa> psigEmpresa = new List<PSIGEmpresa>();
                foreach (Empresa EmpresaTemp in empr)
                {
                    PSIGEmpresa psigEmpresaGet = new PSIGEmpresa();
                    psigEmpresaGet.IdEmpresa = EmpresaTemp.IdEmpresa;
                    psigEmpresaGet.Descripcion = EmpresaTemp.Descripcion;
                    psigEmpresaGet.NombreBiblioteca = EmpresaTemp.NombreBiblioteca;
                    psigEmpresaGet.IdInstalacion = EmpresaTemp.IdInstalacion;
                    psigEmpresa.Add(psigEmpresaGet);
                }
                return psigEmpresa;
            }

            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 200);
            }
        }

        /// <summary>
        /// Returns companies the user is not linked to yet, leaving out id 0 and every
        /// installation's generic company. For example, a user linked to companies 3, 5 and 3 again
        /// gets the list [3, 5] after Distinct, and the result holds all other eligible companies.
        /// Unlike UsuarioGetEmpresas, this makes no exception for SYSTEM.
        /// </summary>
        public IEnumerable<Empresa> UsuarioGetEmpresasDisponibles(long pIdUsuario)
        {
            try
            {
                IQueryable<EmpresaUsuario> empresas = this.UsuarioGetAllEmpresaUsuario(pIdUsuario);
                List<long> listaIdEmpresasAsociadas = new List<long>();

                // Enumerating the links runs the query here, so the id list is already in memory
                // when the Contains filter below uses it.
                foreach (EmpresaUsuario ea in empresas)
                {
                    listaIdEmpresasAsociadas.Add(ea.IdEmpresa);
                }
                listaIdEmpresasAsociadas = listaIdEmpresasAsociadas.Distinct().ToList();
                // ToList runs the query before returning, so a caller gets a fixed list and not a
                // live query.
                return mContexto.Empresa.Where(e => !listaIdEmpresasAsociadas.Contains(e.IdEmpresa) && e.IdEmpresa != 0 && e.IdEmpresa != e.Instalacion.IdEmpresaGenerica).OrderBy(e => e.Descripcion).ToList();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 200);
            }
        }

        /// <summary>
        /// Loads all of the user's role links first, then keeps in memory only those whose
        /// RolEmpresa belongs to pIdEmpresa. The result is an empty list when none match.
        /// </summary>
        public IEnumerable<RolEmpresaUsuario> UsuarioGetEmpresaRol(long pIdUsuario, long pIdEmpresa)
        {
            try
            {
                List<RolEmpresaUsuario> rolempresaUsuario = mContexto.RolEmpresaUsuario.Where(u => u.IdUsuario == pIdUsuario).ToList();
                List<RolEmpresaUsuario> rolempresaUsuarioEmpresa = new List<RolEmpresaUsuario>();

                foreach (RolEmpresaUsuario rEU in rolempresaUsuario)
                {
                    if (rEU.RolEmpresa.IdEmpresa == pIdEmpresa)
                    {
                        rolempresaUsuarioEmpresa.Add(rEU);
                    }
                }
                return rolempresaUsuarioEmpresa;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 200);
            }
        }
        
        /// <summary>
        /// Despite the parameter name, pIdRol is compared with IdRolEmpresa. The ids of users
        /// holding that role are returned only when the role's company is pIdEmpresa, so a role of
        /// another company gives an empty list.
        /// </summary>
        public IEnumerable<long> GetUsuariosEmpresaRol(long pIdRol, long pIdEmpresa)
        {
            try
            {
                IQueryable<RolEmpresaUsuario> rolempresaUsuario = mContexto.RolEmpresaUsuario.Where(u => u.IdRolEmpresa == pIdRol);
                List<long> rolempresaUsuarioEmpresa = new List<long>();

                foreach (RolEmpresaUsuario rEU in rolempresaUsuario)
                {
                    if (rEU.RolEmpresa.IdEmpresa == pIdEmpresa)
                    {
                        rolempresaUsuarioEmpresa.Add(rEU.IdUsuario);
                    }
                }
                return rolempresaUsuarioEmpresa;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(356), ex, 200);
            }
        }

        /// <summary>
        /// For SYSTEM, returns the first eligible company in Descripcion order. For other users,
        /// the company of the link chosen by UsuarioGetEmpresaUsuarioPrincipal is returned, or null
        /// when the user has no links.
        /// </summary>
        public Empresa UsuarioGetEmpresaPrincipal(long pIdUsuario)
        {
            try
            {
                if (SoyUsuarioSystem(this.UsuarioGet(pIdUsuario)))
                {
                    // Uses the same company filter as UsuarioGetEmpresas, so SYSTEM's main company
                    // is the alphabetically first company in that list.
                    return mContexto.Empresa.Where(emp => emp.IdEmpresa > 0 && emp.Instalacion.IdEmpresaGenerica != emp.IdEmpresa).OrderBy(x => x.Descripcion).FirstOrDefault();
                }
                EmpresaUsuario empUsuPrincipal = this.UsuarioGetEmpresaUsuarioPrincipal(pIdUsuario);
                return empUsuPrincipal == null ? null : empUsuPrincipal.Empresa;
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 200);
            }
        }

                
        /// <summary>
        /// For a non-SYSTEM user, prefers the link flagged EmpresaPrincipal, then falls back to any
        /// link of that user, and returns null when there are none.
        /// </summary>
        public EmpresaUsuario UsuarioGetEmpresaUsuarioPrincipal(long pIdUsuario)
        {
            try
            {
                if (SoyUsuarioSystem(this.UsuarioGet(pIdUsuario)))
                {
                    // For SYSTEM, takes any existing link of any user to an eligible company. No
                    // OrderBy is applied, so which row comes back is not fixed.
                    EmpresaUsuario empUsu = mContexto.EmpresaUsuario.Where(emp => emp.IdEmpresa > 0 && emp.Empresa.Instalacion.IdEmpresaGenerica != emp.IdEmpresa).FirstOrDefault();
                    if (empUsu == null)
                    {
                        Empresa empre = mContexto.Empresa.Where(emp => emp.IdEmpresa > 0 && emp.Instalacion.IdEmpresaGenerica != emp.IdEmpresa).FirstOrDefault();
                        if (empre != null)
                            return new EmpresaUsuario { IdEmpresa = empre.IdEmpresa, URLInicial = null, Empresa = empre };
                        return null;
                    }
                    return empUsu;
                }
                EmpresaUsuario eu = mContexto.EmpresaUsuario.Where(eu0 => eu0.EmpresaPrincipal && eu0.IdUsuario == pIdUsuario).FirstOrDefault();
                if (eu == null)
                    return mContexto.EmpresaUsuario.Where(eu1 => eu1.IdUsuario == pIdUsuario).FirstOrDefault();
                return eu;
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 200);
            }
        }

        /// <summary>
        /// Returns the single link between the company and the user, or null when the user is not
        /// linked to that company.
        /// </summary>
        public EmpresaUsuario UsuarioGetEmpresaUsuario(long pIdEmpresa, long pIdUsuario)
        {
            try
            {
                return mContexto.EmpresaUsuario
                    .Where(empUsu => empUsu.IdEmpresa == pIdEmpresa 
                        && empUsu.IdUsuario == pIdUsuario)
                            .FirstOrDefault();
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 
                    200);
            }
        }


        /// <summary>
        /// Returns the user's assignment to one company role, or null when the user does not hold
        /// it.
        /// </summary>
        public RolEmpresaUsuario UsuarioGetRolEmpresaUsuario(long pIdRolEmpresa, long pIdUsuario)
        {
            try
            {
                return mContexto.RolEmpresaUsuario
                    .Where(rolEmpUsu => rolEmpUsu.IdRolEmpresa == pIdRolEmpresa
                        && rolEmpUsu.IdUsuario == pIdUsuario)
                            .FirstOrDefault();
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex,
                    200);
            }
        }


        /// <summary>
        /// True only for users in the active table. Unlike UsuarioObtenerUsuarioPsig, it does not
        /// look at deleted users.
        /// </summary>
        public Boolean UsuarioExiste(Int64 pIdUsuario)
        {
            try
            {
                return mContexto.Usuario
                    .Where(u => u.IdUsuario == pIdUsuario)
                        .FirstOrDefault() != null;
            }
            catch (InvalidOperationException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 201);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(352), ex, 200);                  
            }
        }

    }
}
