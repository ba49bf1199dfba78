using System;
using System.Linq;
using SevenDatos;
using UtilesGenerales;
using System.Data.Common;
using PsigInterfaces;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;

namespace SevenAuthComponente
{
    /// <summary>
    /// Componente para EmpresaAtributosConexion
    /// </summary>
    public class ComponenteEmpresaAtributosConexion : EntidadesBase<EmpresaAtributosConexion>, IDisposable
    {
        #region Public

        /// <summary>
        /// Inicializa el Contexto que contienen las tablas de PSIG, utilizando string de conexion dinamica
        /// </summary>
        /// <param name="pConnectionString">String de conexion perteneciente a base de datos de medios.</param>
        public ComponenteEmpresaAtributosConexion(string pConnectionString)
            : base(pConnectionString)
        { }

        /// <summary>
        /// Inicializa el Contexto que contienen las tablas de Sistema, para que pueda buscar sin traer todos los registros
        /// </summary>
        /// <param name="pContext"> El contexto del Sistema</param>
        /// <param name="pConnectionStringSistema">String de conexion de Sistema cargada en el SevenAuthEntities </param>
        public ComponenteEmpresaAtributosConexion(SevenAuthEntities pContext, string pConnectionStringSistema)
            : base(pContext)
        {
            // The base receives only the context, so the system connection string has to be stored
            // here explicitly.
            mConnectionString = pConnectionStringSistema;
        }

        /// <summary>
        /// Inicializa el Contexto que contienen las tablas de PSIG, utilizando un contexto existente
        /// </summary>
        /// <param name="pContext">Contexto de PSIGDatos.</param>
        public ComponenteEmpresaAtributosConexion(SevenAuthEntities pContext)
            : base(pContext)
        { }

        #region EmpresaAtributosConexion

        /// <summary>
        /// Metodo que trae los Atributos de Conexion (EmpresaAtributosConexion) de una empresa
        /// </summary>
        /// <param name="pIdEmpresa">Id de la empresa.</param>
        /// <param name="pIdAtributoConexion">Id del atributo de conexion.</param>
        /// <returns>El atributo de conexion de la empresa, o null si no existe.</returns>
        public EmpresaAtributosConexion EmpresaAtributosConexionGet(long pIdEmpresa, long pIdAtributoConexion)
        {
            try
            {
                // Returns null when no row matches both ids. If several rows match, FirstOrDefault
                // takes the first one with no ordering, so which one comes back is not defined.
                return mContexto.EmpresaAtributosConexion.Where(empAtrib => empAtrib.IdEmpresa == pIdEmpresa && empAtrib.IdAtributoConexion == pIdAtributoConexion).FirstOrDefault();
            }
            catch (ArgumentNullException excepcion)
            {
                // Null arguments to the query operators are reported as a data retrieval error.
                // Any other failure falls through to the generic Error0 code below.
                throw new PsigException(Constantes.GetDescripcion(Constantes.ErrorAlObtenerDatos), excepcion, (int)Constantes.ErrorAlObtenerDatos);
            }
            catch (Exception excepcion)
            {
                // The original exception is kept as the inner exception so the cause is not lost
                // when it is wrapped in PsigException.
                throw new PsigException(Constantes.GetDescripcion(Constantes.Error0), excepcion, (int)Constantes.Error0);
            }
        }
        #endregion

        #endregion
    }
}
