using SevenDatos;
using System;
using System.Linq;
using UtilesGenerales;
using UtilesLogEntidad;
using UtilesGenerales.Excepciones;
using PsigInterfaces;
using GenericClases;
using UtilesEF;
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Data;
using System.Data.Entity;

namespace SevenAuthComponente
{
    /// <summary>
    /// Componente para EntidadPsig.
    /// </summary>
    public class ComponenteEntidadPSIG : EntidadesBase<EntidadPsig>, IDisposable
    {
        #region Public

        /// <summary>
        /// Inicializa el Contexto que contiene las tablas de PSIG, utilizando string de conexion dinamica
        /// </summary>
        /// <param name="pConnectionString">String de conexion perteneciente a base de datos de SevenAuth.</param>
        public ComponenteEntidadPSIG(string pConnectionString)
            : base(pConnectionString)
        { }


        #endregion

        #region Métodos Públicos

        /// <summary>
        /// Returns a deferred query ordered by Entidad, and the try only covers building it. Errors
        /// raised while the caller enumerates it are not wrapped in PsigException.
        /// </summary>
        public System.Linq.IQueryable<EntidadPsig> EntidadPsigGetAll()
        {
            try
            {
                return mContexto.EntidadPsig.OrderBy(e => e.Entidad);
            }
            catch (ArgumentNullException excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.ErrorAlObtenerDatos), excepcion, (int)Constantes.ErrorAlObtenerDatos);
            }
            catch (Exception excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Error0), excepcion, (int)Constantes.Error0);
            }
        }
        #endregion
    }
}
