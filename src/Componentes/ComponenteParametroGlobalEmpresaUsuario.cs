/*
 * Reads and writes per-company values of global parameters: each getter looks up the parameter
 * definition by name, then takes the first value row for the company, and falls back to a fixed
 * default when either is missing. Writes go through the base class's Insert/Update, which reach
 * DoInsert and DoUpdate here, while DoDeleteList and ParametroModificar take a row lock through
 * mAssemblyLock inside a database transaction before they change anything. The lock retry count
 * comes from the "IntentosBloqueoRegistro" parameter of the installation's generic company, so
 * reads and locked writes share the same context, mContexto.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using System;
using System.Data.SqlClient;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using SevenDatos;
using UtilesLogEntidad;
using System.Data.Entity.Core;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using PsigInterfaces;

namespace SevenAuthComponente
{
    /// <summary>
    /// Entity component for ParametroGlobalEmpresaUsuario rows, whose key is the four fields
    /// IdParametroGlobal, IdEmpresa, IdUsuario and IdTerminal, used together in every lock and key
    /// copy below.
    /// </summary>
    public class ComponenteParametroGlobalEmpresaUsuario : EntidadesBase<ParametroGlobalEmpresaUsuario>, IDisposable
    {
        /// <summary>
        /// Set only by the two constructors that take pEsPsig6; with any other constructor it stays
        /// false.
        /// </summary>
        public readonly bool mEsPsig6;

        public ComponenteParametroGlobalEmpresaUsuario(string pConnectionString) : base(pConnectionString) { }

        /// <summary>
        /// pTracerFullClassName is accepted but is not passed to the base constructor.
        /// </summary>
        public ComponenteParametroGlobalEmpresaUsuario(string pConnectionString, string pTracerFullClassName, string pFullClassNameLockMotor) : base(pConnectionString, pFullClassNameLockMotor) { }

        public ComponenteParametroGlobalEmpresaUsuario(SevenAuthEntities pContext) : base(pContext) { }

        /// <summary>
        /// Replaces mConnectionString after the base constructor runs, so the helper components
        /// built later from it (ComponenteParametroGlobal on insert, ComponenteEmpresa on modify)
        /// use this system connection string.
        /// </summary>
        public ComponenteParametroGlobalEmpresaUsuario(SevenAuthEntities pContext, string pConnectionStringSistema) : base(pContext)    { mConnectionString = pConnectionStringSistema; }

        public ComponenteParametroGlobalEmpresaUsuario(string pConnectionString, string pFullClassNameLockMotor, bool pEsPsig6) : base(pConnectionString, pFullClassNameLockMotor) { mEsPsig6 = pEsPsig6; }

        public ComponenteParametroGlobalEmpresaUsuario(SevenAuthEntities pContext, string pConnectionStringSistema, string pFullClassNameLockMotor, bool pEsPsig6) : base(pContext, pConnectionStringSistema, pFullClassNameLockMotor) { mEsPsig6 = pEsPsig6; }

        /// <summary>
        /// Adds nothing to the base disposal; the context and connection stay owned by the base
        /// class.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }

        /// <summary>
        /// Returns the stored value of the "PM" parameter as it is, or null when the definition or
        /// the company row is missing.
        /// </summary>
        public string GetPMEncriptada(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "PM");
            
            if(lParamGlobEmpUsu != null)
                return lParamGlobEmpUsu.Valor;
            else
                return null;
        }

        /// <summary>
        /// Falls back to "ES" when the "CulturaInstalacion" parameter has no definition or no row
        /// for the company.
        /// </summary>
        public string GetCulturaInstalacion(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "CulturaInstalacion");

            if (lParamGlobEmpUsu != null)
                return lParamGlobEmpUsu.Valor;
            else
                return "ES";
        }

        /// <summary>
        /// Returns true only for the text "true" in any letter case; any other value, such as "1"
        /// or "yes", and a missing row all give false.
        /// </summary>
        public bool GetCriterioAnteAusencia(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "CriterioAnteAusencia");

            // Short-circuit evaluation keeps Valor from being read when no row was found.
            if (lParamGlobEmpUsu != null && lParamGlobEmpUsu.Valor.ToLower() == "true")        
                return true;
            else
                return false;
        }

        public bool GetCriterioAnteContradiccion(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "CriterioAnteContradiccion");

            if (lParamGlobEmpUsu != null && lParamGlobEmpUsu.Valor.ToLower() == "true")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Same rule as the criterion getters: only a case-insensitive "true" in the "numero" row
        /// counts; a missing row gives false.
        /// </summary>
        public bool GetContraseñaExigeNumero(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "numero");

            if (lParamGlobEmpUsu != null)
            {
                // The inner null test repeats the outer one, so only the text comparison decides
                // the result here.
                if (lParamGlobEmpUsu != null && lParamGlobEmpUsu.Valor.ToLower() == "true")
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Only a value equal to "true" after lower-casing makes uppercase letters required; a
        /// missing row or any other text gives false.
        /// </summary>
        public bool GetContraseñaExigeMayusculas(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "mayuscula");

            if (lParamGlobEmpUsu != null)
            {
                if (lParamGlobEmpUsu.Valor.ToLower().Equals("true"))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Lowercase letters are required only when the "minuscula" row holds "true" in any case.
        /// </summary>
        public bool GetContraseñaExigeMinusculas(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "minuscula");

            if (lParamGlobEmpUsu != null)
            {
                if (lParamGlobEmpUsu.Valor.ToLower().Equals("true"))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Symbols are required only when the "simbolo" row holds "true" in any case.
        /// </summary>
        public bool GetContraseñaExigeSimbolos(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "simbolo");

            if (lParamGlobEmpUsu != null)
            {
                if (lParamGlobEmpUsu.Valor.ToLower().Equals("true"))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Returns -1 only when no row exists; unlike the other numeric getters it uses int.Parse,
        /// so a non-numeric value throws a FormatException instead of falling back.
        /// </summary>
        public int GetContraseñaLargoMinimo(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "largo minimo");

            if (lParamGlobEmpUsu != null)
                return int.Parse(lParamGlobEmpUsu.Valor.ToString());
            else
                return -1;
        }

        /// <summary>
        /// Default of 10 applies both to a missing row and to text that int.TryParse rejects; a
        /// parsed value is returned as it is, even 0 or negative.
        /// </summary>
        public int GetCantidadLineasVisualizar(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "CantidadLineasVisualizar");

            if (lParamGlobEmpUsu != null)
            {
                int lValor;
                // For example "25" returns 25, while "" or "abc" returns 10.
                if (int.TryParse(lParamGlobEmpUsu.Valor, out lValor))
                    return lValor;
                else
                    return 10; //Valor default si no tiene seteado parametro global
            }
            else
                return 10; //Valor default si no tiene seteado parametro global
        }

        /// <summary>
        /// Clamps the login attempt count: a missing row, unparseable text or any value below 1
        /// gives 3, so "0" or "-2" becomes 3 while "5" stays 5.
        /// </summary>
        public int GetCantidadIntentosLogin(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "IntentosLoginPosibles");

            if (lParamGlobEmpUsu != null)
            {
                int lValor;
                if (int.TryParse(lParamGlobEmpUsu.Valor, out lValor))
                {
                    // Zero is rejected here because it would leave no attempts at all.
                    if (lValor < 1)
                        return 3; //Valor default si no tiene seteado parametro global
                    else
                        return lValor;
                }
                else
                    return 3; //Valor default si no tiene seteado parametro global
            }
            else
                return 3; //Valor default si no tiene seteado parametro global
        }

        /// <summary>
        /// Lockout minutes are never negative: a missing row or unparseable text gives 0, and "-10"
        /// becomes 0, while "15" stays 15.
        /// </summary>
        public int GetMinutosBlockeoLogin(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "MinutosBlockeoLoginError");

            if (lParamGlobEmpUsu != null)
            {
                int lValor;
                if (int.TryParse(lParamGlobEmpUsu.Valor, out lValor))
                {
                    // Only negative values are replaced; 0 passes through as a valid value.
                    if (lValor < 0)
                        return 0; //Valor default si no tiene seteado parametro global
                    else
                        return lValor;
                }
                else
                    return 0; //Valor default si no tiene seteado parametro global
            }
            else
                return 0; //Valor default si no tiene seteado parametro global
        }

        /// <summary>
        /// Default of 5 for a missing row or unparseable text; any parsed integer, including 0 or
        /// negative, is returned unchanged.
        /// </summary>
        public int GetCantidadAccionesPorSesion(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "CantidadAccionesPorSesion");

            if (lParamGlobEmpUsu != null)
            {
                int lValor;
                if (int.TryParse(lParamGlobEmpUsu.Valor, out lValor))
                    return lValor;
                else
                    return 5; //Valor default si no tiene seteado parametro global
            }
            else
                return 5; //Valor default si no tiene seteado parametro global
        }

        /// <summary>
        /// Returns the stored channel text unchanged, with the literal "mailGmail" only when no row
        /// exists.
        /// </summary>
        public string GetCanalEnvioMail(long pIdEmpresa)
        {
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(pIdEmpresa, "CanalEnvioMail");

            if (lParamGlobEmpUsu != null)
                return lParamGlobEmpUsu.Valor;
            else
                return "mailGmail"; //Valor default si no tiene seteado parametro global
        }

        /// <summary>
        /// Finds the single row matching all four key fields, including user and terminal, unlike
        /// ParametroGetPorNombre, which matches only company and parameter.
        /// </summary>
        public ParametroGlobalEmpresaUsuario ParametroGlobalEmpresaUsuarioGet(long pIdParametroGlobal, long pIdEmpresa, long? pIdUsuario, long? pIdTerminal)
        {
            try
            {
                // FirstOrDefault yields null when no row matches; the query runs immediately, so
                // its errors are caught below.
                return mContexto.ParametroGlobalEmpresaUsuario.Where(p => p.IdParametroGlobal == pIdParametroGlobal && p.IdEmpresa == pIdEmpresa && p.IdUsuario == pIdUsuario && p.IdTerminal == pIdTerminal).FirstOrDefault();
            }
            catch(ArgumentNullException ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Resolves a parameter name to its row for the company in two queries: first the
        /// definition whose name matches after trimming and lower-casing both sides, so " PM " and
        /// "pm" find the same definition, then the first row for that company and definition.
        /// </summary>
        public ParametroGlobalEmpresaUsuario ParametroGetPorNombre(long pIdEmpresa, string pNombreParametro)
        {
            try
            {
                //Obtengo el id del parametro global a traves del nombre
                ParametroGlobal lParamGl = mContexto.ParametroGlobal.Where(pg => pg.Nombre.Trim().ToLower() == pNombreParametro.Trim().ToLower()).FirstOrDefault();

                // An unknown name yields null, which every getter above turns into its default.
                if (lParamGl == null)
                    return null;

                // Copied to a local so the second query compares against a plain value rather than
                // the entity.
                long pIdParametro = lParamGl.IdParametroGlobal;

                // User and terminal are not filtered, so when several user or terminal rows exist
                // for the company, whichever the database returns first is used.
                return mContexto.ParametroGlobalEmpresaUsuario.Where(p => p.IdEmpresa == pIdEmpresa && p.IdParametroGlobal == pIdParametro).FirstOrDefault();
                
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Creates the "PM" row for the installation's generic company with user and terminal 0 and
        /// version 0, so the "PM" definition must already exist; a null lookup result would fail on
        /// IdParametroGlobal.
        /// </summary>
        public void InsertParametroGlobalPMEncriptado(long pIdEmpresaGenericaInstalacion, string pPrograma, string pXmlStringEncriptado)
        {
            // The definition is looked up through a separate ComponenteParametroGlobal built from
            // mConnectionString, not through mContexto.
            ComponenteParametroGlobal lComponenteParametroGlobal = new ComponenteParametroGlobal(mConnectionString);
            ParametroGlobal lParamGl = lComponenteParametroGlobal.ParametroGetPorNombre(pIdEmpresaGenericaInstalacion, "PM");
            ParametroGlobalEmpresaUsuario lNuevoParamGlobEmpUsu = new ParametroGlobalEmpresaUsuario
            {
                IdParametroGlobal = lParamGl.IdParametroGlobal,
                IdEmpresa = pIdEmpresaGenericaInstalacion,
                IdUsuario = 0,
                IdTerminal = 0,
                Valor = pXmlStringEncriptado,
                VersionFila = 0  
            };

            // Insert reports failures by adding entries to this list, so it has to be checked
            // after the call.
            List<Tuple<string, Exception>> lValidaciones = new List<Tuple<string, Exception>>();
            Insert(lNuevoParamGlobEmpUsu, lValidaciones, pPrograma);
            // Any collected validation error is turned into a single PsigException with code 700
            // and a message built from all entries.
            if (UtilesGral.ExistenErroresDeValidacion(lValidaciones))
                throw new PsigException(UtilesGral.GetMensajeValidacion(lValidaciones), 700);
        }

        /// <summary>
        /// Replaces the "PM" value of an existing row, so it requires that the row already exists;
        /// the key fields and VersionFila are copied from the stored row and only Valor changes.
        /// </summary>
        public void ModificarParametroGlobalPMEncriptado(long pIdEmpresaGenericaInstalacion, string pPrograma, string pXmlStringEncriptado)
        {
            // Uses the name lookup, so it picks the first "PM" row for the company whatever its
            // user and terminal.
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsuarioAnterior = ParametroGetPorNombre(pIdEmpresaGenericaInstalacion, "PM");
            // A new instance is built instead of editing the loaded one, so the loaded entity is
            // not changed while it is tracked.
            ParametroGlobalEmpresaUsuario lParamGlobEmpUsuarioEncriptado = new ParametroGlobalEmpresaUsuario
            {
                IdParametroGlobal = lParamGlobEmpUsuarioAnterior.IdParametroGlobal,
                IdEmpresa = lParamGlobEmpUsuarioAnterior.IdEmpresa,
                IdUsuario = lParamGlobEmpUsuarioAnterior.IdUsuario,
                IdTerminal = lParamGlobEmpUsuarioAnterior.IdTerminal,
                Valor = pXmlStringEncriptado, 
                VersionFila = lParamGlobEmpUsuarioAnterior.VersionFila
            };

            List<Tuple<string, Exception>> lValidaciones = new List<Tuple<string, Exception>>();
            // Detach runs on the loaded row before Update receives a separate instance carrying
            // the same key values.
            Detach(lParamGlobEmpUsuarioAnterior);
            Update(lParamGlobEmpUsuarioEncriptado, lValidaciones, pPrograma);
            // Validation errors collected by Update are raised as one PsigException with code 700.
            if (UtilesGral.ExistenErroresDeValidacion(lValidaciones))
                throw new PsigException(UtilesGral.GetMensajeValidacion(lValidaciones), 700);
        }

        /// <summary>
        /// Loads every definition into memory with no filter and no error wrapping.
        /// </summary>
        public IEnumerable<ParametroGlobal> GetParametrosGlobales()
        {
            return mContexto.ParametroGlobal.ToList<ParametroGlobal>();
        }

        /// <summary>
        /// Lists the definitions that have no value row for this exact company, user and terminal,
        /// optionally restricted to one Clasificacion; null means all classifications.
        /// </summary>
        public IEnumerable<ParametroGlobal> GetParametrosGlobalesNoAsignados(long pIdEmpresa, long pIdUsuario, long pIdTerminal, string pClasificacion)
        {
            try
            {
                // Assigned rows are loaded for company and user across all terminals, and the
                // terminal is matched in memory below.
                List<ParametroGlobalEmpresaUsuario> lParametrosAsignados = GetParametrosGlobalesEmpresaUsuario(pIdEmpresa, pIdUsuario).ToList();
                List<ParametroGlobal> lParametrosGlobales = null;

                if (pClasificacion == null)
                    lParametrosGlobales = mContexto.ParametroGlobal.ToList();
                else
                    lParametrosGlobales = mContexto.ParametroGlobal.Where(pg => pg.Clasificacion == pClasificacion).ToList();

                // Example: if user 7 has a row for definition 5 on terminal 0, definition 5 is
                // left out for pIdTerminal 0 but included for pIdTerminal 2.
                List<ParametroGlobal> lParamGlobalNoAsignados = new List<ParametroGlobal>();
                foreach (ParametroGlobal unParamGl in lParametrosGlobales)
                {
                    // The company and user tests repeat the query filter; the terminal test is the
                    // one that narrows the match.
                    if (!lParametrosAsignados.Exists(pgeu => pgeu.IdParametroGlobal == unParamGl.IdParametroGlobal && pgeu.IdEmpresa == pIdEmpresa && pgeu.IdUsuario == pIdUsuario && pgeu.IdTerminal == pIdTerminal))
                        lParamGlobalNoAsignados.Add(unParamGl);
                }
                return lParamGlobalNoAsignados;
            }
            catch (ArgumentNullException ex)
            {
                // Both catch blocks use description 356 and differ only in the code, 204 for a
                // null argument and 200 for anything else.
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(356), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(356), ex, 200);
            }
        }

        /// <summary>
        /// Returns an unexecuted query for the company and user rows across all terminals, ordered
        /// by the definition's Clasificacion.
        /// </summary>
        public IEnumerable<ParametroGlobalEmpresaUsuario> GetParametrosGlobalesEmpresaUsuario(long pIdEmpresa, long pIdUsuario)
        {
            try
            {
                // The query runs when the caller enumerates it, so the catch blocks here cover
                // only building it, not database errors during enumeration.
                return mContexto.ParametroGlobalEmpresaUsuario
                    .Where(peu => peu.IdEmpresa == pIdEmpresa && peu.IdUsuario == pIdUsuario)
                    .OrderBy(pge => pge.ParametroGlobal.Clasificacion);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(356), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(356), ex, 200);
            }
        }

        /// <summary>
        /// Deletes the given rows in one transaction, locking each row first, and returns key-only
        /// copies of the rows it was given.
        /// </summary>
        protected override List<ParametroGlobalEmpresaUsuario> DoDeleteList(List<ParametroGlobalEmpresaUsuario> pList, List<Tuple<string, Exception>> pValidaciones)
        {
            // The key-only copies are built before deletion, so the returned list carries no
            // tracked or removed entity.
            List<ParametroGlobalEmpresaUsuario> lRetorno = new List<ParametroGlobalEmpresaUsuario>();

            // A null list gives an empty result, and so does an empty list, without opening a
            // connection.
            if (pList != null)
            {
                foreach (ParametroGlobalEmpresaUsuario paramGlobEmpUsuario in pList)
                {
                    ParametroGlobalEmpresaUsuario unParamEmp = new ParametroGlobalEmpresaUsuario();
                    unParamEmp.IdParametroGlobal = paramGlobEmpUsuario.IdParametroGlobal;
                    unParamEmp.IdEmpresa = paramGlobEmpUsuario.IdEmpresa;
                    unParamEmp.IdUsuario = paramGlobEmpUsuario.IdUsuario;
                    unParamEmp.IdTerminal = paramGlobEmpUsuario.IdTerminal;
                    lRetorno.Add(unParamEmp);
                }
            }

            if (pList != null && pList.Count > 0)
            {
                // Connection, transaction and lock helper are set up in this order, and the
                // context is then bound to the transaction so the lock statements and SaveChanges
                // run in it.
                DbTransaction lTransaccion = null;
                UtilesConexion.OpenConnection(mContexto);
                UtilesConexion.BeginTransaction(mContexto, ref lTransaccion);
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(lTransaccion);

                try
                {                                      
                    // Each row reads its own lock retry count from the generic company of its
                    // company's installation, so rows from different installations can use
                    // different counts.
                    foreach (ParametroGlobalEmpresaUsuario paramGlobEmpUsuario in pList)
                    {
                        // Stays null when the parameter is missing, so the lock call gets no
                        // explicit retry count.
                        int? lIntentosBloqueoRegistro = null;
                        ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = ParametroGetPorNombre(paramGlobEmpUsuario.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");

                        if (lParamGlobEmpUsu != null)
                        {
                            // Convert.ToInt32 turns a null Valor into 0, while non-numeric text
                            // throws and rolls back the whole batch.
                            lIntentosBloqueoRegistro = Convert.ToInt32(lParamGlobEmpUsu.Valor);
                        }

                        // Reloads the stored row by its full key; the key values for the lock are
                        // taken from this stored row.
                        ParametroGlobalEmpresaUsuario lParamGlobEmpUsuarioAnterior = ParametroGlobalEmpresaUsuarioGet(paramGlobEmpUsuario.IdParametroGlobal, paramGlobEmpUsuario.IdEmpresa, paramGlobEmpUsuario.IdUsuario, paramGlobEmpUsuario.IdTerminal);
                        string[] lFieldsNames = new string[] { "IdParametroGlobal", "IdEmpresa", "IdUsuario", "IdTerminal" };
                        object[] lFieldValues = new object[] { lParamGlobEmpUsuarioAnterior.IdParametroGlobal, lParamGlobEmpUsuarioAnterior.IdEmpresa, lParamGlobEmpUsuarioAnterior.IdUsuario, lParamGlobEmpUsuarioAnterior.IdTerminal };
                        ParametroGlobalEmpresaUsuario lParamGlobEmpUsuarioLocked;
                        // Gets the locked instance of the same row through the lock helper, inside
                        // the open transaction.
                        mAssemblyLock.EjecutarSentenciaLock<ParametroGlobalEmpresaUsuario>(mContexto, lFieldsNames, lFieldValues, out lParamGlobEmpUsuarioLocked, lIntentosBloqueoRegistro, "");

                        // The reloaded row is detached first, so the locked instance can be
                        // attached under the same key.
                        mContexto.Entry(lParamGlobEmpUsuarioAnterior).State = System.Data.Entity.EntityState.Detached;
                        mContexto.ParametroGlobalEmpresaUsuario.Attach(lParamGlobEmpUsuarioLocked);

                        // The key values are written back from the stored row before Remove.
                        lParamGlobEmpUsuarioLocked.IdParametroGlobal = lParamGlobEmpUsuarioAnterior.IdParametroGlobal;
                        lParamGlobEmpUsuarioLocked.IdEmpresa = lParamGlobEmpUsuarioAnterior.IdEmpresa;
                        lParamGlobEmpUsuarioLocked.IdUsuario = lParamGlobEmpUsuarioAnterior.IdUsuario;
                        lParamGlobEmpUsuarioLocked.IdTerminal = lParamGlobEmpUsuarioAnterior.IdTerminal;
                        mContexto.ParametroGlobalEmpresaUsuario.Remove(lParamGlobEmpUsuarioLocked);
                    }

                    // All removals are saved together and committed once, so either every row is
                    // deleted or, on any error, none is.
                    mContexto.SaveChanges();
                    lTransaccion.Commit();

                    return lRetorno;
                }
                catch (Exception ex)
                {
                    // Any failure rolls back the whole batch; a PsigException is then rethrown
                    // unchanged, and other exceptions are mapped to a code.
                    lTransaccion.Rollback();
                    if (ex is PsigException)
                        throw ex;

                    // Each type test that matches overwrites the code, so when an exception
                    // matches more than one type, the later test decides.
                    int lIdObtenido = 200;

                    if (ex is OptimisticConcurrencyException)
                        lIdObtenido = 121;
                    if (ex is ArgumentNullException)
                        lIdObtenido = 204;
                    if (ex is NotSupportedException)
                        lIdObtenido = 203;
                    if (ex is ObjectDisposedException)
                        lIdObtenido = 202;
                    if (ex is InvalidOperationException)
                        lIdObtenido = 201;

                    throw new PsigException(String.Format(UtilesGenerales.Constantes.GetDescripcion(354), UtilesGenerales.Constantes.GetDescripcion(400)), ex, lIdObtenido);
                }
                finally
                {
                    // Runs on both success and failure, so the connection opened above is always
                    // closed here.
                    mContexto.Database.Connection.Close();
                }
            }

            // Reached only for a null or empty list.
            return lRetorno;
        }

        /// <summary>
        /// Adds the row and saves it through the lock helper's SaveChanges, with no explicit
        /// transaction of its own; the stored entity is returned.
        /// </summary>
        protected override ParametroGlobalEmpresaUsuario DoInsert(ParametroGlobalEmpresaUsuario pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            try
            {
                LoadAssemblyLock();
                mContexto.ParametroGlobalEmpresaUsuario.Add(pObjeto);

                try
                {
                    // A PsigException from the save is rewrapped with a description from
                    // ConstantesParametro under the same code, and the outer catch lets it through
                    // unchanged.
                    mAssemblyLock.SaveChanges(mContexto);
                }
                catch (PsigException ex)
                {
                    throw new PsigException(SevenUtilidades.ConstantesParametro.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                }

                return pObjeto;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(204), ex, 204);
            }
            catch (OptimisticConcurrencyException ex)
            {
                int lCodError = 121;
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(lCodError), ex, lCodError);
            }
            catch (PsigException ex)
            {
                // Placed after the more specific catch blocks, so PsigException is not converted
                // to code 200 by the general catch below.
                throw ex;
            }
            catch (Exception ex)
            {
                throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Routes only the two operation names in ConstantesComponenteParametroGlobalEmpresaUsuario
        /// to ParametroModificar with a fixed program label; any other value returns null and
        /// changes nothing.
        /// </summary>
        protected override ParametroGlobalEmpresaUsuario DoUpdate(ParametroGlobalEmpresaUsuario pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            if (pContante == ConstantesComponenteParametroGlobalEmpresaUsuario.Entidad || pContante == ConstantesComponenteParametroGlobalEmpresaUsuario.ModificarParametroGlobalEmpresaUsuario)
                return ParametroModificar(pObjeto, pValidaciones, pDiccionario, "Modificación Parámemtro Global Empresa Usuario");
            else
                return null;
        }

        /// <summary>
        /// Builds the key text from the context's state entry, so the entity has to be tracked by
        /// mContexto; EF throws for an untracked one.
        /// </summary>
        public string GetPkParametroGlobalEmpresaUsuario(ParametroGlobalEmpresaUsuario pParamGlobEmpUsu)
        {
            return UtilesEF.UtilesEF.GetEntityKeys(((IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pParamGlobEmpUsu));
        }

        /// <summary>
        /// Updates one row under a lock with an optimistic version check, joining a caller's open
        /// transaction when there is one and otherwise opening and owning its own.
        /// </summary>
        private ParametroGlobalEmpresaUsuario ParametroModificar(ParametroGlobalEmpresaUsuario pParametro, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {            
            DbTransaction lTransaccion = null;

            UtilesConexion.OpenConnection(mContexto);

            // Records ownership: only a transaction started here is bound, committed, rolled back
            // and closed by this method.
            bool lEsNuevaTransaccion = false;
            if (!UtilesConexion.InTransaction(mContexto))
            {
                UtilesConexion.BeginTransaction(mContexto, ref lTransaccion); // Se creo una transaccion entonces esta es nueva
                lEsNuevaTransaccion = true;
            }
            else
                lEsNuevaTransaccion = false;

            // A joined transaction is already in use by the context, so only a new one needs
            // binding.
            if (lEsNuevaTransaccion)
                mContexto.Database.UseTransaction(lTransaccion);

            try
            {
                LoadAssemblyLock();
                int? lIntentosBloqueoRegistro = null;
                ParametroGlobalEmpresaUsuario lParamGlobEmpUsu = null;
                // The retry count comes from the installation's generic company; when the Empresa
                // navigation is not loaded, the company is fetched through ComponenteEmpresa
                // sharing this context.
                if (pParametro.Empresa != null)
                    lParamGlobEmpUsu = ParametroGetPorNombre(pParametro.Empresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                else
                {
                    ComponenteEmpresa lComponenteEmpresa = new ComponenteEmpresa(mContexto, mConnectionString);
                    Empresa lEmpresa = lComponenteEmpresa.EmpresaGet(pParametro.IdEmpresa);
                    lParamGlobEmpUsu = ParametroGetPorNombre(lEmpresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                }

                if (lParamGlobEmpUsu != null)
                {
                    // A null Valor gives 0 and non-numeric text throws, which ends in the catch
                    // below with a rollback.
                    lIntentosBloqueoRegistro = Convert.ToInt32(lParamGlobEmpUsu.Valor);
                }
                // The lock uses the key values of the incoming parameter, not of a reloaded row.
                string[] lFieldsNames = new string[] { "IdParametroGlobal", "IdEmpresa", "IdUsuario", "IdTerminal" };
                object[] lFieldValues = new object[] { pParametro.IdParametroGlobal, pParametro.IdEmpresa, pParametro.IdUsuario, pParametro.IdTerminal }; 
                ParametroGlobalEmpresaUsuario lParamGlobEmpUsuarioLocked;
                GenericClases.RetornoNegocio lRetorno = mAssemblyLock.EjecutarSentenciaLock<ParametroGlobalEmpresaUsuario>(mContexto, lFieldsNames, lFieldValues, out lParamGlobEmpUsuarioLocked, lIntentosBloqueoRegistro, "");

                // Only a lock result with code 0 leads to the update; any other code becomes a
                // validation entry instead of an exception.
                if (lRetorno.Codigo == 0)
                {
                    mContexto.ParametroGlobalEmpresaUsuario.Attach(lParamGlobEmpUsuarioLocked);
                    // Version check: if the caller read version 4 and the locked row still has 4,
                    // the update goes ahead; if it now has 5, a validation message is added and
                    // nothing is saved.
                    if (lParamGlobEmpUsuarioLocked.EqualsVersionFila(pParametro))
                    {
                        // The version is raised on the caller's object before copying, so the
                        // saved row and the returned object both carry the new number, 5 in the
                        // example.
                        pParametro.VersionFila += 1;
                        // SetValues copies every scalar property of pParametro onto the locked
                        // entity, including Valor and the new version.
                        mContexto.Entry(lParamGlobEmpUsuarioLocked).CurrentValues.SetValues(pParametro);
                        // The change is recorded in pDiccionario under Metodos.Update with the
                        // program label before saving.
                        CargarDatosEntidadADiccionario(lParamGlobEmpUsuarioLocked, Metodos.Update, pDiccionario, pPrograma);
                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException ex)
                        {
                            throw new PsigException(UtilesGenerales.Constantes.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }

                        // A joined transaction is left for its owner to commit.
                        if (lEsNuevaTransaccion)
                            lTransaccion.Commit();
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(SevenUtilidades.ConstantesUsuario.GetDescripcion(9), null));
                    }
                }
                else
                {
                    // The lock failure's description and exception are returned to the caller
                    // through pValidaciones.
                    pValidaciones.Add(new Tuple<string, Exception>(UtilesGenerales.Constantes.GetDescripcion(lRetorno.Codigo), lRetorno.ExcepcionPsig));
                }
                // Returned in every non-exception path, even when only a validation entry was
                // added, so callers must check pValidaciones.
                return pParametro;
            }
            catch (Exception ex)
            {
                // The rollback helper gets the ownership flag with the transaction.
                UtilesConexion.RollBackTransaccion(mContexto, lEsNuevaTransaccion, lTransaccion);
                int lIdObtenido = 200;
                if (ex is OptimisticConcurrencyException)
                    lIdObtenido = 121;
                if (ex is ArgumentNullException)
                    lIdObtenido = 204;
                if (ex is NotSupportedException)
                    lIdObtenido = 203;
                if (ex is ObjectDisposedException)
                    lIdObtenido = 202;
                if (ex is InvalidOperationException)
                    lIdObtenido = 201;
                // A PsigException passes through unchanged; any other exception is wrapped with
                // the code chosen above, where a later matching type overrides an earlier one.
                if (ex is PsigException)
                    throw ex;
                else
                    throw new PsigException(String.Format(UtilesGenerales.Constantes.GetDescripcion(354), UtilesGenerales.Constantes.GetDescripcion(425)), ex, lIdObtenido);
            }
            finally
            {
                // Called on every path with the ownership flag.
                UtilesConexion.CerrarConexion(mContexto, lEsNuevaTransaccion);
            }
        }    
    }

    /// <summary>
    /// Holds the operation names that DoUpdate accepts as pContante; any other name makes DoUpdate
    /// return null.
    /// </summary>
    public class ConstantesComponenteParametroGlobalEmpresaUsuario : ConstantesComponente
    {
        public const string Entidad = "Entidad";
        public const string ModificarParametroGlobalEmpresaUsuario = "ModificarParametroGlobalEmpresaUsuario";
    }
}
