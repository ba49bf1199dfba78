/*
 * Manages Empresa records and their links through one Entity Framework context: it reads companies
 * and their connection attributes for each provider, inserts, updates and deletes companies, adds
 * and removes users and updaters, and builds a user's permission view for a company. Most writes
 * follow one sequence: ask ManejoSemaforo.PuedoExplotar when permissions are affected, open the
 * connection and a transaction, read IntentosBloqueoRegistro from the installation's generic
 * company, lock the target row through mAssemblyLock.EjecutarSentenciaLock, compare VersionFila,
 * save and commit. After the commit they export permissions through Peltezo.Rutina and release the
 * semaphore in finally. DoUpdate picks a private modification method by a constant string, and
 * encrypted attribute values pass through mEncriptar, with "******" meaning "keep the stored
 * value".
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using DALUtils;
using GenericClases;
using PSIGDatos;
using PsigInterfaces;
using SevenAuthComponente.Peltezo;
using SevenDatos;
using SevenUtilidades;
using Utilidades.Constantes;
using UtilesEF;
using UtilesGenerales;
using UtilesGenerales.Encriptar;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;
using UtilesPasaje6A7AltaEmpresa;

namespace SevenAuthComponente
{
    /// <summary>
    /// mContexto, mAssemblyLock, mConnectionString, Usuario, Notificacion and mFullClassNameMotorBD
    /// are not declared here and come from EntidadesBase&lt;Empresa&gt;. The overrides DoInsert,
    /// DoUpdate, DoDelete and DoDeleteList are the hooks that base class calls.
    /// </summary>
    public class ComponenteEmpresa : EntidadesBase<Empresa>
    {
        
        /// <summary>
        /// Shared by every method that stores or reads encrypted connection attributes: Encrypt in
        /// DoInsert and CargarAtributosConexion, and Decrypt in EmpresaGetPassword when the caller
        /// asks for the plain value.
        /// </summary>
        private CEncriptador mEncriptar;
        /// <summary>
        /// Lets the base class build its own context from the connection string. Every constructor
        /// creates the encryptor, because the attribute methods use it whichever constructor was
        /// called.
        /// </summary>
        public ComponenteEmpresa(string pConnectionString)
            : base(pConnectionString)
        {
            mEncriptar = new CEncriptador();
        }
        /// <summary>
        /// Shares a context that already exists, so reads and writes join whatever that context is
        /// tracking. mConnectionString is set by hand because the base receives only the context,
        /// and Rutina and the helper components built here need the system connection string.
        /// </summary>
        public ComponenteEmpresa(SevenAuthEntities pContext,String pConnectionStringSistema)
            : base(pContext)
        {
            mEncriptar = new CEncriptador();
            this.mConnectionString = pConnectionStringSistema;
        }

        /// <summary>
        /// Passes the lock class name to the base, which LoadAssemblyLock later uses to build
        /// mAssemblyLock. pTracerFullClassName is not passed on.
        /// </summary>
        public ComponenteEmpresa(String pConnectionString, String pTracerFullClassName, String pFullClassNameLockMotor)
            : base(pConnectionString, pFullClassNameLockMotor)
        {
            mEncriptar = new CEncriptador();
        }

        #region Métodos públicos
        /// <summary>
        /// Retorna una empresa dado sus ID
        /// </summary>
        /// <param name="pIdEmpresa">ID de la empres</param>
        /// <returns>Retorna la empresa</returns>
        public Empresa EmpresaGet(Int64 pIdEmpresa)
        {
            // FirstOrDefault returns null when no row has that IdEmpresa, and callers such as
            // EmpresaModificar turn that null into their own PsigException. The entity comes back
            // tracked by mContexto, which is why several callers detach it before attaching a
            // locked copy with the same key.
            try
            {
                return mContexto.Empresa.Where(e => e.IdEmpresa == pIdEmpresa).FirstOrDefault();
            }
            catch (ArgumentNullException ex)
            {
                // Every wrapper in this class maps errors the same way: ArgumentNullException
                // becomes a PsigException with code 204 and the matching description, and any
                // other exception becomes code 200. The original is kept as the inner exception.
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Finds the company whose stored database name and server-with-port equal the given
        /// values, among companies of the same provider. It returns null when none matches.
        /// </summary>
        public Empresa EmpresaGet(string pServidor, string pPuerto, string pProveedor, string pBaseDeDatos)
        {
            try
            {
               
                // The stored server value joins host and port with a separator that depends on the
                // provider. For example, server "db01" and port "1433" give "db01,1433" for
                // "System.Data.SqlClient" and "db01:1433" for any other provider.
                string servidorPuerto;
                if (pProveedor == "System.Data.SqlClient")
                {
                    servidorPuerto = pServidor + "," + pPuerto;
                }
                else
                {
                    servidorPuerto = pServidor + ":" + pPuerto;
                }

                // The attribute definitions named "BaseDatos" and "Instancia" with Tipo 2 are
                // looked up once, outside the loop. If either definition is missing, the lambda
                // below reads IdAtributoConexion on null, and the resulting NullReferenceException
                // leaves as a PsigException with code 200.
                AtributosConexion atribBaseDeDatos =
                    mContexto.AtributosConexion.Where(x => x.Nombre == "BaseDatos" && x.Tipo == 2).
                        FirstOrDefault();
                AtributosConexion atribServidor =
                    mContexto.AtributosConexion.Where(x => x.Nombre == "Instancia" && x.Tipo == 2).
                        FirstOrDefault();

                // ToList runs the provider filter in the database, so the attribute comparison
                // below runs in memory for each candidate. The first company that matches both
                // values wins, in whatever order the query returns them.
                foreach( Empresa  emp in mContexto.Empresa.Where(e => e.Proveedor ==pProveedor ).ToList() )
                {
                    // Reading EmpresaAtributosConexion on each candidate loads that company's
                    // attributes separately.
                    List<EmpresaAtributosConexion> empresaAtributos = emp.EmpresaAtributosConexion.ToList();

                    EmpresaAtributosConexion bdEmpresa = empresaAtributos.Where(
                        x => x.IdAtributoConexion == atribBaseDeDatos.IdAtributoConexion).FirstOrDefault();
                    EmpresaAtributosConexion servidorEmpresa = empresaAtributos.Where(
                        x => x.IdAtributoConexion == atribServidor.IdAtributoConexion).FirstOrDefault();
                    // Both attributes must exist on the company and match exactly: the database
                    // name against pBaseDeDatos, and the server value against the joined
                    // servidorPuerto. A company with only one of them never matches.
                    if (bdEmpresa != null && bdEmpresa.Valor == pBaseDeDatos && servidorEmpresa != null && servidorEmpresa.Valor == servidorPuerto)
                    {
                        return emp;
                    }
                }

                return null;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }
        /// <summary>
        /// Retorna el servidor. El campo servidor en el caso de la instancia de ORACLE tiene el dato servidor + ":" + puerto
        /// en el caso de MICROSOFT SQL Server retorna serivdor + "," + puerto. 
        /// </summary>
        /// <param name="pEmpresa">Empresa que quiero saber su Servidor</param>
        /// <returns></returns>
        public string EmpresaGetServidorBD(Empresa pEmpresa)
        {
            try
            {

                // The existing summary describes the format: the server value from the connection
                // attributes, which includes the port with a provider-specific separator.
                return UtilAtributosConexion.GetServidorAtributosConexion(pEmpresa);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Método que retorna el Servidor de la BD sin el puerto
        /// </summary>
        /// <param name="pEmpresa"></param>
        /// <returns></returns>
        public string EmpresaGetServidorBDSinPuerto(Empresa pEmpresa)
        {
            try
            {
                // Returns the same server value with the port removed. AltaAtributosConexionDblink
                // passes this, not EmpresaGetServidorBD, to GetCodigoEmpresa together with a
                // separately computed port.
                return UtilAtributosConexion.GetServidorBDSinPuerto(pEmpresa);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }
        /// <summary>
        /// Retorna el servidor del atributo de conexión Servidor, para el caso de Oracle 
        /// solo retorna el nombre del servidor.
        /// </summary>
        /// <param name="pEmpresa">Empresa que quiero saber su Servidor</param>
        /// <returns></returns>
        public string EmpresaGetServidorDblink(Empresa pEmpresa)
        {
            try
            {

                // Reads the server value kept for the dblink variables.
                // AltaAtributosConexionDblink reads it before it removes the Tipo 2 attributes and
                // rebuilds them.
                return UtilAtributosConexion.GetServidorDblinkAtributosConexion(pEmpresa);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }
        /// <summary>
        /// Retorna el puerto para el atributo de conexión Servidor, para el caso de 
        /// Oracle retorna el nombre del puerto, para el resto de los motores retorna string vacío
        /// </summary>
        /// <param name="pEmpresa">Empresa que quiero saber su puerto</param>
        /// <returns></returns>
        public string EmpresaGetPuertoDblink(Empresa pEmpresa)
        {
            try
            {

                // Companion of EmpresaGetServidorDblink that returns the port part. It is read in
                // AltaAtributosConexionDblink before the Tipo 2 attributes are rebuilt.
                return UtilAtributosConexion.GetPuertoDblinkAtributosConexion(pEmpresa);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Retorna el servidor el atributo de conexión Servidor sin el puerto
        /// </summary>
        /// <param name="pEmpresa">PEmpresa</param>
        /// <returns>Servidor</returns>
        public string GetServidorSinPuertoDblink(Empresa pEmpresa)
        {
            try
            {

                // Delegates to the helper that strips the port from the dblink server value.
                return UtilAtributosConexion.GetServidorDblinkSinPuertoAtributosConexion(pEmpresa);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Retorna el atributo de conexión Servidor, para el caso de 
        /// Oracle retorna el nombre del servidor y su puerto separados por coma, para el 
        /// resto de los motores retorna el valor del atributo de conexión Servidor.
        /// </summary>
        /// <param name="pEmpresa">Empresa que quiero saber el servidor y el puerto</param>
        /// <returns></returns>
        public string EmpresaGetServidorPuertoDblink(Empresa pEmpresa)
        {
            try
            {

                // Reads the raw "Servidor" attribute exactly as stored. The two methods above
                // split that value into server and port.
                return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "Servidor");
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Retorna el valor del atributo de conexión DLLS_CLIENTE
        /// </summary>
        /// <param name="pEmpresa">Empresa que quiero saber el servidor y el puerto</param>
        /// <returns></returns>
        public string EmpresaGetDLLClienteDblink(Empresa pEmpresa)
        {
            try
            {

                // GetUnValorEmpresaAtributoConexion looks the attribute up by name on pEmpresa's
                // attribute collection, so the collection must be loaded or attached.
                return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "DLLS_CLIENTE");
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }

        }

        /// <summary>
        /// Retorna el valor del atributo de conexión VERSION_PSIG
        /// </summary>
        /// <param name="pEmpresa">Empresa que quiero saber su versión</param>
        /// <returns></returns>
        public string EmpresaGetVersionPSIGDblink(Empresa pEmpresa)
        {
            try
            {

                // Same lookup by name for the "VERSION_PSIG" attribute.
                return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "VERSION_PSIG");
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }

        }

        /// <summary>
        /// Retorna el valor del atributo de conexión MOTOR_PSIG
        /// </summary>
        /// <param name="pEmpresa">Empresa que quiero saber el motor de la conexión</param>
        /// <returns></returns>
        public string EmpresaGetMotorPSIGDblink(Empresa pEmpresa)
        {
            try
            {

                // Reads no attribute: the motor is derived only from pEmpresa.Proveedor through
                // ConstantesEmpresaProveedor. A null pEmpresa becomes a NullReferenceException and
                // leaves as code 200.
                return ConstantesEmpresaProveedor.GetMotorDblink(pEmpresa.Proveedor);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }

        }

        /// <summary>
        /// Retorna el valor del atributo de conexión CODIGO_EMPRESA
        /// </summary>
        /// <param name="pEmpresa">Empresa que quiero saber su CODIGO_EMPRESA</param>
        /// <returns></returns>
        public string EmpresaGetCodigoEmpresaGDblink(Empresa pEmpresa)
        {
            try
            {

                // Reads the stored "CODIGO_EMPRESA" attribute. AltaAtributosConexionDblink does
                // not use this value; it computes a fresh code with
                // UtilesBDEmpresa.GetCodigoEmpresa.
                return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "CODIGO_EMPRESA");
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }

        }

        /// <summary>
        /// Retorna el valor del atributo de conexión "Base de datos" para el caso de 
        /// SQL Server retorna el valor del atributo de conexión Initial Catalogo,
        /// para el caso de postgres retorna el valor del atributo Database, para el 
        /// caso de MySql retorna el valor del campo Database y para el caso de oracle
        /// retorna el valor del campo Service Name.
        /// </summary>
        /// <param name="pEmpresa">Empresa que quiero saber su base de datos</param>
        /// <returns></returns>
        public string EmpresaGetBaseDeDatos(Empresa pEmpresa)
        {
            try
            {

                // Reads the attribute named "BaseDatos" for every provider, unlike the private
                // GetBaseDeDatosAtributosConexion, which picks a name per provider ("initial
                // catalog", "Database" and so on).
                return Utilidades.Constantes.UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "BaseDatos");
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Retorna el valor del atributo de conexión AdministradorDblink
        /// </summary>
        /// <param name="pEmpresa">Empresa que quiero saber su AdministradorDblink</param>
        /// <returns></returns>
        public string EmpresaGetAdministradorDblink(Empresa pEmpresa)
        {
            try
            {

                // Read during AltaAtributosConexionDblink before the Tipo 2 attributes are
                // removed, so its value is carried into the rebuilt set.
                return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "AdministradorDblink");
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (PsigException ex)
            {
                // A PsigException raised by the helper is rethrown as it is instead of being
                // wrapped as code 200, so the caller sees the helper's own code and message.
                throw ex;
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }
        
        /// <summary>
        /// Retorna el puerto de la empresa dependiendo del proveedor
        /// </summary>
        /// <param name="pEmpresa"></param>
        /// <returns></returns>
        public string EmpresaGetPuerto(Empresa pEmpresa)
        {
            try
            {
                // The port is taken from the combined server value. A server of "db01,1433" for
                // "System.Data.SqlClient" is expected to give "1433", but the split itself happens
                // in UtilAtributosConexion.GetPuertoAtributosConexion.
                string servidor = EmpresaGetServidorBD(pEmpresa);
                return GetPuertoAtributosConexion(pEmpresa, servidor);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }



        /// <summary>
        /// Retorna el valor del campo usuario, para el caso de 
        /// SQL Server retorna el valor del atributo de conexión user id,
        /// para el caso de postgres retorna el valor del atributo uid y para 
        /// el caso de MySql retorna el valor del campo user id.
        /// </summary>
        /// <param name="pEmpresa">Empresa que quiero saber su valor de usuario</param>
        /// <returns></returns>
        public string EmpresaGetUsuario(Empresa pEmpresa)
        {
            try
            {
                // Picks the attribute name by provider string. Only four providers are handled;
                // any other string reaches the ArgumentException below.
                if (pEmpresa.Proveedor == "System.Data.SqlClient")
                {
                    return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "user id");
                }
                if (pEmpresa.Proveedor == "MySQL.Data")
                {
                    // "MySQL.Data" reads "uid", and the other three providers read "user id".
                    return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "uid");
                }
                if (pEmpresa.Proveedor == "Npgsql")
                {
                    return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "user id");
                }
                if (pEmpresa.Proveedor == "IBM.Data.DB2")
                {
                    return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "user id");
                }
                // An unknown provider throws a bare ArgumentException. It is not an
                // ArgumentNullException, so the catch below turns it into code 200.
                throw new ArgumentException();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Returns the "password" attribute of the four known providers, decrypted with mEncriptar
        /// when pDesencripto is true and exactly as stored otherwise. AltaAtributosConexionDblink
        /// asks for the decrypted form because GetCodigoEmpresa needs the real password.
        /// </summary>
        public string EmpresaGetPassword(Empresa pEmpresa, bool pDesencripto)
        {
            try
            {
                if (pEmpresa.Proveedor == "System.Data.SqlClient")
                {
                    // Each provider branch reads the same attribute name and behaves the same way.
                    // Only the provider check differs.
                    string pass = UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "password");
                    if (pDesencripto)
                    {
                        // Decrypt works on the stored value. A value saved before encryption
                        // applied to it would go through Decrypt as well, and any failure there
                        // leaves as code 200.
                        return mEncriptar.Decrypt(pass);
                    }

                    return pass;
                }
                if (pEmpresa.Proveedor == "MySQL.Data")
                {
                    string pass = UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "password");
                    if (pDesencripto)
                    {
                        return mEncriptar.Decrypt(pass);
                    }

                    return pass;
                }
                if (pEmpresa.Proveedor == "Npgsql")
                {
                    string pass = UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "password");
                    if (pDesencripto)
                    {
                        return mEncriptar.Decrypt(pass);
                    }

                    return pass;
                }
                if (pEmpresa.Proveedor == "IBM.Data.DB2")
                {
                    string pass = UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "password");
                    if (pDesencripto)
                    {
                        return mEncriptar.Decrypt(pass);
                    }

                    return pass;
                }

                // A provider other than the four above throws ArgumentException, which becomes
                // code 200.
                throw new ArgumentException();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        /// <summary>
        /// Builds one ActualizadorXEmpresa for every Actualizador in the database, for a
        /// checkbox-style list. Seteado is true where the company already has the link and false
        /// for unsaved placeholders.
        /// </summary>
        public List<ActualizadorXEmpresa> ActXEmpGet(Empresa pEmpresa)
        {
            List<ActualizadorXEmpresa> listAxE = new List<ActualizadorXEmpresa>(); 
            List<Actualizador> listActualizadores = null;
            try
            {
                // Loads every Actualizador row at once; the loop below then runs in memory.
                listActualizadores = mContexto.Actualizador.ToList();
            }
            catch (Exception ex)
            {
	            throw ex;
            }

            foreach (Actualizador actualizador in listActualizadores)
            {
                // With no company, every updater gets a new unlinked entry with Seteado false,
                // which suits a form for a new company.
                if (pEmpresa == null)
                {
                    ActualizadorXEmpresa axe = new ActualizadorXEmpresa();
                    axe.IdActualizador = actualizador.IdActualizador;
                    axe.Seteado = false;
                    axe.Actualizador = actualizador;
                    listAxE.Add(axe);
                }
                else
                {
                    // Looks for an existing link in pEmpresa's own collection. Example: updaters
                    // 1, 2 and 3 with the company linked only to 2 give [new 1 false, existing 2
                    // true, new 3 false].
                    ActualizadorXEmpresa AxEEmpresa = pEmpresa.ActualizadorXEmpresa.Where(ea => ea.IdActualizador == actualizador.IdActualizador).FirstOrDefault();
                    if(AxEEmpresa != null)
                    {
                        // The existing tracked link object is marked and returned, so the caller
                        // edits the same instance the company holds.
                        AxEEmpresa.Seteado = true;
                    }
                    else
                    {
                        // New placeholders carry IdEmpresa and the Actualizador reference but are
                        // not added to the context, so nothing is saved unless a later call
                        // attaches them.
                        AxEEmpresa = new ActualizadorXEmpresa();
                        AxEEmpresa.IdEmpresa = pEmpresa.IdEmpresa;
                        AxEEmpresa.IdActualizador = actualizador.IdActualizador;
                        AxEEmpresa.Seteado = false;
                        AxEEmpresa.Actualizador = actualizador;
                    }
                    
                    listAxE.Add(AxEEmpresa);
                }
                
            }

            return listAxE;
        }

        /// <summary>
        /// Returns true when the company has at least one row in either permission log table. The
        /// second table is queried only when the first has none.
        /// </summary>
        public Boolean ValidarSiHayParaExportar(Empresa pEmpresa)
        {
            if (mContexto.PermisoAccionSistemaLog.Where(log => log.IdEmpresa == pEmpresa.IdEmpresa).FirstOrDefault() != null)
            {
                return true;
            }

            if (mContexto.PermisoDatoLog.Where(log => log.IdEmpresa == pEmpresa.IdEmpresa).FirstOrDefault() != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tests whether the connection attributes on pEmpresa open a database connection, without
        /// changing pEmpresa's own attribute entities. DoInsert and EmpresaModificar call it before
        /// they save.
        /// </summary>
        public bool _EmpresaCheckearConnexion(Empresa pEmpresa)
        {
            try
            {
                // The attribute list is rebuilt with new EmpresaAtributosConexion and
                // AtributosConexion objects, so the flag changes below touch only these copies and
                // not entities tracked by mContexto.
                Empresa empresaCopy = pEmpresa.ShallowCopy();
                empresaCopy.EmpresaAtributosConexion = pEmpresa.EmpresaAtributosConexion.Select(eac => new EmpresaAtributosConexion { Valor = eac.Valor, AtributosConexion = new AtributosConexion { IdAtributoConexion = eac.AtributosConexion.IdAtributoConexion, Nombre = eac.AtributosConexion.Nombre, Tipo = eac.AtributosConexion.Tipo, Encriptado = eac.AtributosConexion.Encriptado } }).ToList();

                // An encrypted attribute whose value is not "******" was typed in plain by the
                // user, so its copy is marked not encrypted and the value is used as given. A
                // "******" value keeps the flag, which leaves the stored encrypted value in play.
                foreach (EmpresaAtributosConexion atributo in empresaCopy.EmpresaAtributosConexion.Where(eac => eac.AtributosConexion.Encriptado).ToList())
                {
                    if (atributo.Valor != "******")
                    {
                        atributo.AtributosConexion.Encriptado = false;
                    }
                }

                //Hay que pasarle el Proveedor. El CheckearConexion se fija en Proveedor.ConnectionString.
                ObtenerConexionStringProveedor(empresaCopy);

                // Rutina gets the copy and the system connection string, and _CheckearConexion
                // decides the boolean result.
                SevenAuthComponente.Peltezo.Rutina gestorPsig = new SevenAuthComponente.Peltezo.Rutina(empresaCopy, mConnectionString);

                return gestorPsig._CheckearConexion(empresaCopy);

            }
            catch (Exception ex)
            {
                // Any failure, including a failure to connect that surfaces as an exception, is
                // wrapped as a PsigException with description 106 and code 200.
                throw new PsigException(Constantes.GetDescripcion(106), ex, 200);
            }
        }

        /// <summary>
        /// Fills pEmpresa.Conexion with the connection string template of its provider.
        /// _EmpresaCheckearConnexion needs it before checking.
        /// </summary>
        public void ObtenerConexionStringProveedor(Empresa pEmpresa)
        {
            string proveedor = pEmpresa.Proveedor;
            // A new Conexion object replaces any existing one before the query runs, so a failure
            // leaves pEmpresa with an empty Conexion.
            pEmpresa.Conexion = new Conexion();

            try
            {
                // Takes the first Conexion row whose Proveedor equals the company's provider. With
                // no such row, ConexionString stays null.
                pEmpresa.Conexion.ConexionString = mContexto.Conexion.Where(e => e.Proveedor == proveedor).Select(c => c.ConexionString).FirstOrDefault(); ;

            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(106), ex, 200);
            }
        }
        /// <summary>
        /// Método que retorna una EmpresaAtributosConexion a través del IdEmpresa e IdAtributo
        /// </summary>
        /// <param name="pIdEmpresa"></param>
        /// <param name="pIdAtributo"></param>
        /// <returns></returns>
        public EmpresaAtributosConexion EmpresaAtributoConexionGet(Int64 pIdEmpresa, Int64 pIdAtributo)
        {
            try
            {
                // Matches on both keys and returns null when the pair does not exist.
                // EmpresaAtributoConexionDelete uses it to find the tracked instance it must
                // detach.
                return mContexto.EmpresaAtributosConexion.Where(e => e.IdEmpresa == pIdEmpresa && e.IdAtributoConexion == pIdAtributo).FirstOrDefault();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        public List<String> GetAllValor()
        {
            try
            {
                // Returns the Valor of every attribute row of every company, with no filter or
                // ordering. Encrypted values are returned as stored.
                return mContexto.EmpresaAtributosConexion.Select(r2 => r2.Valor).ToList();
            }
            catch (ArgumentNullException ex)
            {
                // Both catches use description 351; only the code differs, 204 for a null argument
                // and 200 for anything else.
                throw new PsigException(Constantes.GetDescripcion(351), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(351), ex, 200);
            }
        }

        /// <summary>
        /// Retorna una empresa usuario dado el ID de la empresa y el usuario.
        /// </summary>
        /// <param name="pIdEmpresa">ID de la empresa</param>
        /// <param name="pIdUsuario">ID del usuario</param>
        /// <returns>Retorna la EmpresaUsuario buscada</returns>
        public EmpresaUsuario EmpresaUsuarioGet(Int64 pIdEmpresa, Int64 pIdUsuario)
        {
            try
            {
                // The filter goes through the Empresa and Usuario navigations instead of the
                // foreign key columns; FirstOrDefault returns null when the user is not linked.
                return mContexto.EmpresaUsuario.Where(eU => eU.Empresa.IdEmpresa == pIdEmpresa && eU.Usuario.IdUsuario == pIdUsuario).FirstOrDefault();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }
        /// <summary>
        /// Retorna los usuarios asignados a una empresa
        /// </summary>
        /// <param name="pIdEmpresa">ID de la empresa de la que  se desea obtener sus usuarios</param>
        /// <returns></returns>
        public IQueryable<Usuario> ObtenerUsuarios(Int64 pIdEmpresa)
        {
            try
            {
                // The query is deferred, so errors from the database appear when the caller
                // enumerates it, not inside this try.
                return mContexto.EmpresaUsuario.Where(eU => eU.Empresa.IdEmpresa == pIdEmpresa).Select(eu => eu.Usuario);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }
        /// <summary>
        /// Retorna las empresas que tiene asignado un usuario
        /// </summary>
        /// <param name="pUsuario">Usuario en cuestión</param>
        /// <returns></returns>
        public IQueryable<Empresa> EmpresaGetAll(Usuario pUsuario)
        {
            try
            {
                // The company ids come from the user's loaded EmpresaUsuario collection. They are
                // copied into a list so the query can translate Contains into an IN condition.
                List<Int64> idsEmpresas = pUsuario.EmpresaUsuario.Select(eu => eu.IdEmpresa).ToList();
                // An empty id list gives an empty result, not all companies.
                return mContexto.Empresa.Where(emp => idsEmpresas.Contains(emp.IdEmpresa));
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }

        }


        /// <summary>
        /// Obtiene la lista de las empresas
        /// </summary>
        /// <returns></returns>
        public IQueryable<Empresa> EmpresaGetAll()
        {
            try
            {
                // Sorted by Descripcion. The query stays deferred, like the other IQueryable
                // getters.
                return mContexto.Empresa.OrderBy(e => e.Descripcion);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }

        }

        public IQueryable<Empresa> EmpresaGetAllNoGenericas()
        {
            try
            {
                // Leaves out the installation's generic company and the company with IdEmpresa 0,
                // then sorts by description.
                return mContexto.Empresa.Where(emp =>
                    emp.Instalacion.IdEmpresaGenerica != emp.IdEmpresa && emp.IdEmpresa != 0)
                    .OrderBy(e => e.Descripcion);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }

        }

        /// <summary>
        /// Obtiene la lista de las empresas ordenadas por el parametro recibido
        /// </summary>
        /// <param name="sortBy">Criterio por el cual se reciben</param>
        /// <returns></returns>
        public IEnumerable<Empresa> EmpresaGetAll(Func<Empresa, Object> sortBy)
        {
            try
            {
                // sortBy is a Func and not an Expression, so this calls Enumerable.OrderBy: when
                // the result is enumerated, all Empresa rows are read and sorted in memory.
                return mContexto.Empresa.OrderBy(sortBy);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        public IQueryable<Conexion> ConexionGetAll()
        {
            try
            {
                // Lists the provider connection templates sorted by provider, the same rows
                // ObtenerConexionStringProveedor reads.
                return mContexto.Conexion.OrderBy(p => p.Proveedor);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }

        }
        #endregion
        #region Métodos privados
        /// <summary>
        /// Modifica la empresa perteneciente a los parametros
        /// </summary>
        /// <param name="pEmpresa">La empresa cargada con sus atributos</param>
        /// <param name="pValidaciones">Lista donde se insersarán los errores en caso de que los haya</param> 
        /// <param name="pDiccionario">Lista de dibujo de las columnas</param>
        /// <param name="pPrograma">La descripción donde se llamo el remix del metodo para el log</param>
        /// <returns>Retorna la entidad modificada</returns>
        private Empresa EmpresaModificar(Empresa pEmpresa,
                                         List<Tuple<String, Exception>> pValidaciones,
                                         List<ModificacionesEntidades> pDiccionario,
                                         String pPrograma)
        {

            // Set only when the absence or contradiction criterion changes. It decides whether
            // permissions are recomputed after the commit and whether finally releases the
            // semaphore as taken.
            Boolean existeUnSemaforo = false;
            // Marks a change of installation, which changes where the lock timeout is read and
            // removes users who do not belong to the new installation.
            Boolean cambioCriterioGlobal = false;


            // mAssemblyLock must be loaded before PuedoExplotar and EjecutarSentenciaLock use it
            // below.
            LoadAssemblyLock();

            Empresa empresaOriginal;
            // Captures TrabajaEnSeven before the update, so the permission export depends on the
            // value the company had when the edit started.
            Boolean trabajabaEnSeven = false;
            Int64 idEmpresaGenerica;
            try
            {
                // Reads the current row outside any transaction, only to compare criteria and
                // installation and to take the semaphore.
                empresaOriginal = EmpresaGet(pEmpresa.IdEmpresa);
                if (empresaOriginal != null)
                {
                    trabajabaEnSeven = empresaOriginal.TrabajaEnSeven;
                    // Only changes to CriterioAnteAusencia or CriterioAnteContradiccion require
                    // the semaphore. Other field edits go straight to the locked update.
                    if (empresaOriginal.CriterioAnteAusencia != pEmpresa.CriterioAnteAusencia ||
                       empresaOriginal.CriterioAnteContradiccion != pEmpresa.CriterioAnteContradiccion)

                    {
                        existeUnSemaforo = true;
                        // A non-empty answer means the semaphore cannot be taken for this user.
                        // The method then returns with a validation before any transaction or
                        // finally block exists, so no semaphore is released on that path.
                        var respuestaSemaforo = ManejoSemaforo.PuedoExplotar(empresaOriginal, mContexto,
                                                                            Usuario.IdUsuario, mAssemblyLock);
                        if (!String.IsNullOrWhiteSpace(respuestaSemaforo))
                        {
                            pValidaciones.Add(new Tuple<String, Exception>(respuestaSemaforo, null));
                            return pEmpresa;
                        }
                    }
                    // Comparing IdInstalacion decides whether the lock timeout is read from the
                    // new installation and whether users must be removed later.
                    if (pEmpresa.IdInstalacion != empresaOriginal.IdInstalacion)
                        cambioCriterioGlobal = true;
                }
                else
                {
                    // This PsigException is caught by the catch below and re-wrapped with
                    // ConstantesUsuario code 3, so the caller never sees code 105 itself.
                    throw new PsigException(ConstantesUsuario.GetDescripcion(105), 105);
                }
                // The generic company id is read before the original is detached, while its
                // Instalacion navigation can still load.
                idEmpresaGenerica = empresaOriginal.Instalacion.IdEmpresaGenerica;
                // Detaching frees the key so the row returned by EjecutarSentenciaLock can be
                // attached later without a duplicate-key conflict in the context.
                mContexto.Entry(empresaOriginal).State = System.Data.Entity.EntityState.Detached;
            }
            catch (Exception ex)
            {
                throw new PsigException(ConstantesUsuario.GetDescripcion(3), ex, 3);
            }

            // The connection is opened and the transaction begun outside the try, so a failure
            // there leaves without the rollback and finally below.
            System.Data.Common.DbTransaction oTransaccion = null;
            Empresa woEmpresaLock = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref oTransaccion);
            Boolean exportoPermisos = true;
            PsigException psigException = null;

            try
            {
                // Binds the context to this transaction, so the lock and every SaveChanges below
                // run in one unit of work.
                mContexto.Database.UseTransaction(oTransaccion);

                //Cargo el objeto configuracionParametros para la consulta select for update
                Int32? tiempoBloqueoRegistro = null;

                // The retry or timeout value for the row lock is a global parameter named
                // "IntentosBloqueoRegistro", stored per generic company.
                ComponenteParametroGlobalEmpresaUsuario woGestorParametrosGlobales = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                ParametroGlobalEmpresaUsuario woTimeoutEjecucionPasajeAlmacenado;
                // When the installation is unchanged, the old generic company is used. Otherwise
                // the target installation is loaded and its generic company supplies the
                // parameter.
                if (!cambioCriterioGlobal)
                    woTimeoutEjecucionPasajeAlmacenado = woGestorParametrosGlobales.ParametroGetPorNombre(idEmpresaGenerica, "IntentosBloqueoRegistro");
                else
                {
                    ComponenteInstalacion woGestorInstalacion = new ComponenteInstalacion(mConnectionString);
                    Instalacion woInstalacionOriginal = woGestorInstalacion.InstalacionGet(pEmpresa.IdInstalacion);
                    woTimeoutEjecucionPasajeAlmacenado = woGestorParametrosGlobales.ParametroGetPorNombre(woInstalacionOriginal.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                }
                if (woTimeoutEjecucionPasajeAlmacenado != null)
                {
                    // Convert.ToInt32 on the stored text: a non-numeric value throws
                    // FormatException, which ends as code 200 with a rollback. A missing parameter
                    // leaves the value null.
                    tiempoBloqueoRegistro = Convert.ToInt32(woTimeoutEjecucionPasajeAlmacenado.Valor);
                }

                String[] campos = { "IdEmpresa" };
                Object[] valores = { pEmpresa.IdEmpresa };
                // Locks the Empresa row by IdEmpresa and returns the locked instance in
                // woEmpresaLock. Codigo 0 is success, and any other code becomes a validation with
                // its own description and exception.
                RetornoNegocio retorno = mAssemblyLock.EjecutarSentenciaLock<Empresa>(mContexto, campos, valores, out woEmpresaLock, tiempoBloqueoRegistro);

                if (retorno.Codigo == 0)
                {
                    //Me fijo si el nombre de bibloteca ingresado está correcto.
                    if (EsNombreBibliotecaValido(pEmpresa))
                    {

                        //Si el nombre esta correcto vemos si se puede establecer conextion con los atributos configurados.
                        if (_EmpresaCheckearConnexion(pEmpresa) == true)
                        {
                            // The locked instance is attached so that SetValues and the collection
                            // edits below are tracked as changes to the stored row.
                            mContexto.Empresa.Attach(woEmpresaLock);

                            // Optimistic check: when the row's VersionFila differs from the one
                            // the caller loaded, the edit is refused with description 9 instead of
                            // overwriting a newer version.
                            if (woEmpresaLock.EqualsVersionFila(pEmpresa))
                            {
                                // The incremented version is copied by SetValues together with
                                // every scalar value of pEmpresa. For example, a row at version 7
                                // is stored as 8.
                                pEmpresa.VersionFila++;
                                mContexto.Entry(woEmpresaLock).CurrentValues.SetValues(pEmpresa);
                                if (cambioCriterioGlobal)
                                {
                                    // Finds the users of this company who have no
                                    // InstalacionUsuario row for the new installation. Each is
                                    // removed through EmpresaUsuarioEliminar with
                                    // pYaEstoyEnTransaccion true, so it reuses this transaction.
                                    List<EmpresaUsuario> listToDelete =
                                        woEmpresaLock.EmpresaUsuario.Where(
                                            x => x.Usuario.InstalacionUsuario.Where(inst => inst.IdInstalacion == pEmpresa.IdInstalacion).Count() == 0).ToList();
                                    foreach (EmpresaUsuario toDel in listToDelete)
                                    {
                                        // Detached before the removal, because
                                        // EmpresaUsuarioEliminar locks and attaches its own
                                        // instance with the same key.
                                        mContexto.Entry(toDel).State = System.Data.Entity.EntityState.Detached;
                                        EmpresaUsuarioEliminar(pEmpresa.IdEmpresa, toDel.IdUsuario, pValidaciones,
                                                               pDiccionario, true, pPrograma);
                                        // The list is shared, so any validation, including one
                                        // added by the removal, stops the edit and returns before
                                        // the commit.
                                        if (pValidaciones.Count != 0)

                                            return pEmpresa;
                                    }
                                }
                                // The updater links are replaced with a fresh query result, and
                                // each Actualizador is attached so EF treats it as existing and
                                // not as a new row to insert.
                                woEmpresaLock.ActualizadorXEmpresa.Clear();
                                woEmpresaLock.ActualizadorXEmpresa =
                                    mContexto.ActualizadorXEmpresa.Where(x => x.IdEmpresa == pEmpresa.IdEmpresa).ToList();

                                foreach (ActualizadorXEmpresa actXEmp in woEmpresaLock.ActualizadorXEmpresa.ToList())
                                {
                                    mContexto.Actualizador.Attach(actXEmp.Actualizador);
                                }

                                // Takes a snapshot of the stored encrypted values before
                                // CargarAtributosConexion overwrites them, so incoming "******"
                                // placeholders can be resolved to the stored values.
                                List<EmpresaAtributosConexion> empresa = ClearEmpresaAtributosConexion(woEmpresaLock.EmpresaAtributosConexion);  //Se limpia empresa de los atributos conexion para que no salgan como modificados
                                // Merges pEmpresa's attributes into the locked company, encrypting
                                // new secrets, and may rebuild the dblink attributes when
                                // TrabajaBD is set.
                                woEmpresaLock = CargarAtributosConexion(woEmpresaLock, pEmpresa, empresa);

                                //Me fijo que no exista una empresa con la misma conexión que la empresa dada
                                String errorConnectinString = ExisteEmpresaConMismaConexion(woEmpresaLock, false);

                                // An empty result means no other company has the same connection;
                                // a message means a conflict, which becomes a validation. false
                                // tells the helper this is not an insert.
                                if (String.IsNullOrWhiteSpace(errorConnectinString))
                                {
                                    //Me fijo que no exista una empresa con la misma descripción que la empresa dada
                                    String errorMismaDescripcion = ExisteEmpresaConMismaDescripcion(woEmpresaLock, false);

                                    if (String.IsNullOrWhiteSpace(errorMismaDescripcion))
                                    {
                                        try
                                        {
                                            // Records the update in pDiccionario for the change
                                            // log before saving.
                                            CargarDatosEntidadADiccionario(woEmpresaLock, Metodos.Update, pDiccionario, pPrograma);
                                            
                                            mAssemblyLock.SaveChanges(mContexto);
                                           
                                            
                                        }
                                        catch (PsigException ex)
                                        {
                                            // The wrapped exception takes its description from its
                                            // own code through Constantes, and the code is kept.
                                            throw new PsigException(Constantes.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                                        }
                                        // The commit comes before permission recalculation and
                                        // export, so the company change stays saved even when
                                        // those later steps fail.
                                        oTransaccion.Commit();
                                        if (existeUnSemaforo)
                                        {
                                            // Recalculates the exploded permissions after a
                                            // criteria change, using the context and the locked
                                            // company. A failure of either kind becomes code 33.
                                            PermisosExplotados.PermisosUsuariosExplotados wo = new PermisosExplotados.PermisosUsuariosExplotados();
                                            try
                                            {
                                                wo.EmpresaModificarCriterios(mContexto, woEmpresaLock, mAssemblyLock);
                                            }
                                            catch (PsigException ex)
                                            {
                                                throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                                            }
                                            catch (Exception ex)
                                            {
                                                throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                                            }
                                            // Only companies that had TrabajaEnSeven when the edit
                                            // started get their permissions exported.
                                            // exportoPermisos turns true again only when both the
                                            // export and BorrarPermisosExplotados succeed.
                                            if (trabajabaEnSeven)
                                            {
                                                exportoPermisos = false;
                                                try
                                                {
                                                    SevenAuthComponente.Peltezo.Rutina gestorPsig = new SevenAuthComponente.Peltezo.Rutina(woEmpresaLock, mConnectionString);
                                                    // The two true arguments ask Rutina to export both
                                                    // groups of permissions, matching the
                                                    // pImportoPermisosDatos and
                                                    // pImportoPermisosAccionSistema parameters of the
                                                    // public ExportarPermisosAEmpresa.
                                                    Tuple<string, Exception> respuesta = gestorPsig.ExportarPermisosAEmpresa(mContexto, woEmpresaLock.IdEmpresa, true, true);
                                                    if (respuesta != null)
                                                    {
                                                        pValidaciones.Add(respuesta);
                                                    }
                                                    else
                                                    {
                                                        // The locally exploded permissions are cleared only
                                                        // after a successful export. A non-null answer from
                                                        // either step is a validation.
                                                        respuesta = BorrarPermisosExplotados(woEmpresaLock.IdEmpresa);
                                                        if (respuesta != null)
                                                        {
                                                            pValidaciones.Add(respuesta);
                                                        }
                                                        else
                                                        {
                                                            exportoPermisos = true;
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Export failures are reported as validations with
                                                    // the Error_Importar message and never thrown,
                                                    // because the data change is already committed.
                                                    String mensaje = Recursos.Mensajes.Error_Importar;
                                                    pValidaciones.Add(new Tuple<String, Exception>(mensaje, ex));
                                                }
                                            }
                                        }
                                    }
                                    else
                                        pValidaciones.Add(new Tuple<String, Exception>(errorMismaDescripcion, null));
                                }
                                else
                                    pValidaciones.Add(new Tuple<String, Exception>(errorConnectinString, null));
                            }
                            else
                                pValidaciones.Add(new Tuple<String, Exception>(Constantes.GetDescripcion(9), null));
                        }
                        else
                            pValidaciones.Add(new Tuple<String, Exception>(ConstantesEmpresa.GetDescripcion(45), null));
                    }
                    else
                        pValidaciones.Add(new Tuple<String, Exception>(ConstantesEmpresa.GetDescripcion(48), null));
                }
                else
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));

                // Returns the caller's object with its incremented VersionFila, even when only
                // validations were added.
                return pEmpresa;

            }
            catch (ArgumentNullException ex)
            {
                String excepcion = Constantes.GetDescripcion(204);
                psigException = new PsigException(excepcion, ex, 204);
                // Each catch stores the exception in psigException before the rollback, so finally
                // can pass it to BorrarSemaforoExplotacion.
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                // An OptimisticConcurrencyException from EF becomes code 121, apart from the
                // VersionFila check above, which only adds a validation.
                const int cteError = 121;
                String excepcion = Constantes.GetDescripcion(cteError);
                psigException = new PsigException(excepcion, ex, cteError);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, cteError);
            }
            catch (PsigException psigEx)
            {
                psigException = psigEx;
                oTransaccion.Rollback();
                throw psigEx;
            }
            catch (Exception ex)
            {
                String excepcion = Constantes.GetDescripcion(200);
                psigException = new PsigException(excepcion, ex, 200);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, 200);
            }
            finally
            {
                // Always runs once the transaction exists. The semaphore is released with the flag
                // existeUnSemaforo && exportoPermisos, together with any captured exception, and
                // then the connection closes.
                ManejoSemaforo.BorrarSemaforoExplotacion(empresaOriginal, mContexto, mAssemblyLock, pValidaciones, existeUnSemaforo && exportoPermisos, psigException, trabajabaEnSeven, mConnectionString);
                mContexto.Database.Connection.Close();
            }

        }



        /// <summary>
        /// Copies only the encrypted attributes into new, untracked objects holding Valor, Nombre
        /// and IdAtributoConexion. Example: password (encrypted) and BaseDatos (plain) give a
        /// one-element list with the password entry.
        /// </summary>
        private List<EmpresaAtributosConexion> ClearEmpresaAtributosConexion(ICollection<EmpresaAtributosConexion> collection)
        {
            List<EmpresaAtributosConexion> toReturn = new List<EmpresaAtributosConexion>();
            foreach (EmpresaAtributosConexion atributo in collection)
            {
                if (atributo.AtributosConexion.Encriptado)
                {
                    toReturn.Add(new EmpresaAtributosConexion() { Valor = atributo.Valor, AtributosConexion = new AtributosConexion { Nombre = atributo.AtributosConexion.Nombre, IdAtributoConexion = atributo.AtributosConexion.IdAtributoConexion } });
                }
            }

            return toReturn;
        }

        private String GetValorAtributoConexion(List<EmpresaAtributosConexion> empresa, long IDatributoConexion)
        {
            // Returns the stored value for that attribute id from the snapshot, or null when the
            // snapshot has no such attribute.
            return empresa.Where(emp => emp.AtributosConexion.IdAtributoConexion == IDatributoConexion).Select(emp => emp.Valor).FirstOrDefault();
        }

        /// <summary>
        /// Método que carga los atributos de conexión correspondientes a la empresa
        /// </summary>
        /// <param name="pEmpresa"></param>
        /// <returns></returns>
        private Empresa CargarAtributosConexion(Empresa empresaLock, Empresa pEmpresa, List<EmpresaAtributosConexion> empresa)
        {
            // Each incoming attribute is rebound to the AtributosConexion row loaded from the
            // database. An unknown id gives null and a NullReferenceException on the next line.
            foreach (EmpresaAtributosConexion eAC in pEmpresa.EmpresaAtributosConexion)
            {
                AtributosConexion atributoConexion = mContexto.AtributosConexion.Where(at => at.IdAtributoConexion == eAC.AtributosConexion.IdAtributoConexion).FirstOrDefault();
                if (atributoConexion.Encriptado)
                {
                    // A new plain value is encrypted. "******" means the user left the field
                    // unchanged, so the previously stored encrypted value from the snapshot is
                    // used instead.
                    if (!eAC.Valor.Equals("******"))
                    {
                        eAC.Valor = mEncriptar.Encrypt(eAC.Valor);
                    }
                    else
                    {
                        eAC.Valor = GetValorAtributoConexion(empresa, eAC.AtributosConexion.IdAtributoConexion);
                    }
                }
                // The attribute and company references are replaced with the tracked entities, so
                // EF links the row to the locked company and to an existing attribute definition.
                eAC.AtributosConexion = atributoConexion;
                eAC.IdAtributoConexion = atributoConexion.IdAtributoConexion;
                eAC.IdEmpresa = empresaLock.IdEmpresa;
                eAC.Empresa = empresaLock;
                // An attribute the locked company lacks is added. One it already has gets only its
                // Valor copied, and only when the value differs, so unchanged attributes are not
                // marked modified.
                EmpresaAtributosConexion atrResult = empresaLock.EmpresaAtributosConexion.Where(x => x.IdAtributoConexion == eAC.IdAtributoConexion).FirstOrDefault();
                if (atrResult == null)
                {
                    empresaLock.EmpresaAtributosConexion.Add(eAC);
                }
                else
                {
                    //Si el valor cambió lo actualizo, si no lo dejo como está
                    if (atrResult.Valor != eAC.Valor)
                    {
                        atrResult.Valor = eAC.Valor;
                    }
                }
            }

            //Con esto se borra en caso de que el motor sea distinto a mysql, que las variables empiecen con MySql. porque esas no son necesarias en el
            //resto los motores
            List<EmpresaAtributosConexion> listToReturn =
                empresaLock.EmpresaAtributosConexion.ToList();

            // Removes from the company the attributes missing from the incoming list, but only
            // those with Tipo 1, or Tipo 2 named "Servidor", "DLLS_CLIENTE" or
            // "AdministradorDblink". For example, a missing Tipo 2 "VERSION_PSIG" stays.
            listToReturn.RemoveAll(
                empLock =>
                pEmpresa.EmpresaAtributosConexion.Where(vista => vista.IdAtributoConexion == empLock.IdAtributoConexion).FirstOrDefault() ==
                null && (empLock.AtributosConexion.Tipo == 1 || (empLock.AtributosConexion.Tipo == 2 && (empLock.AtributosConexion.Nombre == "Servidor" || empLock.AtributosConexion.Nombre == "DLLS_CLIENTE" || empLock.AtributosConexion.Nombre == "AdministradorDblink"))));

            // The filtered list replaces the navigation collection.
            empresaLock.EmpresaAtributosConexion =
                listToReturn;


            // When TrabajaBD is set, all Tipo 2 attributes are rebuilt from the current values,
            // after encryption, because AltaAtributosConexionDblink reads the password decrypted.
            if (empresaLock.TrabajaBD)
            {
                AltaAtributosConexionDblink(empresaLock);
            }

            return empresaLock;
        }

        public IQueryable<RolEmpresa> EmpresaGetRoles(Int64 pIdEmpresa)
        {
            try
            {
                // Deferred query of every role defined for the company.
                return mContexto.RolEmpresa.Where(reu => reu.IdEmpresa == pIdEmpresa);
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }

        public IQueryable<ActualizadorXEmpresa> EmpresaGetActualizador(long pIdActualizador, long pIdEmpresa)
        {
            try
            {
                IQueryable<ActualizadorXEmpresa> listActXEmp = null;
                // -1 is a wildcard for either id. Example: (5, -1) gives every link of updater 5;
                // (-1, -1) gives the whole table.
                if (pIdActualizador != -1)
                {
                    if (pIdEmpresa != -1)
                    {
                        listActXEmp = mContexto.ActualizadorXEmpresa.Where(ea => ea.IdActualizador == pIdActualizador && ea.IdEmpresa == pIdEmpresa);
                    }
                    else
                    {
                        listActXEmp = mContexto.ActualizadorXEmpresa.Where(ea => ea.IdActualizador == pIdActualizador);
                    }
                }
                else if (pIdEmpresa != -1)
                {
                    listActXEmp = mContexto.ActualizadorXEmpresa.Where(ea => ea.IdEmpresa == pIdEmpresa);
                }
                else
                {
                    listActXEmp = mContexto.ActualizadorXEmpresa;
                }

                // The foreach runs the query and sets Seteado on the loaded entities. The caller
                // receives the same IQueryable, which runs again when it is enumerated.
                if (listActXEmp != null)
                {
                    foreach (ActualizadorXEmpresa axe in listActXEmp)
                    {
                        axe.Seteado = true;
                    }
                }
                return listActXEmp;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }
        /// <summary>
        /// Agrega el grupo de usuarios pasados por en el parametro pEmpresa
        /// </summary>
        /// <param name="pEmpresa">Empresa que trae los usuarios a agregar</param>
        /// <param name="pValidaciones">Lista de mensajes para los validaciones</param>
        /// <param name="pDiccionario">Lista de dibujo de las columnas</param>
        /// <param name="pPrograma">La descripción donde se invoco al metodo</param>
        /// <returns></returns>
        private Empresa AgregarUsuarioEmpresa(Empresa pEmpresa,
                                              List<Tuple<String, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, String pPrograma)
        {
            // At least one user is required; an empty list returns at once with ConstantesUsuario
            // description 27.
            if (pEmpresa.EmpresaUsuario.Count == 0)
            {
                pValidaciones.Add(new Tuple<string, Exception>(ConstantesUsuario.GetDescripcion(27), null));
                return pEmpresa;
            }

            // The lock assembly must be loaded before PuedoExplotar receives mAssemblyLock.
            LoadAssemblyLock();
            Empresa empresaOriginal;
            Boolean trabajabaEnSeven = false;
            try
            {
                // Unlike EmpresaModificar, adding users always takes the semaphore, because new
                // links always change exploded permissions.
                empresaOriginal = EmpresaGet(pEmpresa.IdEmpresa);
                if (empresaOriginal == null)
                {
                    // Thrown inside the try, caught below and re-wrapped with the same code 105.
                    throw new PsigException(Constantes.GetDescripcion(105), 105);
                }
                trabajabaEnSeven = empresaOriginal.TrabajaEnSeven;
                var respuestaSemaforo = ManejoSemaforo.PuedoExplotar(empresaOriginal, mContexto,
                                                                    Usuario.IdUsuario, mAssemblyLock);
                // A busy semaphore returns a validation before the transaction and its finally
                // exist, so nothing is released on that path.
                if (!String.IsNullOrWhiteSpace(respuestaSemaforo))
                {
                    pValidaciones.Add(new Tuple<String, Exception>(respuestaSemaforo, null));
                    return pEmpresa;
                }

            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(105), ex, 105);
            }
            DbTransaction oTransaccion = null;
            UtilesConexion.OpenConnection(mContexto);
            // Connection and transaction are opened outside the try, so their own failures skip
            // the rollback and the semaphore release.
            UtilesConexion.BeginTransaction(mContexto, ref oTransaccion);
            Boolean exportoPermisos = true;
            PsigException psigException = null;
            try
            {
                mContexto.Database.UseTransaction(oTransaccion);

                // The company is reloaded inside the transaction so the new links reference an
                // entity tracked by the context.
                Empresa empresa = EmpresaGet(pEmpresa.IdEmpresa);
                List<Int64> idsUsuarios = new List<Int64>();
                // Zero-based position of the incoming item, used in the "not found" message. The
                // third item missing is reported as "2º".
                Int64 proceso = 0;
                foreach (EmpresaUsuario usuario in pEmpresa.EmpresaUsuario)
                {
                    // Each id is collected before the user is checked, so
                    // AltaPesosAusenciaDeUsuarios receives every requested id, including skipped
                    // ones.
                    idsUsuarios.Add(usuario.IdUsuario);
                    Usuario usu = mContexto.Usuario.Where(r => r.IdUsuario == usuario.IdUsuario).FirstOrDefault();
                    if (usu != null)
                    {
                        // The system user and the updater user cannot be linked to a company; they
                        // get ConstantesUsuario description 52.
                        if (!ComponenteUsuario.SoyUsuarioSystem(usu) && !ComponenteUsuario.SoyUsuarioActu(usu))
                        {
                            EmpresaUsuario empresaUsuario = new EmpresaUsuario();
                            empresaUsuario.Empresa = empresa;
                            empresaUsuario.Usuario = usu;
                            // Copies the absence and contradiction criteria, the principal-company
                            // flag and ComAutoExec from the incoming link. Only the navigations
                            // come from the database.
                            empresaUsuario.CriterioAnteAusencia = usuario.CriterioAnteAusencia;
                            empresaUsuario.CriterioAnteContradiccion = usuario.CriterioAnteContradiccion;
                            empresaUsuario.EmpresaPrincipal = usuario.EmpresaPrincipal;
                            empresaUsuario.ComAutoExec = usuario.ComAutoExec;
                            mContexto.EmpresaUsuario.Add(empresaUsuario);
                            try
                            {
                                // Each link is saved as it is added, then logged as an Insert
                                // through a ComponenteEmpresaUsuario that shares this context.
                                mAssemblyLock.SaveChanges(mContexto);
                                ComponenteEmpresaUsuario gestorEmpresaUsuario = new ComponenteEmpresaUsuario(mContexto);
                                gestorEmpresaUsuario.CargarDatosEntidadADiccionario(empresaUsuario, EntidadesBase<EmpresaUsuario>.Metodos.Insert, pDiccionario, pPrograma);
                            }
                            catch (PsigException ex)
                            {
                                throw new PsigException(ConstantesEmpresaUsuario.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                            }
                        }
                        else
                            pValidaciones.Add(new Tuple<String, Exception>(ConstantesUsuario.GetDescripcion(52), null));
                    }
                    else
                        pValidaciones.Add(new Tuple<String, Exception>(String.Format(ConstantesUsuario.GetDescripcion(3), (proceso + "º")), null));
                    proceso++;
                }
                // The check covers the whole shared list, including entries the caller added
                // before, and the commit runs only when it is empty.
                if (pValidaciones.Count == 0)
                {
                    PermisosExplotados.PermisosUsuariosExplotados gestorPermisosExplotados = new PermisosExplotados.PermisosUsuariosExplotados();
                    try
                    {
                        // Creates the absence weights for the new users inside the transaction,
                        // before the commit. Any failure becomes code 33.
                        gestorPermisosExplotados.AltaPesosAusenciaDeUsuarios(mContexto, empresa, idsUsuarios, mAssemblyLock);
                    }
                    catch (PsigException ex)
                    {
                        throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                    }
                    catch (Exception ex)
                    {
                        throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                    }
                    oTransaccion.Commit();
                    // The export uses empresaOriginal, read before the transaction, and its
                    // TrabajaEnSeven value. exportoPermisos becomes true again only after a
                    // successful export and cleanup.
                    if (trabajabaEnSeven)
                    {
                        exportoPermisos = false;
                        try
                        {
                            SevenAuthComponente.Peltezo.Rutina gestorPsig = new SevenAuthComponente.Peltezo.Rutina(empresaOriginal, mConnectionString);
                            Tuple<string, Exception> respuesta = gestorPsig.ExportarPermisosAEmpresa(mContexto, empresaOriginal.IdEmpresa, true, true);
                            if (respuesta != null)
                            {
                                pValidaciones.Add(respuesta);
                            }
                            else
                            {
                                respuesta = BorrarPermisosExplotados(empresaOriginal.IdEmpresa);
                                if (respuesta != null)
                                {
                                    pValidaciones.Add(respuesta);
                                }
                                else
                                {
                                    exportoPermisos = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            String mensaje = Recursos.Mensajes.Error_Importar;
                            pValidaciones.Add(new Tuple<String, Exception>(mensaje, ex));
                        }
                    }
                }


                // Returns the company reloaded inside the transaction, not pEmpresa.
                return empresa;
            }
            catch (ArgumentNullException ex)
            {
                String excepcion = Constantes.GetDescripcion(204);
                psigException = new PsigException(excepcion, ex, 204);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                const int cteError = 121;
                String excepcion = Constantes.GetDescripcion(cteError);
                psigException = new PsigException(excepcion, ex, cteError);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, cteError);
            }
            catch (PsigException psigEx)
            {
                psigException = psigEx;
                oTransaccion.Rollback();
                throw psigEx;
            }
            catch (Exception ex)
            {
                String excepcion = Constantes.GetDescripcion(200);
                psigException = new PsigException(excepcion, ex, 200);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, 200);
            }
            finally
            {
                // Releases the semaphore taken above, passing exportoPermisos and any exception
                // captured by the catches.
                ManejoSemaforo.BorrarSemaforoExplotacion(empresaOriginal, mContexto, mAssemblyLock, pValidaciones, exportoPermisos, psigException, trabajabaEnSeven, mConnectionString);
                mContexto.Database.Connection.Close();
            }
        }



        /// <summary>
        /// Links updaters to a company without a semaphore or a row lock, because these links do
        /// not take part in permission explosion.
        /// </summary>
        private Empresa AgregarActualizador(Empresa pEmpresa,
                                          List<Tuple<String, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, String pPrograma)
        {
            // An empty list returns at once with ConstantesActualizador description 27.
            if (pEmpresa.ActualizadorXEmpresa.Count == 0)
            {
                pValidaciones.Add(new Tuple<string, Exception>(ConstantesActualizador.GetDescripcion(27), null));
                return pEmpresa;
            }

            LoadAssemblyLock();

            DbTransaction oTransaccion = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref oTransaccion);
            try
            {
                mContexto.Database.UseTransaction(oTransaccion);
                
                Empresa empresa = EmpresaGet(pEmpresa.IdEmpresa);
                Int64 proceso = 0;
                // Each non-null link is saved on its own and logged as an Insert. A null entry
                // adds a validation with its zero-based position and is skipped.
                foreach (ActualizadorXEmpresa AxE in pEmpresa.ActualizadorXEmpresa)
                {
                    if (AxE != null)
                    {
                        // The Actualizador is attached as existing, so adding the link does not
                        // insert a second updater row.
                        mContexto.Actualizador.Attach(AxE.Actualizador);
                        mContexto.ActualizadorXEmpresa.Add(AxE);

                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);
                            ComponenteActualizadorXEmpresa gestorActXEmp = new ComponenteActualizadorXEmpresa(mContexto);
                            gestorActXEmp.CargarDatosEntidadADiccionario(AxE, EntidadesBase<ActualizadorXEmpresa>.Metodos.Insert, pDiccionario, pPrograma);
                        }
                        catch (PsigException ex)
                        {
                            throw new PsigException(ConstantesEmpresa.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }
                    }
                    else
                        pValidaciones.Add(new Tuple<String, Exception>(String.Format(ConstantesUsuario.GetDescripcion(3), (proceso + "º")), null));
                    proceso++;
                }
                // The commit runs only when the whole validations list is empty.
                if (pValidaciones.Count == 0)
                {
                    oTransaccion.Commit();
                }

                return empresa;
            }
            catch (ArgumentNullException ex)
            {
                String excepcion = Constantes.GetDescripcion(204);
                new PsigException(excepcion, ex, 204);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                const int cteError = 121;
                String excepcion = Constantes.GetDescripcion(cteError);
                new PsigException(excepcion, ex, cteError);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, cteError);
            }
            catch (PsigException psigEx)
            {
                oTransaccion.Rollback();
                throw psigEx;
            }
            catch (Exception ex)
            {
                String excepcion = Constantes.GetDescripcion(200);
                new PsigException(excepcion, ex, 200);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, 200);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Elimina la relación del usuario con la empresa
        /// </summary>
        /// <param name="pIdEmpresa">ID de la empresa</param>
        /// <param name="pIdUsuario">ID del usuario</param>
        /// <param name="pValidaciones">Lista donde se insertarán los mensajes en caso de que los haya</param>
        /// <param name="pDiccionario">Lista de dibujo de las columnas</param>
        /// <param name="pPrograma">Programa por el que se ejecuto por el log</param>
        private Empresa EmpresaUsuarioEliminar(long pIdEmpresa, long pIdUsuario,
                                               List<Tuple<String, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, Boolean pYaEstoyEnTransaccion, String pPrograma)
        {

            // The lock assembly must be loaded before PuedoExplotar and EjecutarSentenciaLock.
            LoadAssemblyLock();
            Boolean exportoPermisos = true;
            Boolean trabajaEnSeven = false;
            Empresa empresaOriginal = null;
            try
            {

                // The company is read outside the transaction to take the semaphore and to find
                // the generic company for the lock parameter.
                empresaOriginal = EmpresaGet(pIdEmpresa);
                if (empresaOriginal != null)
                {
                    trabajaEnSeven = empresaOriginal.TrabajaEnSeven;
                    var respuestaSemaforo = ManejoSemaforo.PuedoExplotar(empresaOriginal, mContexto,
                                                                        Usuario.IdUsuario, mAssemblyLock);
                    // A busy semaphore returns a validation before the transaction and finally
                    // exist.
                    if (!String.IsNullOrWhiteSpace(respuestaSemaforo))
                    {
                        pValidaciones.Add(new Tuple<String, Exception>(respuestaSemaforo, null));
                        return empresaOriginal;
                    }

                }
                else
                {
                    throw new PsigException(ConstantesUsuario.GetDescripcion(105), 105);
                }

            }
            catch (Exception ex)
            {
                // Every failure in this first phase, including the missing-company code 105, is
                // re-wrapped with ConstantesUsuario code 3.
                throw new PsigException(ConstantesUsuario.GetDescripcion(3), ex, 3);
            }

            PsigException psigException = null;

            DbTransaction oTransaccion = null;
            Empresa empresa = null;

            UtilesConexion.OpenConnection(mContexto);
            // With pYaEstoyEnTransaccion true the caller owns the transaction (EmpresaModificar
            // passes true), so this method neither begins, commits nor rolls back one, and does
            // not close the connection.
            if (!pYaEstoyEnTransaccion)
            {
                UtilesConexion.BeginTransaction(mContexto, ref oTransaccion);
            }
            try
            {
                if (!pYaEstoyEnTransaccion)
                {
                    mContexto.Database.UseTransaction(oTransaccion);
                }
                //Cargo el objeto configuracionParametros para la consulta select for update
                Int32? tiempoBloqueoRegistro = null;

                ComponenteParametroGlobalEmpresaUsuario woGestorParametrosGlobales = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                ParametroGlobalEmpresaUsuario woTimeoutEjecucionPasajeAlmacenado = woGestorParametrosGlobales.ParametroGetPorNombre(empresaOriginal.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro"); ;
                if (woTimeoutEjecucionPasajeAlmacenado != null)
                {
                    tiempoBloqueoRegistro = Convert.ToInt32(woTimeoutEjecucionPasajeAlmacenado.Valor);
                }

                String[] campos = { "IdEmpresa", "IdUsuario" };
                Object[] valores = { pIdEmpresa, pIdUsuario };
                EmpresaUsuario woEmpresaUsuario;
                // Locks the link by company and user. Success returns the locked instance, and any
                // other code becomes a validation.
                RetornoNegocio retorno = mAssemblyLock.EjecutarSentenciaLock<EmpresaUsuario>(mContexto, campos, valores, out woEmpresaUsuario, tiempoBloqueoRegistro);

                if (retorno.Codigo == 0)
                {
                    mContexto.EmpresaUsuario.Attach(woEmpresaUsuario);
                    empresa = woEmpresaUsuario.Empresa;
                    PermisosExplotados.PermisosUsuariosExplotados gestorPermisosUsuarios = new PermisosExplotados.PermisosUsuariosExplotados();
                    // The user's role assignments in this company are removed and saved in a
                    // separate SaveChanges before the link row itself is removed.
                    var listRolEmpUsu = mContexto.RolEmpresaUsuario.Where(reu => reu.RolEmpresa.IdEmpresa == pIdEmpresa && reu.IdUsuario == pIdUsuario).ToList();
                    foreach (RolEmpresaUsuario rolEmpUsu in listRolEmpUsu)
                    {
                        mContexto.RolEmpresaUsuario.Remove(rolEmpUsu);
                    }
                    mAssemblyLock.SaveChanges(mContexto);
                    mContexto.EmpresaUsuario.Remove(woEmpresaUsuario);
                    // The change log entry uses a blank Empresa marked as Update, not the removed
                    // link.
                    CargarDatosEntidadADiccionario(new Empresa(), Metodos.Update, pDiccionario, pPrograma);
                    try
                    {
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex)
                    {
                        throw new PsigException(Constantes.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                    }

                    try
                    {
                        // Recalculates exploded permissions for the removed user inside the
                        // transaction. Any failure becomes code 33.
                        gestorPermisosUsuarios.EmpresaUsuarioEliminarUsuario(mContexto, empresaOriginal, pIdUsuario, mAssemblyLock);
                    }
                    catch (PsigException ex)
                    {
                        throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                    }
                    catch (Exception ex)
                    {
                        throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                    }

                    if (!pYaEstoyEnTransaccion)
                    {
                        oTransaccion.Commit();
                    }
                    // When nested, the export is skipped but exportoPermisos stays false for a
                    // company with TrabajaEnSeven, and that is the value finally passes to
                    // BorrarSemaforoExplotacion.
                    if (trabajaEnSeven)
                    {
                        exportoPermisos = false;
                        if (!pYaEstoyEnTransaccion)
                        {
                            try
                            {
                                SevenAuthComponente.Peltezo.Rutina gestorPsig = new SevenAuthComponente.Peltezo.Rutina(empresaOriginal, mConnectionString);
                                Tuple<string, Exception> respuesta = gestorPsig.ExportarPermisosAEmpresa(mContexto, woEmpresaUsuario.IdEmpresa, true, true);
                                if (respuesta != null)
                                {
                                    pValidaciones.Add(respuesta);
                                }
                                else
                                {
                                    respuesta = BorrarPermisosExplotados(woEmpresaUsuario.IdEmpresa);
                                    if (respuesta != null)
                                    {
                                        pValidaciones.Add(respuesta);
                                    }
                                    else
                                    {
                                        exportoPermisos = true;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                String mensaje = Recursos.Mensajes.Error_Importar;
                                pValidaciones.Add(new Tuple<String, Exception>(mensaje, ex));
                            }
                        }
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));
                }
                // Returns the locked link's company, or null when the lock failed.
                return empresa;
            }
            catch (ArgumentNullException ex)
            {
                // Each catch rolls back only the transaction this method began, and records the
                // exception for the semaphore release in finally.
                if (!pYaEstoyEnTransaccion)
                {
                    oTransaccion.Rollback();
                }
                String excepcion = Constantes.GetDescripcion(204);
                psigException = new PsigException(excepcion, ex, 204);
                throw new PsigException(excepcion, ex, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                if (!pYaEstoyEnTransaccion)
                {
                    oTransaccion.Rollback();
                }
                const int cteError = 121;
                String excepcion = Constantes.GetDescripcion(cteError);
                psigException = new PsigException(excepcion, ex, cteError);
                throw new PsigException(excepcion, ex, cteError);
            }
            catch (PsigException psigEx)
            {
                psigException = psigEx;
                if (!pYaEstoyEnTransaccion)
                {
                    oTransaccion.Rollback();
                }
                throw psigEx;

            }
            catch (Exception ex)
            {
                if (!pYaEstoyEnTransaccion)
                {
                    oTransaccion.Rollback();
                }
                String excepcion = Constantes.GetDescripcion(200);
                psigException = new PsigException(excepcion, ex, 200);
                throw new PsigException(excepcion, ex, 200);
            }
            finally
            {
                // The semaphore release runs whether or not the call is nested; only the
                // connection close depends on pYaEstoyEnTransaccion.
                ManejoSemaforo.BorrarSemaforoExplotacion(empresaOriginal, mContexto, mAssemblyLock, pValidaciones, exportoPermisos, psigException, trabajaEnSeven, mConnectionString);
                if (!pYaEstoyEnTransaccion)
                {
                    mContexto.Database.Connection.Close();
                }
            }
        }

        private Empresa ActualizadorXEmpresaEliminar(long pIdEmpresa, long pIdActualizador,
                                              List<Tuple<String, Exception>> pValidaciones,List<ModificacionesEntidades> pDiccionario, String pPrograma)
        {

            LoadAssemblyLock();
            DbTransaction oTransaccion = null;

            Empresa empresa = null;

            // The company is read before the transaction only to reach its installation's generic
            // company. A missing company gives a NullReferenceException below, which ends as code
            // 200 with a rollback.
            Empresa empresaLockAux = EmpresaGet(pIdEmpresa);
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref oTransaccion);
            try
            {
                mContexto.Database.UseTransaction(oTransaccion);

                //Cargo el objeto configuracionParametros para la consulta select for update
                Int32? tiempoBloqueoRegistro = null;

                ComponenteParametroGlobalEmpresaUsuario woGestorParametrosGlobales = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                ParametroGlobalEmpresaUsuario woTimeoutEjecucionPasajeAlmacenado = woGestorParametrosGlobales.ParametroGetPorNombre(empresaLockAux.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (woTimeoutEjecucionPasajeAlmacenado != null)
                {
                    tiempoBloqueoRegistro = Convert.ToInt32(woTimeoutEjecucionPasajeAlmacenado.Valor);
                }

                String[] campos = { "IdEmpresa", "IdActualizador" };
                Object[] valores = { pIdEmpresa, pIdActualizador };
                ActualizadorXEmpresa woActXEmpLock;
                // Locks the link by company and updater before removing it.
                RetornoNegocio retorno = mAssemblyLock.EjecutarSentenciaLock<ActualizadorXEmpresa>(mContexto, campos, valores, out woActXEmpLock, tiempoBloqueoRegistro);

                if (retorno.Codigo == 0)
                {
                    mContexto.ActualizadorXEmpresa.Attach(woActXEmpLock);
                    // The company is read from the navigation before Remove, so the returned value
                    // is available after the save.
                    empresa = woActXEmpLock.Empresa;
                    mContexto.ActualizadorXEmpresa.Remove(woActXEmpLock);

                    //Cambie a entidad de prop porque queda igual y funciona el dibujo de columnas correctamente
                    CargarDatosEntidadADiccionario(new Empresa(), Metodos.Update, pDiccionario, pPrograma);

                    try
                    {
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex)
                    {
                        throw new PsigException(Constantes.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                    }
                    oTransaccion.Commit();
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));
                }
                return empresa;
            }
            catch (ArgumentNullException ex)
            {
                oTransaccion.Rollback();
                String excepcion = Constantes.GetDescripcion(204);
                new PsigException(excepcion, ex, 204);
                throw new PsigException(excepcion, ex, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                oTransaccion.Rollback();
                const int cteError = 121;
                String excepcion = Constantes.GetDescripcion(cteError);
                new PsigException(excepcion, ex, cteError);
                throw new PsigException(excepcion, ex, cteError);
            }
            catch (PsigException psigEx)
            {
                oTransaccion.Rollback();
                throw psigEx;
            }
            catch (Exception ex)
            {
                oTransaccion.Rollback();
                String excepcion = Constantes.GetDescripcion(200);
                new PsigException(excepcion, ex, 200);
                throw new PsigException(excepcion, ex, 200);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
            
        }
            
        /// <summary>
        /// Chequea si el usuario que tiene la empresa asignada esta asignado al rol de empresa usuario
        /// </summary>
        /// <param name="pEmpresaUsuario">Usuario involucrado</param>
        /// <returns>True o False</returns>
        private Boolean HayRolEmpresaUsuarioAsociados(EmpresaUsuario pEmpresaUsuario)
        {
            // Returns true as soon as any role of the link's company has a RolEmpresaUsuario row
            // for the link's user. A company without roles gives false.
            foreach (RolEmpresa rolEmpresa in pEmpresaUsuario.Empresa.RolEmpresa.ToList())
            {
                foreach (RolEmpresaUsuario rolUsuario in rolEmpresa.RolEmpresaUsuario.ToList())
                {
                    if (rolUsuario.IdUsuario == pEmpresaUsuario.IdUsuario)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Este método retorna la lista de usuarios que aún no estn vinculados a la empresa pasada
        /// </summary>
        /// <param name="pEmpresa">Empresa en cuestión</param>
        /// <returns>Lista de usuarios no vinculados a la empresa</returns>
        public IQueryable<Usuario> EmpresasGetUsuariosSinAsginar(Empresa pEmpresa)
        {
            try
            {
                // The ids of users already linked are collected from the loaded collection, so
                // Contains translates into a NOT IN condition.
                List<long> idsUsuariosEnEmpresa = pEmpresa.EmpresaUsuario.Select(s => s.Usuario.IdUsuario).ToList();
                // Also leaves out the "SYSTEM" and "$ACTU" login names, compared in upper case,
                // and users without an InstalacionUsuario row for the company's installation.
                return mContexto.Usuario.Where(us => !idsUsuariosEnEmpresa.Contains(us.IdUsuario) &&
                                                     us.UsuarioPsig.ToUpper() != "SYSTEM" && us.UsuarioPsig.ToUpper() != "$ACTU" &&
                                                     us.InstalacionUsuario.Any(x => x.IdInstalacion == pEmpresa.IdInstalacion));
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
        }
        /// <summary>
        /// Este método se encarga de modificar una empresa usuario, esto es el criterio de ausencia y el de contradicción
        /// Este método hace las veces de un Update pero por las particularidades de la entidad Empresa usuario no es viable hacer una remix
        /// y por ese se crea este método para modificar la empresa usuario dada
        /// </summary>
        /// <param name="pEmpresa">Esta empresa carga el usuario con su criterio de ausencia y de contradicción</param>
        /// <param name="pValidaciones">Lista de mensajes</param>
        /// <param name="pPrograma">Nombre del rpograma por el cual se llamo</param>
        /// <param name="pDiccionario">Lista de dibujo de las columnas</param>
        /// <returns></returns>
        private Empresa ModificarEmpresaUsuario(Empresa pEmpresa,
                                                List<Tuple<String, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, String pPrograma)
        {
            //Tiene en realidad en la lista de empresas usuario solo un registro

            LoadAssemblyLock();
            // Set only when the absence criterion, the contradiction criterion or the
            // principal-company flag changes. It decides the semaphore, the permission
            // recalculation and the export.
            Boolean existeUnSemaforo = false;
            Boolean trabajabaEnSeven = false;
            Int64 idEmpresaGenerica;
            Empresa empresaOriginal = null;
            EmpresaUsuario empresaUsuarioModificado = null;
            try
            {
                // pEmpresa must carry exactly the link being edited. Its first entry is compared
                // with the stored link found by the same user and company ids.
                empresaOriginal = EmpresaGet(pEmpresa.IdEmpresa);
                if (empresaOriginal == null)
                {
                    throw new PsigException(Constantes.GetDescripcion(105), 105);
                }
                //Levanto la empresa usuario modificado
                empresaUsuarioModificado = pEmpresa.EmpresaUsuario.First();
                //Levanto de la bd la empresausuario correspondiente para comparar los criterios
                EmpresaUsuario empUsuarioOriginal =
                    empresaOriginal.EmpresaUsuario.Where(
                        eu =>
                        eu.IdUsuario == empresaUsuarioModificado.IdUsuario && eu.IdEmpresa == empresaUsuarioModificado.IdEmpresa)
                                   .First();
                // Any of the three differences takes the semaphore. A busy semaphore returns a
                // validation before the transaction and finally exist.
                if (empresaUsuarioModificado.CriterioAnteAusencia != empUsuarioOriginal.CriterioAnteAusencia ||
                    empresaUsuarioModificado.CriterioAnteContradiccion != empUsuarioOriginal.CriterioAnteContradiccion ||
                    empresaUsuarioModificado.EmpresaPrincipal != empUsuarioOriginal.EmpresaPrincipal)
                {
                    existeUnSemaforo = true;
                    var respuestaSemaforo = ManejoSemaforo.PuedoExplotar(empresaOriginal, mContexto,
                                                                        Usuario.IdUsuario,
                                                                        mAssemblyLock);
                    if (!String.IsNullOrWhiteSpace(respuestaSemaforo))
                    {
                        pValidaciones.Add(new Tuple<String, Exception>(respuestaSemaforo, null));
                        return pEmpresa;
                    }

                }
                // Both the company and the original link are detached after reading, so the locked
                // instance below can be attached with the same key. The original link must exist,
                // or First throws and the code becomes 105.
                trabajabaEnSeven = empresaOriginal.TrabajaEnSeven;
                idEmpresaGenerica = empresaOriginal.Instalacion.IdEmpresaGenerica;
                mContexto.Entry(empresaOriginal).State = System.Data.Entity.EntityState.Detached;
                mContexto.Entry(empUsuarioOriginal).State = System.Data.Entity.EntityState.Detached;
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(105), ex, 105);
            }

            DbTransaction oTransaccion = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref oTransaccion);
            Boolean exportoPermisos = true;
            PsigException psigException = null;
            try
            {
                mContexto.Database.UseTransaction(oTransaccion);

                //Cargo el objeto configuracionParametros para la consulta select for update
                Int32? tiempoBloqueoRegistro = null;
                ComponenteParametroGlobalEmpresaUsuario woGestorParametrosGlobales = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                ParametroGlobalEmpresaUsuario woTimeoutEjecucionPasajeAlmacenado = woGestorParametrosGlobales.ParametroGetPorNombre(idEmpresaGenerica, "IntentosBloqueoRegistro");
                if (woTimeoutEjecucionPasajeAlmacenado != null)
                {
                    tiempoBloqueoRegistro = Convert.ToInt32(woTimeoutEjecucionPasajeAlmacenado.Valor);
                }

                String[] campos = { "IdUsuario", "IdEmpresa" };
                Object[] valores = { empresaUsuarioModificado.IdUsuario, empresaUsuarioModificado.IdEmpresa };
                EmpresaUsuario woEmpUsuario;
                // Locks the link by user and company. The order of the field names here differs
                // from EmpresaUsuarioEliminar, and the values follow the same order as the names.
                RetornoNegocio retorno = mAssemblyLock.EjecutarSentenciaLock<EmpresaUsuario>(mContexto, campos, valores, out woEmpUsuario, tiempoBloqueoRegistro);

                if (retorno.Codigo == 0)
                {
                    mContexto.EmpresaUsuario.Attach(woEmpUsuario);
                    // The VersionFila check refuses the change with description 9 when the stored
                    // link moved on since the caller read it.
                    if (woEmpUsuario.EqualsVersionFila(empresaUsuarioModificado))
                    {
                        // Clearing the principal flag is allowed only when another company is
                        // already principal for the user. Example: principal 10; editing the link
                        // for 12 to false passes, editing the link for 10 to false throws
                        // ConstantesEmpresaUsuario code 4.
                        if (empresaUsuarioModificado.EmpresaPrincipal == false)
                        {
                            EmpresaUsuario empUsuPrincipal = EmpresaPrincipalDeUsuario(woEmpUsuario.IdUsuario);
                            if (empUsuPrincipal != null && empUsuPrincipal.IdEmpresa != empresaUsuarioModificado.IdEmpresa)
                            {

                                // The version increment is copied to the locked row by SetValues
                                // with all scalar values of the incoming link.
                                empresaUsuarioModificado.VersionFila = empresaUsuarioModificado.VersionFila + 1;
                                mContexto.Entry(woEmpUsuario).CurrentValues.SetValues(empresaUsuarioModificado);
                            }
                            else
                            {
                                throw new PsigException(ConstantesEmpresaUsuario.GetDescripcion(4), null, 4);
                            }
                        }
                        else
                        {

                            empresaUsuarioModificado.VersionFila = empresaUsuarioModificado.VersionFila + 1;
                            mContexto.Entry(woEmpUsuario).CurrentValues.SetValues(empresaUsuarioModificado);
                            // Setting this link as principal clears the flag on the user's
                            // previous principal link, if that belongs to another company.
                            if (woEmpUsuario.EmpresaPrincipal == true)
                            {
                                //Este método fija la empresa principal para el resto de las empresas a false para el usuario
                                EmpresaUsuario empUsuPrincipal = EmpresaPrincipalDeUsuario(woEmpUsuario.IdUsuario);
                                if (empUsuPrincipal != null && empUsuPrincipal.IdEmpresa != woEmpUsuario.IdEmpresa)
                                {
                                    // Detached so the lock below can attach its own instance of
                                    // that link.
                                    mContexto.Entry(empUsuPrincipal).State = System.Data.Entity.EntityState.Detached;
                                    String[] camp = { "IdUsuario", "IdEmpresa" };
                                    Object[] val = { empUsuPrincipal.IdUsuario, empUsuPrincipal.IdEmpresa };
                                    EmpresaUsuario empUsuLock;
                                    RetornoNegocio retornoSent;
                                    int i = 0;
                                    // Tries the lock at most four times: with i at 0, 1, 2 and 3
                                    // each failed call repeats, and the loop stops once i reaches
                                    // 4 or the code is 0.
                                    do
                                    {
                                        retornoSent = mAssemblyLock.EjecutarSentenciaLock<EmpresaUsuario>(mContexto, camp, val, out empUsuLock, tiempoBloqueoRegistro);
                                        i++;
                                    } while (i <= 3 && retornoSent.Codigo != 0);

                                    mContexto.EmpresaUsuario.Attach(empUsuLock);
                                    // The previous principal is cleared in the same transaction,
                                    // so the two flags change together on commit.
                                    empUsuLock.EmpresaPrincipal = false;
                                }
                            }
                        }

                        // Logs the change against the link's company as an Update.
                        CargarDatosEntidadADiccionario(woEmpUsuario.Empresa, Metodos.Update, pDiccionario, pPrograma);
                        try
                        {
                            mAssemblyLock.SaveChanges(mContexto);
                        }
                        catch (PsigException ex)
                        {
                            throw new PsigException(Constantes.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                        }
                        // Here the permission recalculation runs before the commit, inside the
                        // transaction, so a failure (code 33) rolls back the link change too.
                        if (existeUnSemaforo)
                        {
                            PermisosExplotados.PermisosUsuariosExplotados gestorPermisosUsuarios = new PermisosExplotados.PermisosUsuariosExplotados();
                            try
                            {
                                gestorPermisosUsuarios.EmpresaUsuarioModificarCriterios(mContexto, woEmpUsuario.Empresa, woEmpUsuario.Usuario, mAssemblyLock);
                            }
                            catch (PsigException ex)
                            {
                                throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                            }
                            catch (Exception ex)
                            {
                                throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                            }
                        }
                        oTransaccion.Commit();
                        // The export runs only when criteria changed and the company has
                        // TrabajaEnSeven. Without a criteria change exportoPermisos is set false,
                        // and that value goes to the semaphore release.
                        if (existeUnSemaforo)
                        {
                            if (trabajabaEnSeven)
                            {
                                exportoPermisos = false;
                                try
                                {
                                    SevenAuthComponente.Peltezo.Rutina gestorPsig = new SevenAuthComponente.Peltezo.Rutina(woEmpUsuario.Empresa, mConnectionString);
                                    Tuple<string, Exception> respuesta = gestorPsig.ExportarPermisosAEmpresa(mContexto, woEmpUsuario.IdEmpresa, true, true);
                                    if (respuesta != null)
                                    {
                                        pValidaciones.Add(respuesta);
                                    }
                                    else
                                    {
                                        respuesta = BorrarPermisosExplotados(woEmpUsuario.IdEmpresa);
                                        if (respuesta != null)
                                        {
                                            pValidaciones.Add(respuesta);
                                        }
                                        else
                                        {
                                            exportoPermisos = true;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    String mensaje = Recursos.Mensajes.Error_Importar;
                                    pValidaciones.Add(new Tuple<String, Exception>(mensaje, ex));
                                }
                            }
                        }
                        else
                            exportoPermisos = false;
                    }
                    else
                        pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(9), null));
                }
                else
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));

                // Returns the company read before the transaction, now detached.
                return empresaOriginal;
            }
            catch (ArgumentNullException ex)
            {
                String excepcion = Constantes.GetDescripcion(204);
                psigException = new PsigException(excepcion, ex, 204);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                const int cteError = 121;
                String excepcion = Constantes.GetDescripcion(cteError);
                psigException = new PsigException(excepcion, ex, cteError);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, cteError);
            }
            catch (PsigException psigEx)
            {
                psigException = psigEx;
                oTransaccion.Rollback();
                throw psigEx;
            }
            catch (Exception ex)
            {
                String excepcion = Constantes.GetDescripcion(200);
                psigException = new PsigException(excepcion, ex, 200);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, 200);
            }
            finally
            {
                // Releases the semaphore with the export result and any captured exception, then
                // closes the connection.
                ManejoSemaforo.BorrarSemaforoExplotacion(empresaOriginal, mContexto, mAssemblyLock, pValidaciones,
                                                       exportoPermisos, psigException, trabajabaEnSeven, mConnectionString);
                mContexto.Database.Connection.Close();
            }

        }


        /// <summary>
        /// Changes only URLInicial on the link of the first EmpresaUsuario in pEmpresa, under a row
        /// lock and a transaction, without a semaphore or a version check.
        /// </summary>
        private Empresa ModificarURLInicialEmpresaUsuario(Empresa pEmpresa,
        List<Tuple<String, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario, String pPrograma)
        {
            //Tiene en realidad en la lista de empresas usuario solo un registro

            LoadAssemblyLock();
            DbTransaction oTransaccion = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref oTransaccion);
            try
            {
                mContexto.Database.UseTransaction(oTransaccion);

                //Cargo el objeto configuracionParametros para la consulta select for update
                Int32? tiempoBloqueoRegistro = null;
                ComponenteParametroGlobalEmpresaUsuario woGestorParametrosGlobales = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                // pEmpresa.Instalacion must be loaded or loadable here, because the lock parameter
                // is read from its generic company.
                ParametroGlobalEmpresaUsuario woTimeoutEjecucionPasajeAlmacenado = woGestorParametrosGlobales.ParametroGetPorNombre(pEmpresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (woTimeoutEjecucionPasajeAlmacenado != null)
                {
                    tiempoBloqueoRegistro = Convert.ToInt32(woTimeoutEjecucionPasajeAlmacenado.Valor);
                }

                String[] campos = { "IdUsuario", "IdEmpresa" };
                Object[] valores = { pEmpresa.EmpresaUsuario.First().IdUsuario,pEmpresa.EmpresaUsuario.First().IdEmpresa };
                EmpresaUsuario woEmpUsuario;
                RetornoNegocio retorno = mAssemblyLock.EjecutarSentenciaLock<EmpresaUsuario>(mContexto, campos, valores, out woEmpUsuario, tiempoBloqueoRegistro);

                if (retorno.Codigo == 0)
                {
                    mContexto.EmpresaUsuario.Attach(woEmpUsuario);

                    // Only this one column is copied to the locked link; every other field of the
                    // incoming link is ignored.
                    woEmpUsuario.URLInicial = pEmpresa.EmpresaUsuario.First().URLInicial;

                    CargarDatosEntidadADiccionario(woEmpUsuario.Empresa, Metodos.Update, pDiccionario, pPrograma);
                    try
                    {
                        mAssemblyLock.SaveChanges(mContexto);
                    }
                    catch (PsigException ex)
                    {
                        throw new PsigException(Constantes.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                    }
                            
                    oTransaccion.Commit();
                    
                }
                else
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));

                // Returns the caller's object unchanged.
                return pEmpresa;
            }
            catch (ArgumentNullException ex)
            {
                String excepcion = Constantes.GetDescripcion(204);
                new PsigException(excepcion, ex, 204);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                const int cteError = 121;
                String excepcion = Constantes.GetDescripcion(cteError);
                new PsigException(excepcion, ex, cteError);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, cteError);
            }
            catch (PsigException psigEx)
            {
                oTransaccion.Rollback();
                throw psigEx;
            }
            catch (Exception ex)
            {
                String excepcion = Constantes.GetDescripcion(200);
                new PsigException(excepcion, ex, 200);
                oTransaccion.Rollback();
                throw new PsigException(excepcion, ex, 200);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Retorna la empresa principal del usuario pasado por parámetro
        /// </summary>
        /// <param name="pIdUsuario"> </param>
        /// <returns></returns>
        private EmpresaUsuario EmpresaPrincipalDeUsuario(Int64 pIdUsuario)
        {
            try
            {
                // Returns the first link of the user flagged as principal, or null when none is.
                // ModificarEmpresaUsuario uses it to keep a single principal company per user.
                return mContexto.EmpresaUsuario.Where(eU => eU.Usuario.IdUsuario == pIdUsuario &&
                                                           eU.EmpresaPrincipal == true).FirstOrDefault();
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
            
        }
        #endregion
        #region Metodos del remix

        /// <summary>
        /// Inserts a new company: checks the connection, validates the library name, rebuilds the
        /// attributes from the database definitions, adds updaters and channels, checks for
        /// duplicates, and saves. No explicit transaction is opened here.
        /// </summary>
        protected override Empresa DoInsert(Empresa pObjeto, List<Tuple<String, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            try
            {
                // The connection check runs before the library name check, the reverse of
                // EmpresaModificar. A failed check adds ConstantesEmpresa description 45.
                if (_EmpresaCheckearConnexion(pObjeto) == true)
                {
                    if (EsNombreBibliotecaValido(pObjeto))
                    {
                        LoadAssemblyLock();

                        List<EmpresaAtributosConexion> atributosEmpresa = new List<EmpresaAtributosConexion>();

                        foreach (EmpresaAtributosConexion atributoEmpresa in pObjeto.EmpresaAtributosConexion.ToList())
                        {
                            // Each incoming attribute is replaced with a new entity bound to the
                            // attribute definition loaded and attached from the database. An
                            // unknown id gives null, and Attach throws ArgumentNullException,
                            // which becomes code 204.
                            AtributosConexion atributo = mContexto.AtributosConexion.Where(r2 => r2.IdAtributoConexion == atributoEmpresa.AtributosConexion.IdAtributoConexion).FirstOrDefault();
                            mContexto.AtributosConexion.Attach(atributo);

                            EmpresaAtributosConexion eac = new EmpresaAtributosConexion();
                            eac.AtributosConexion = atributo;


                            // On insert every encrypted attribute is encrypted as given. No
                            // "******" placeholder is expected, because there is no stored value
                            // to keep.
                            if (atributo.Encriptado)
                            {
                                eac.Valor = mEncriptar.Encrypt(atributoEmpresa.Valor);
                            }
                            else
                            {
                                eac.Valor = atributoEmpresa.Valor;
                            }
                            eac.Empresa = pObjeto;
                            eac.IdAtributoConexion = atributo.IdAtributoConexion;
                            atributosEmpresa.Add(eac);
                        }

                        pObjeto.EmpresaAtributosConexion = atributosEmpresa;
                        
                        // With TrabajaBD, the Tipo 2 attributes are rebuilt from the values just
                        // stored, with the password read back decrypted.
                        if (pObjeto.TrabajaBD)
                        {
                            AltaAtributosConexionDblink(pObjeto);
                        }

                        // Only the updater links the form marked as Seteado are kept, and their
                        // Actualizador rows are attached as existing.
                        pObjeto.ActualizadorXEmpresa = pObjeto.ActualizadorXEmpresa.Where(ea => ea.Seteado)
                                                                                   .ToList();
                        foreach (ActualizadorXEmpresa axe in pObjeto.ActualizadorXEmpresa.ToList())
                        {
                            mContexto.Actualizador.Attach(axe.Actualizador);
                        }
                        // The new company gets one CanalEmpresa for every Canal in the database.
                        foreach (Canal canalBase in mContexto.Canal.ToList())
                        {
                            CanalEmpresa canalEmpresa = new CanalEmpresa();
                            canalEmpresa.Empresa = pObjeto;
                            canalEmpresa.Canal = canalBase;

                            pObjeto.CanalEmpresa.Add(canalEmpresa);
                        }

                        // Duplicate connection and duplicate description are checked with pEsAlta
                        // true. A non-empty message becomes a validation and the company is not
                        // added.
                        String errorConnectinString = ExisteEmpresaConMismaConexion(pObjeto, true);
                        if (String.IsNullOrWhiteSpace(errorConnectinString))
                        {
                            String errorMismaDescripcion = ExisteEmpresaConMismaDescripcion(pObjeto, true);
                            if (String.IsNullOrWhiteSpace(errorMismaDescripcion))
                            {
                                mContexto.Empresa.Add(pObjeto);
                                try
                                {
                                    // For companies with TrabajaEnSeven, the company's own
                                    // database is changed through the alta-empresa utility before
                                    // SaveChanges. If that step throws, SaveChanges is not reached
                                    // and the company is not stored.
                                    if (pObjeto.TrabajaEnSeven)
                                    {
                                        //Creo el objeto de conexion para poder crear el objeto de actualizacion de empresa
                                        ConnectionFactory conFactory = new ConnectionFactory(mContexto);
                                        // Builds the full connection string of the new company,
                                        // starting from the provider-specific prefix from
                                        // ConstantesEmpresaProveedor.
                                        string connect = conFactory.GetConnectionStringEmpresaCompleto(pObjeto, ConstantesEmpresaProveedor.GetComienzoConexionStringEmpresa(pObjeto.Proveedor));

                                        using (PsigEntities psigEntities = new PsigEntities(connect))
                                        {
                                            // The utility is chosen by the motor description of
                                            // the provider and works on a PsigEntities context
                                            // that is disposed right after.
                                            var interfaceAltaEmpresa = UtilesAltaEmpresaFactory.GetUtilesAltaEmpresa
                                            (ConstantesEmpresaProveedor.GetDescripcionMotor(pObjeto.Proveedor), psigEntities);
                                            interfaceAltaEmpresa.ModificacionesBDEmpresa();
                                        }
                                    }
                                    mAssemblyLock.SaveChanges(mContexto);
                                }
                                catch (PsigException ex)
                                {
                                    throw new PsigException(Constantes.GetDescripcion(ex.Codigo), ex, ex.Codigo);
                                }
                            }
                            else
                                pValidaciones.Add(new Tuple<String, Exception>(errorMismaDescripcion, null));
                        }
                        else
                            pValidaciones.Add(new Tuple<String, Exception>(errorConnectinString, null));

                    }
                    else
                        pValidaciones.Add(new Tuple<String, Exception>(ConstantesEmpresa.GetDescripcion(48), null));
                }
                else
                    pValidaciones.Add(new Tuple<string, Exception>(ConstantesEmpresa.GetDescripcion(45), null));

                // Returns pObjeto whether or not it was saved; the validations list tells the
                // caller which happened.
                return pObjeto;
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                const int cteError = 121;
                throw new PsigException(Constantes.GetDescripcion(cteError), ex, cteError);
            }
            catch (PsigException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }


        }

        /// <summary>
        /// Rebuilds the Tipo 2 attributes of pEmpresa through AltaVariablesPsig. Every value is
        /// read first, because the removal loop below deletes the dblink attributes those reads
        /// depend on.
        /// </summary>
        private void AltaAtributosConexionDblink(Empresa pEmpresa)
        {

            String motor = EmpresaGetMotorPSIGDblink(pEmpresa);
            String servidor = EmpresaGetServidorBDSinPuerto(pEmpresa);
            String usuario = EmpresaGetUsuario(pEmpresa);
            // The password is read decrypted, because GetCodigoEmpresa needs the real credentials.
            String password = EmpresaGetPassword(pEmpresa, true);
            // Uses the provider-specific database attribute name, not the "BaseDatos" name that
            // EmpresaGetBaseDeDatos reads.
            String baseDeDatos = GetBaseDeDatosAtributosConexion(pEmpresa);
            String puerto = EmpresaGetPuerto(pEmpresa);
            String servidorDblink = EmpresaGetServidorDblink(pEmpresa);
            String puertoDblink = EmpresaGetPuertoDblink(pEmpresa);
            String dllCliente = EmpresaGetDLLClienteDblink(pEmpresa);
            String AdministradorDblink = EmpresaGetAdministradorDblink(pEmpresa);
            // The company code is computed from the provider, server without port, port, database,
            // user and password, not read from the stored CODIGO_EMPRESA attribute.
            String codigoEmpresa = UtilesBDEmpresa.GetCodigoEmpresa(pEmpresa.Proveedor,
                                                                     servidor,
                                                                     puerto,
                                                                     baseDeDatos,
                                                                     usuario,
                                                                     password);

            // ToList copies the matches first, so removing from the collection does not disturb
            // the enumeration.
            foreach (EmpresaAtributosConexion empAtrib in pEmpresa.EmpresaAtributosConexion.Where(empAtrib => empAtrib.AtributosConexion.Tipo == 2).ToList())
            {
                pEmpresa.EmpresaAtributosConexion.Remove(empAtrib);
            }

            // Passes every value read above, the literal "6.0" and the context to the helper that
            // creates the new Tipo 2 attributes.
            Utilidades.Constantes.UtilAtributosConexion.AltaVariablesPsig(pEmpresa, pEmpresa.Proveedor, servidor, puerto, baseDeDatos, servidorDblink, motor, codigoEmpresa,
                                                                        "6.0", puertoDblink, dllCliente, AdministradorDblink, mContexto);

        }

        /// <summary>
        /// Método que retorna el puerto del atributo de conexión Servidor, para
        /// los proveedores de Microsoft , MySql y Postgre el puerto lo devuelve
        /// en el atributo Servidor, para el resto lo devuelve en un atributo 
        /// distinto
        /// </summary>
        /// <param name="pEmpresa"></param>
        /// <param name="pServidor"></param>
        /// <returns></returns>
        private string GetPuertoAtributosConexion(Empresa pEmpresa, String pServidor)
        {
            // Delegates the port extraction to UtilAtributosConexion by provider string.
            return UtilAtributosConexion.GetPuertoAtributosConexion(pEmpresa.Proveedor, pServidor);
        }

        private string GetBaseDeDatosAtributosConexion(Empresa pEmpresa)
        {
            // Maps the provider to the attribute that holds the database name: "initial catalog"
            // for "System.Data.SqlClient" and "Database" for "MySQL.Data", "Npgsql" and
            // "IBM.Data.DB2".
            if (pEmpresa.Proveedor.Equals("System.Data.SqlClient"))
            {
                return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "initial catalog");
            }
            else
                if (pEmpresa.Proveedor.Equals("MySQL.Data"))
            {
                return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "Database");
            }
            else
                    if (pEmpresa.Proveedor.Equals("Npgsql"))
                    {
                        return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "Database");
                    }
                    else
                        if (pEmpresa.Proveedor.Equals("IBM.Data.DB2"))
                        {
                            return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "Database");
                        }
                        else
                            if (pEmpresa.Proveedor.Equals("Oracle.ManagedDataAccess.Client"))
                            {
                                // "Oracle.ManagedDataAccess.Client" has no mapping and always
                                // throws here.
                                throw new Exception("Este motor aún no tiene una CteAtributoConexionOracle");
                            }
                            else if (pEmpresa.Proveedor.Equals("Relativity"))
                            {
                                // One further provider string reads the "OdbcNombre" attribute;
                                // any other string throws "Motor desconocido". A null Proveedor
                                // throws NullReferenceException on the first Equals.
                                return UtilAtributosConexion.GetUnValorEmpresaAtributoConexion(pEmpresa, "OdbcNombre");
                            }
                            else
                                throw new Exception("Motor desconocido");
        }

        private bool EsNombreBibliotecaValido(Empresa pEmpresa)
        {
            Boolean retorno = true;
            // An empty or whitespace name counts as valid and is left untouched.
            if (!String.IsNullOrWhiteSpace(pEmpresa.NombreBiblioteca))
            {
                // The name is trimmed in place on the entity, so the trimmed value is the one
                // saved. Example: " Nomina1 " becomes "Nomina1" and passes; "1Nomina" and "Mi
                // Biblio" fail the identifier rules.
                pEmpresa.NombreBiblioteca = pEmpresa.NombreBiblioteca.Trim();
                retorno = System.CodeDom.Compiler.CodeGenerator.IsValidLanguageIndependentIdentifier(pEmpresa.NombreBiblioteca);
            }
            return retorno;
        }

        private String ExisteEmpresaConMismaConexion(Empresa pEmpresa, Boolean pEsAlta)
        {
            // The fourth argument is always false. A non-empty message signals that another
            // company has the same connection.
            return UtilesBDEmpresa.ExisteEmpresaConMismaConexion(pEmpresa, mContexto, pEsAlta, false);
        }
        private String ExisteEmpresaConMismaDescripcion(Empresa pEmpresa, Boolean pEsAlta)
        {
            // pEsAlta tells the helper whether the company is new or already stored.
            return UtilesBDEmpresa.ExisteEmpresaConMismaDescripcion(pEmpresa, mContexto, pEsAlta);
        }

        protected override Empresa DoUpdate(Empresa pObjeto, string pContante, List<Tuple<String, Exception>> pValidaciones,List<ModificacionesEntidades> pDiccionario)
        {
            // Picks the operation by the constant the caller passes. Each branch passes a fixed
            // program description used in the change log.
            switch (pContante)
            {
                case "Entidad":

                    return EmpresaModificar(pObjeto, pValidaciones, pDiccionario, "Modificar Empresa");

                case "AgregarUsuarios":

                    return AgregarUsuarioEmpresa(pObjeto, pValidaciones, pDiccionario, "Agregar Usuario Empresa");

                case "EliminarUsuarios":

                    // "EliminarUsuarios" expects exactly one EmpresaUsuario; Single throws when
                    // there are none or several.
                    return EmpresaUsuarioEliminar(pObjeto.IdEmpresa,
                       pObjeto.EmpresaUsuario.Single().IdUsuario, pValidaciones, pDiccionario, false,
                                                   "Eliminar Usuario Empresa");

                case "ModificarEmpresaUsuario":

                    return ModificarEmpresaUsuario(pObjeto, pValidaciones, pDiccionario, "Modificar Usuario Empresa");
                
                case "ModificarURLInicialEmpresaUsuario":

                    return ModificarURLInicialEmpresaUsuario(pObjeto, pValidaciones, pDiccionario, "Modificar URL Inicial Empresa Usuario");
            

                case "AgregarActualizador":

                    return AgregarActualizador(pObjeto, pValidaciones, pDiccionario, "Agregar Proceso Asincrónico a una Empresa");

                case "EliminarActualizador":

                    // "EliminarActualizador" likewise expects exactly one ActualizadorXEmpresa.
                    return ActualizadorXEmpresaEliminar(pObjeto.IdEmpresa,
                       pObjeto.ActualizadorXEmpresa.Single().IdActualizador, 
                                                pValidaciones, pDiccionario, "Eliminar Proceso Asincrónico a una Empresa");


                default:
                    // An unknown constant does nothing and returns null.
                    return null;
            }
        }

        /// <summary>
        /// Deletes a company and its dependent rows by hand, under a row lock and one transaction.
        /// It refuses when the company still has roles or users.
        /// </summary>
        protected override Empresa DoDelete(Empresa pObjeto, List<Tuple<String, Exception>> pValidaciones)
        {
            DbTransaction oTransaccion = null;
            Empresa entidadBorrarRetornar = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref oTransaccion);
            try
            {
                Empresa empresaLock;
                LoadAssemblyLock();

                mContexto.Database.UseTransaction(oTransaccion);


                //Cargo el objeto configuracionParametros para la consulta select for update
                Int32? tiempoBloqueoRegistro = null;

                ComponenteParametroGlobalEmpresaUsuario woGestorParametrosGlobales = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                // pObjeto.Instalacion must be available to find the generic company for the lock
                // parameter.
                ParametroGlobalEmpresaUsuario woTimeoutEjecucionPasajeAlmacenado = woGestorParametrosGlobales.ParametroGetPorNombre(pObjeto.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (woTimeoutEjecucionPasajeAlmacenado != null)
                {
                    tiempoBloqueoRegistro = Convert.ToInt32(woTimeoutEjecucionPasajeAlmacenado.Valor);
                }

                String[] campos = { "IdEmpresa" };
                Object[] valores = { pObjeto.IdEmpresa };
                RetornoNegocio retorno = mAssemblyLock.EjecutarSentenciaLock<Empresa>(mContexto, campos, valores, out empresaLock, tiempoBloqueoRegistro);

                if (retorno.Codigo == 0)
                {
                    // The caller's object is detached and the locked instance attached, so the
                    // removals below work on the locked row. On lock failure the method returns
                    // null.
                    entidadBorrarRetornar = pObjeto;
                    mContexto.Entry(entidadBorrarRetornar).State = System.Data.Entity.EntityState.Detached;
                    mContexto.Empresa.Attach(empresaLock);
                    // Roles are checked before users: a company with roles gets the message built
                    // with description 402, one with users the message built with 400, and nothing
                    // is deleted.
                    if (empresaLock.RolEmpresa.Count == 0)
                    {
                        if (empresaLock.EmpresaUsuario.Count == 0)
                        {

                            if (empresaLock.ActualizadorXEmpresa != null)
                            {
                                foreach (ActualizadorXEmpresa axe in empresaLock.ActualizadorXEmpresa.ToList())
                                {
                                    foreach (EmpresaActualizador empAct in axe.EmpresaActualizador.ToList())
                                    {
                                        // Each EmpresaActualizador is deleted through its own
                                        // component sharing this context and Notificacion. Any
                                        // validation error rolls back and returns at once.
                                        ComponenteEmpresaActualizador gestorEmpresaActualizador = new ComponenteEmpresaActualizador(mContexto, mConnectionString, mFullClassNameMotorBD);
                                        gestorEmpresaActualizador.Notificacion = Notificacion;
                                        gestorEmpresaActualizador.Delete(empAct, pValidaciones, "Eliminar Proceso Asincrónico a una Empresa");
                                        if (UtilesGral.ExistenErroresDeValidacion(pValidaciones))
                                        {
                                            oTransaccion.Rollback();
                                            return entidadBorrarRetornar;
                                        }
                                        // Each child is saved before its ActualizadorXEmpresa is
                                        // removed, and the final SaveChanges after the loop
                                        // removes the links.
                                        mAssemblyLock.SaveChanges(mContexto);   
                                    }
                                    mContexto.ActualizadorXEmpresa.Remove(axe);
                                }
                            }
                            mAssemblyLock.SaveChanges(mContexto);

                            // The TipoMensajeCanal tree is removed from the bottom up: values
                            // saved first, then conditions saved, then the TipoMensajeCanal
                            // itself.
                            foreach (TipoMensajeCanal tipoMensajeCanal in empresaLock.TipoMensajeCanal.ToList())
                            {
                                List<TipoMensajeCanalCondicion> tipoMensajeCanalCondicion =
                                    tipoMensajeCanal.TipoMensajeCanalCondicion.ToList();
                                List<TipoMensajeCanalCondicion> eliminaTipoMensajeCanalCondicion =
                                    new List<TipoMensajeCanalCondicion>();
                                List<TipoMensajeCanalCondicionValor> eliminaTipoMensajeCanalCondicionValor =
                                    new List<TipoMensajeCanalCondicionValor>();

                                foreach (TipoMensajeCanalCondicion tmcc in tipoMensajeCanalCondicion)
                                {
                                    foreach (TipoMensajeCanalCondicionValor tmccv in tmcc.TipoMensajeCanalCondicionValor)
                                    {
                                        eliminaTipoMensajeCanalCondicionValor.Add(tmccv);
                                    }

                                    eliminaTipoMensajeCanalCondicion.Add(tmcc);
                                }

                                foreach (TipoMensajeCanalCondicionValor tmccv in eliminaTipoMensajeCanalCondicionValor)
                                {
                                    mContexto.TipoMensajeCanalCondicionValor.Remove(tmccv);
                                }

                                mAssemblyLock.SaveChanges(mContexto);


                                foreach (TipoMensajeCanalCondicion tmcc in eliminaTipoMensajeCanalCondicion)
                                {
                                    mContexto.TipoMensajeCanalCondicion.Remove(tmcc);
                                }

                                mAssemblyLock.SaveChanges(mContexto);


                                mContexto.TipoMensajeCanal.Remove(tipoMensajeCanal);
                            }


                            if (empresaLock.EmpresaAtributosConexion != null)
                            {
                                foreach (EmpresaAtributosConexion atributoConexion in empresaLock.EmpresaAtributosConexion.ToList())
                                {
                                    mContexto.EmpresaAtributosConexion.Remove(atributoConexion);
                                }
                            }

                            // Generated messages are removed with their values and their queue
                            // entry, each saved before the message row is removed.
                            foreach (MensajeGenerado men in mContexto.MensajeGenerado.Where(x => x.IdEmpresa == empresaLock.IdEmpresa).ToList())
                            {
                                if (men.MensajeGeneradoValor != null)
                                {
                                    foreach (MensajeGeneradoValor menGenVal in men.MensajeGeneradoValor.ToList())
                                    {
                                        mContexto.MensajeGeneradoValor.Remove(menGenVal);
                                        mAssemblyLock.SaveChanges(mContexto);
                                    }

                                    if (men.MensajeGeneradoCola != null)
                                    {
                                        mContexto.MensajeGeneradoCola.Remove(men.MensajeGeneradoCola);
                                        mAssemblyLock.SaveChanges(mContexto);
                                    }
                                }
                                mContexto.MensajeGenerado.Remove(men);
                            }
                            mAssemblyLock.SaveChanges(mContexto);

                            // Channel links are removed and saved; a PsigException from that save
                            // is re-wrapped with ConstantesEmpresa description 35 and the original
                            // code.
                            foreach (CanalEmpresa canalEmpresa in empresaLock.CanalEmpresa.ToList())
                            {
                                mContexto.CanalEmpresa.Remove(canalEmpresa);
                            }


                            try
                            {
                                mAssemblyLock.SaveChanges(mContexto);
                            }
                            catch (PsigException ex)
                            {
                                throw new PsigException(ConstantesEmpresa.GetDescripcion(35), ex, ex.Codigo);
                            }

                            try
                            {
                                mAssemblyLock.SaveChanges(mContexto);
                                // Psig messages lose their queue entry first. Then menus, Padnom
                                // rows and global parameters are removed, each group followed by a
                                // SaveChanges, and the company row comes last.
                                foreach (MensajeGeneradoPsig mensajeGeneradoPsig in empresaLock.MensajeGeneradoPsig.ToList())
                                {
                                    if (mensajeGeneradoPsig.MensajeGeneradoPsigCola != null)
                                    {
                                        mContexto.MensajeGeneradoPsigCola.Remove(mensajeGeneradoPsig.MensajeGeneradoPsigCola);
                                        mAssemblyLock.SaveChanges(mContexto);
                                    }

                                    mContexto.MensajeGeneradoPsig.Remove(mensajeGeneradoPsig);
                                }

                                mAssemblyLock.SaveChanges(mContexto);

                                foreach (Menu eliminaSoloMenu in empresaLock.Menu.ToList())
                                {
                                    mContexto.Menu.Remove(eliminaSoloMenu);
                                }

                                mAssemblyLock.SaveChanges(mContexto);


                                foreach (Padnom eliminaSoloPadnom in empresaLock.Padnom.ToList())
                                {
                                    mContexto.Padnom.Remove(eliminaSoloPadnom);
                                }
                                mAssemblyLock.SaveChanges(mContexto);

                                foreach (ParametroGlobalEmpresaUsuario eliminaParametrosGlobales in empresaLock.ParametroGlobalEmpresaUsuario.ToList())
                                {
                                    mContexto.ParametroGlobalEmpresaUsuario.Remove(eliminaParametrosGlobales);
                                }

                                mAssemblyLock.SaveChanges(mContexto);
                                mContexto.Empresa.Remove(empresaLock);
                                mAssemblyLock.SaveChanges(mContexto);
                            }
                            catch (PsigException ex)
                            {
                                // Failures in this block are re-wrapped with description 355
                                // formatted with description 401, keeping the original code.
                                throw new PsigException(String.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(401)), ex, ex.Codigo);
                            }

                            PermisosExplotados.PermisosUsuariosExplotados gestorPermisosUsuarios = new PermisosExplotados.PermisosUsuariosExplotados();
                            // The exploded permissions of the company are cleaned inside the
                            // transaction before the commit.
                            gestorPermisosUsuarios.EmpresaEliminar(mContexto, empresaLock, mAssemblyLock);
                            try
                            {
                                gestorPermisosUsuarios.EmpresaEliminar(mContexto, empresaLock, mAssemblyLock);
                            }
                            catch (PsigException ex)
                            {
                                throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                            }
                            catch (Exception ex)
                            {
                                throw new PsigException(Constantes.GetDescripcion(33), ex, 33);
                            }
                            // Committed only after every dependent row, the company and its
                            // exploded permissions are gone.
                            oTransaccion.Commit();
                        }
                        else
                        {
                            pValidaciones.Add(new Tuple<String, Exception>(String.Format(ConstantesEmpresa.GetDescripcion(7), Constantes.GetDescripcion(400)), null));
                        }
                    }
                    else
                    {
                        pValidaciones.Add(new Tuple<string, Exception>(String.Format(ConstantesEmpresa.GetDescripcion(7), Constantes.GetDescripcion(402)), null));
                    }
                }
                else
                {
                    pValidaciones.Add(new Tuple<string, Exception>(Constantes.GetDescripcion(retorno.Codigo), retorno.ExcepcionPsig));
                }
                // Returns the caller's object on success or refusal, and null when the lock
                // failed.
                return entidadBorrarRetornar;
            }
            catch (ArgumentNullException ex)
            {
                oTransaccion.Rollback();
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                oTransaccion.Rollback();
                const int cteError = 121;
                throw new PsigException(Constantes.GetDescripcion(cteError), ex, cteError);
            }
            catch (PsigException ex)
            {
                oTransaccion.Rollback();
                throw ex;
            }
            catch (Exception ex)
            {
                oTransaccion.Rollback();
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }

        protected override List<Empresa> DoDeleteList(List<Empresa> pList, List<Tuple<String, Exception>> pValidaciones)
        {
            // Deleting several companies at once is not supported and always throws.
            throw new NotSupportedException();
        }

        #endregion
        #region dispose

        public override void Dispose()
        {
            // Nothing besides the base disposal; mEncriptar holds nothing released here.
            base.Dispose();
        }

        #endregion

        /// <summary>
        /// Borra el atributo de conexión pasado por parámetro
        /// </summary>
        /// <param name="pIdAtributo">Id del atributo de conexión</param>
        /// <param name="pIdEmpresa">Id de la empresa </param>
        public void EmpresaAtributoConexionDelete(int pIdAtributo, int pIdEmpresa)
        {
            DbTransaction oTransaccion = null;
            EmpresaAtributosConexion entidadBorrarRetornar = null;
            UtilesConexion.OpenConnection(mContexto);
            UtilesConexion.BeginTransaction(mContexto, ref oTransaccion);
            try
            {
                LoadAssemblyLock();
                mContexto.Database.UseTransaction(oTransaccion);

                // The company is read inside the transaction only to reach the generic company for
                // the lock parameter. A missing company gives a NullReferenceException, which ends
                // as code 200 with a rollback.
                Empresa woEmpresa = EmpresaGet(pIdEmpresa);

                //Cargo el objeto configuracionParametros para la consulta select for update
                Int32? tiempoBloqueoRegistro = null;

                ComponenteParametroGlobalEmpresaUsuario woGestorParametrosGlobales = new ComponenteParametroGlobalEmpresaUsuario(mConnectionString);
                ParametroGlobalEmpresaUsuario woTimeoutEjecucionPasajeAlmacenado = woGestorParametrosGlobales.ParametroGetPorNombre(woEmpresa.Instalacion.IdEmpresaGenerica, "IntentosBloqueoRegistro");
                if (woTimeoutEjecucionPasajeAlmacenado != null)
                {
                    tiempoBloqueoRegistro = Convert.ToInt32(woTimeoutEjecucionPasajeAlmacenado.Valor);
                }

                String[] campos = { "IdEmpresa", "IdAtributoConexion" };
                Object[] valores = { pIdEmpresa, pIdAtributo };
                EmpresaAtributosConexion woEmpAtributoConexion;
                // Locks the attribute row by company and attribute id.
                RetornoNegocio retorno = mAssemblyLock.EjecutarSentenciaLock<EmpresaAtributosConexion>(mContexto, campos, valores, out woEmpAtributoConexion, tiempoBloqueoRegistro);

                if (retorno.Codigo == 0)
                {
                    // The context may already track this row, so the tracked instance is fetched
                    // and detached before the locked instance is attached under the same key.
                    entidadBorrarRetornar = EmpresaAtributoConexionGet(pIdEmpresa, pIdAtributo);
                    mContexto.Entry(entidadBorrarRetornar).State = System.Data.Entity.EntityState.Detached;
                    mContexto.EmpresaAtributosConexion.Attach(woEmpAtributoConexion);
                    if (woEmpAtributoConexion != null)
                    {
                        mContexto.EmpresaAtributosConexion.Remove(woEmpAtributoConexion);
                    }

                }
                // The save and commit run whatever the lock result; when the lock returned a
                // non-zero code nothing has been removed.
                try
                {
                    mAssemblyLock.SaveChanges(mContexto);
                }
                catch (PsigException ex)
                {
                    // A save failure is re-wrapped with description 355 formatted with description
                    // 417, keeping the original code.
                    throw new PsigException(String.Format(Constantes.GetDescripcion(355), Constantes.GetDescripcion(417)), ex, ex.Codigo);
                }
                oTransaccion.Commit();
                return;
            }
            catch (ArgumentNullException ex)
            {
                oTransaccion.Rollback();
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (System.Data.Entity.Core.OptimisticConcurrencyException ex)
            {
                oTransaccion.Rollback();
                const int cteError = 121;
                throw new PsigException(Constantes.GetDescripcion(cteError), ex, cteError);
            }
            catch (PsigException ex)
            {
                oTransaccion.Rollback();
                throw ex;
            }
            catch (Exception ex)
            {
                oTransaccion.Rollback();
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }
            finally
            {
                mContexto.Database.Connection.Close();
            }
        }

        /// <summary>
        /// Exports the chosen permission groups for the company through Rutina. A successful export
        /// clears the locally exploded permissions; either failure goes into pValidaciones instead
        /// of being thrown.
        /// </summary>
        public void ExportarPermisosAEmpresa(Empresa pEmpresa, Boolean pImportoPermisosDatos, Boolean pImportoPermisosAccionSistema, List<Tuple<String, Exception>> pValidaciones)
        {
            SevenAuthComponente.Peltezo.Rutina gestorPsig = new SevenAuthComponente.Peltezo.Rutina(pEmpresa, mConnectionString);
            Tuple<string, Exception> respuesta = gestorPsig.ExportarPermisosAEmpresa(mContexto, pEmpresa.IdEmpresa, pImportoPermisosDatos, pImportoPermisosAccionSistema);
            if (respuesta == null)
            {
                // LoadAssemblyLock runs before BorrarPermisosExplotados, as the other callers do
                // after an export.
                LoadAssemblyLock();
                respuesta = BorrarPermisosExplotados(pEmpresa.IdEmpresa);
                if (respuesta != null)
                {
                    pValidaciones.Add(respuesta);
                    return;
                }
            }
            else
            {
                pValidaciones.Add(respuesta);
                return;
            }
        }

        /// <summary>
        /// Returns four items: action permissions, data permissions for the chosen entity, the
        /// entities the user reaches through roles in the company, and the chosen entity. The last
        /// three are null when the user reaches no entity.
        /// </summary>
        public Tuple<List<PermisoAccionSistemaExplotado>, List<PermisoDatoExplotado>, List<Entidad>, Entidad> ObtenerPermisosUsuario(Int64 pIdUsuario, Empresa pEmpresa, Int64 pIdEntidad)
        {
            Tuple<List<PermisoAccionSistemaExplotado>, List<PermisoDatoExplotado>, List<Entidad>, Entidad> permisos;

            try
            {
                // Entities come from the user's roles in the company, sorted by Codigo, so "first"
                // below means the lowest code.
                List<Entidad> entidades = ObtenerListaEntidadesUsuarioEmpresa(pIdUsuario, pEmpresa.IdEmpresa).OrderBy(ent => ent.Codigo).ToList();
                if (entidades != null && entidades.Count > 0)
                {
                    // -1 selects the first entity. Any other id must be in the list, or First
                    // throws and the call fails with code 200.
                    if (pIdEntidad == -1)
                    {
                        pIdEntidad = entidades.First().IdEntidad;
                    }

                    Entidad woEntidad = entidades.Where(e => e.IdEntidad == pIdEntidad).First();

                    // Companies with TrabajaEnSeven read permissions through Rutina from the
                    // company's side. The others read the exploded tables in this context.
                    if (pEmpresa.TrabajaEnSeven)
                    {
                        SevenAuthComponente.Peltezo.Rutina gestorPsig = new SevenAuthComponente.Peltezo.Rutina(pEmpresa, mConnectionString);
                        var respuestaPsig = gestorPsig.ObtenerPermisosUsuario(pIdUsuario, pEmpresa.IdEmpresa, woEntidad.Codigo);

                        AgregarAccionesSinDefinirEnExplotacion(respuestaPsig.Item1);
                        AgregarDatosSinDefinirEnExplotacion(respuestaPsig.Item2, pIdUsuario, pEmpresa.IdEmpresa, woEntidad.IdEntidad, woEntidad.Codigo);

                        permisos = new Tuple<List<PermisoAccionSistemaExplotado>, List<PermisoDatoExplotado>, List<Entidad>, Entidad>(respuestaPsig.Item1, respuestaPsig.Item2, entidades, woEntidad);
                    }
                    else
                    {
                        List<PermisoAccionSistemaExplotado> accionSistema = mContexto.PermisoAccionSistemaExplotado.Where(pase => pase.IdUsuario == pIdUsuario && pase.IdEmpresa == pEmpresa.IdEmpresa).ToList();
                        List<PermisoDatoExplotado> datoPermiso = mContexto.PermisoDatoExplotado.Where(pde => pde.IdUsuario == pIdUsuario && pde.IdEmpresa == pEmpresa.IdEmpresa && pde.EntidadCodigo == woEntidad.Codigo).ToList();

                        AgregarAccionesSinDefinirEnExplotacion(accionSistema);
                        AgregarDatosSinDefinirEnExplotacion(datoPermiso, pIdUsuario, pEmpresa.IdEmpresa, woEntidad.IdEntidad, woEntidad.Codigo);

                        permisos = new Tuple<List<PermisoAccionSistemaExplotado>, List<PermisoDatoExplotado>, List<Entidad>, Entidad>(accionSistema, datoPermiso, entidades, woEntidad);
                    }
                }
                else
                {
                    if (pEmpresa.TrabajaEnSeven)
                    {
                        SevenAuthComponente.Peltezo.Rutina gestorPsig = new SevenAuthComponente.Peltezo.Rutina(pEmpresa, mConnectionString);
                        List<PermisoAccionSistemaExplotado> accionSistema = gestorPsig.ObtenerPermisoAccionSistema(pIdUsuario, pEmpresa.IdEmpresa);

                        AgregarAccionesSinDefinirEnExplotacion(accionSistema);

                        permisos = new Tuple<List<PermisoAccionSistemaExplotado>, List<PermisoDatoExplotado>, List<Entidad>, Entidad>(accionSistema, null, null, null);
                    }
                    else
                    {
                        List<PermisoAccionSistemaExplotado> accionSistema = mContexto.PermisoAccionSistemaExplotado.Where(pase => pase.IdUsuario == pIdUsuario && pase.IdEmpresa == pEmpresa.IdEmpresa).ToList();
                        // The action list is completed only when it has entries, because
                        // AgregarAccionesSinDefinirEnExplotacion needs exactly one "$AUSENCIA" row
                        // and Single throws on an empty list.
                        if (accionSistema.Count > 0)
                            AgregarAccionesSinDefinirEnExplotacion(accionSistema);

                        permisos = new Tuple<List<PermisoAccionSistemaExplotado>, List<PermisoDatoExplotado>, List<Entidad>, Entidad>(accionSistema, null, null, null);


                    }
                }
            }
            catch (ArgumentNullException ex)
            {
                throw new PsigException(Constantes.GetDescripcion(204), ex, 204);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion(200), ex, 200);
            }

            return permisos;
        }


        public List<Entidad> ObtenerListaEntidadesUsuarioEmpresa(Int64 pIdUsuario, Int64 pIdEmpresa)
        {
            List<Entidad> retorno = new List<Entidad>();

            // Roles are those the user holds in this company. Each entity reached by any
            // AccionEntidadRolEmpresa is added once; the check uses List.Contains on the entity
            // objects.
            List<RolEmpresa> listRolEmp = mContexto.RolEmpresaUsuario.Where(reu => reu.IdUsuario == pIdUsuario).Where(reu => reu.RolEmpresa.IdEmpresa == pIdEmpresa).Select(reu => reu.RolEmpresa).ToList();
            
            foreach (RolEmpresa rolEmp in listRolEmp)
            {
                foreach (AccionEntidadRolEmpresa aere in rolEmp.AccionEntidadRolEmpresa.ToList())
                {
                    if (!retorno.Contains(aere.AccionEntidad.Entidad))
                    {
                        retorno.Add(aere.AccionEntidad.Entidad);
                    }

                }

            }

            return retorno;
        }

        private void AgregarAccionesSinDefinirEnExplotacion(List<PermisoAccionSistemaExplotado> pListaAccionSistema)
        {
            // The list must hold exactly one row whose trimmed ControladorPsig is "$AUSENCIA". Its
            // CriterioAuthAccionSistema is the default for every action missing from the list.
            Boolean ausenciaAnterior = pListaAccionSistema.Where(acc => acc.ControladorPsig.Trim() == "$AUSENCIA").Single().CriterioAuthAccionSistema;
            foreach (AccionSistema accion in mContexto.AccionSistema.ToList())
            {
                // An action counts as present when AccionPsig and ControladorPsig match exactly,
                // without trimming. Example: with $AUSENCIA true and (Ventas, Ver) false, a system
                // action (Ventas, Borrar) is added as true.
                if (pListaAccionSistema.Where(per => per.AccionPsig == accion.AccionPsig && per.ControladorPsig == accion.ControladorPsig).FirstOrDefault() == null)
                {
                    pListaAccionSistema.Add(new PermisoAccionSistemaExplotado() { AccionPsig = accion.AccionPsig, ControladorPsig = accion.ControladorPsig, CriterioAuthAccionSistema = ausenciaAnterior });
                }
            }

            // The "$AUSENCIA" row is removed at the end, so callers receive only real actions.
            pListaAccionSistema.Remove(pListaAccionSistema.Where(acc => acc.ControladorPsig.Trim() == "$AUSENCIA").Single());
        }

        private void AgregarDatosSinDefinirEnExplotacion(List<PermisoDatoExplotado> pListaDato, Int64 pIdUsuario, Int64 pIdEmpresa, Int64 pIdEntidad, String pCodigoEntidad)
        {
            // Fills in data values that the user's roles define for the entity but the exploded
            // list lacks. The entity must exist, or nothing is added.
            List<RolEmpresa> listRolEmp = mContexto.RolEmpresaUsuario.Where(reu => reu.IdUsuario == pIdUsuario).Where(reu => reu.RolEmpresa.IdEmpresa == pIdEmpresa).Select(reu => reu.RolEmpresa).ToList();
            Entidad entidad = mContexto.Entidad.Where(e => e.IdEntidad == pIdEntidad).FirstOrDefault();
            if (entidad != null)
            {
                List<Int64> idsAccionEntidad = entidad.AccionEntidad.Select(ae => ae.IdAccionEntidad).ToList();
                foreach (RolEmpresa woRolEmpresa in listRolEmp)
                {
                    foreach (Int64 idAccionEntidad in idsAccionEntidad)
                    {
                        AccionEntidadRolEmpresa accionEntidadRolEmpresa = woRolEmpresa.AccionEntidadRolEmpresa.Where(aere => aere.IdAccionEntidad == idAccionEntidad).FirstOrDefault();
                        if (accionEntidadRolEmpresa != null)
                        {
                            foreach (AccionEntidadRolEmpresaDato dato in accionEntidadRolEmpresa.AccionEntidadRolEmpresaDato)
                            {
                                // A value already in the list for this entity code and action is
                                // left as it is.
                                if (!ExisteDatoEnTablaExplotacion(pCodigoEntidad, accionEntidadRolEmpresa.AccionEntidad.Accion, dato.Valor, pListaDato))
                                {
                                    PermisoDatoExplotado datoTodos = pListaDato.Where(per => per.Valor == "$TODOS" && per.Accion == accionEntidadRolEmpresa.AccionEntidad.Accion && per.EntidadCodigo == pCodigoEntidad && per.IdUsuario == pIdUsuario).FirstOrDefault();
                                    if (datoTodos != null)
                                    {
                                        Boolean todos = datoTodos.CriterioAuthPositivo;

                                        pListaDato.Add(new PermisoDatoExplotado()
                                        {
                                            IdEmpresa = pIdEmpresa,
                                            IdUsuario = pIdUsuario,
                                            EntidadCodigo = pCodigoEntidad,
                                            Accion = accionEntidadRolEmpresa.AccionEntidad.Accion,
                                            IndiceAccion = accionEntidadRolEmpresa.AccionEntidad.IndiceAccion,
                                            Valor = dato.Valor,
                                            CriterioAuthPositivo = todos
                                        });
                                    }

                                }
                            }
                        }
                    }
                }
            }
        }

        private Boolean ExisteDatoEnTablaExplotacion(String pEntidadCodigo, String pAccion, String pValor, List<PermisoDatoExplotado> pListaDato)
        {
            // Matches entity code, action and value only; the user id is not compared.
            return pListaDato.Where(dato => dato.EntidadCodigo == pEntidadCodigo && dato.Accion == pAccion && dato.Valor == pValor).FirstOrDefault() != null;
        }

        /// <summary>
        /// For each of the user's roles in the company and each action of the entity, returns the
        /// role, the action name and the criterion that applies to pValor.
        /// </summary>
        public List<Tuple<RolEmpresa, String, Boolean?>> ObtenerDetallesDePermisosSobreUnDato(Int64 pIdEmpresa, Int64 pIdUsuario, Int64 pIdEntidad, String pValor)
        {
            List<RolEmpresa> listRolEmp = mContexto.RolEmpresaUsuario.Where(reu => reu.IdUsuario == pIdUsuario).Where(reu => reu.RolEmpresa.IdEmpresa == pIdEmpresa).Select(reu => reu.RolEmpresa).ToList();
            Entidad entidad = mContexto.Entidad.Where(e => e.IdEntidad == pIdEntidad).FirstOrDefault();
            
            List<Tuple<RolEmpresa, String, Boolean?>> retorno = new List<Tuple<RolEmpresa, string, Boolean?>>();
            if (entidad != null)
            {
                List<Int64> idsAccionEntidad = entidad.AccionEntidad.Select(ae => ae.IdAccionEntidad).ToList();
                foreach (RolEmpresa woRolEmpresa in listRolEmp)
                {
                    foreach (Int64 idAccionEntidad in idsAccionEntidad)
                    {
                        AccionEntidadRolEmpresa accionEntidadRolEmpresa = woRolEmpresa.AccionEntidadRolEmpresa.Where(aere => aere.IdAccionEntidad == idAccionEntidad).FirstOrDefault();
                        if (accionEntidadRolEmpresa != null)
                        {
                            Boolean? criterio;
                            // A specific data row for pValor on the role's action wins; without
                            // one, the action's general CriterioAuthPositivo applies.
                            AccionEntidadRolEmpresaDato dato = accionEntidadRolEmpresa.AccionEntidadRolEmpresaDato.Where(d => d.Valor == pValor).FirstOrDefault();
                            if (dato != null)
                            {
                                criterio = dato.CriterioAuthPositivo;
                            }
                            else
                            {
                                criterio = accionEntidadRolEmpresa.CriterioAuthPositivo;
                            }
                            Tuple<RolEmpresa, String, Boolean?> t = new Tuple<RolEmpresa, string, bool?>(woRolEmpresa, accionEntidadRolEmpresa.AccionEntidad.Accion, criterio);
                            retorno.Add(t);
                        }
                        else
                        {
                            // When the role does not configure the action, the criterion is null
                            // and the action name is read with Find on the AccionEntidad.
                            Boolean? criterio = null;
                            AccionEntidad ae = mContexto.AccionEntidad.Find(idAccionEntidad);
                            Tuple<RolEmpresa, String, Boolean?> t = new Tuple<RolEmpresa, string, bool?>(woRolEmpresa, ae.Accion, criterio);
                            retorno.Add(t);
                        }
                    }
                }
            }

            return retorno;
        }

        /// <summary>
        /// Returns the user's absence and contradiction criteria for the company from
        /// PermisosGenerales. A missing company gives (false, false).
        /// </summary>
        public Tuple<Boolean, Boolean> ObtenerPermisos(Int64 pIdUsuario, Int64 pIdEmpresa)
        {
            SevenAuthComponente.PermisosExplotados.PermisosGenerales wo = new PermisosExplotados.PermisosGenerales();
            Empresa woEmpresa = EmpresaGet(pIdEmpresa);
            if (woEmpresa != null)
            {
                Boolean ausencia = wo.DameCriterioAusenciaDelUsuario(mContexto, pIdUsuario, woEmpresa);
                Boolean contradiccion = wo.DameCriterioContradiccionDelUsuario(mContexto, pIdUsuario, woEmpresa);
                return new Tuple<bool, bool>(ausencia, contradiccion);
            }
            return new Tuple<bool, bool>(false, false);
        }

        public string GetPkEmpresaUsuario(EmpresaUsuario pEmpUsuario)
        {
            // The entity must be tracked by mContexto, because GetObjectStateEntry throws
            // InvalidOperationException for an object the ObjectStateManager does not know. The
            // key values are formatted by UtilesEF.GetEntityKeys.
            return UtilesEF.UtilesEF.GetEntityKeys(((System.Data.Entity.Infrastructure.IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pEmpUsuario));
        }

        public List<string> GetAllEmpresasODBC()
        {
            // Distinct OrigenODBC values of all companies, leaving out null and empty ones.
            return mContexto.Empresa.Where(e => !String.IsNullOrEmpty(e.OrigenODBC)).Select(e => e.OrigenODBC).Distinct().ToList();
        }

        public String GetPkEmpresa(Empresa pEmpresa)
        {
            // Same key lookup as GetPkEmpresaUsuario, for an Empresa that the context must be
            // tracking.
            return UtilesEF.UtilesEF.GetEntityKeys(((System.Data.Entity.Infrastructure.IObjectContextAdapter)mContexto).ObjectContext.ObjectStateManager.GetObjectStateEntry(pEmpresa));
        }
    }
}
