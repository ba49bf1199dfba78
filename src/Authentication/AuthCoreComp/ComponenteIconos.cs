using SevenDatos;
using System;
using System.Linq;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;

namespace SevenAuthComponente
{
    /// <summary>
    /// Componente de Icono
    /// </summary>
    public class ComponenteIconos : EntidadesBase<Iconos>, IDisposable
    {
        #region Public

        /// <summary>
        /// Inicializa el Contexto que contiene las tablas de PSIG, utilizando string de conexion dinamica
        /// </summary>
        /// <param name="pConnectionString">String de conexion perteneciente a base de datos de SevenAuth.</param>
        public ComponenteIconos(string pConnectionString)
            : base(pConnectionString)
        { }

        /// <summary>
        /// Devuelve un IQueryable de Icono ordenado por funcionalidad y descripcion
        /// </summary>
        public System.Linq.IQueryable<Iconos> IconoGetAll()
        {
            try
            {
                // Returns a deferred query ordered by Funcionalidad and then by Descripcion.
                // Errors raised during enumeration are not caught here.
                return mContexto.Iconos.OrderBy(i => i.Funcionalidad).ThenBy(i => i.Descripcion);
            }
            catch (ArgumentNullException excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(351), excepcion, (int)Constantes.ErrorAlObtenerDatos);
            }
            catch (Exception excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(351), excepcion, (int)Constantes.Error0);
            }
        }

        /// <summary>
        /// Método del componente que obtiene un Icono mediante la Pk IdIcono.
        /// </summary>
        /// <param name="pIdIcono">Id del Icono.</param>
        public Iconos IconoGet(long pIdIcono)
        {
            try
            {
                // Returns null when no icon has this id.
                return mContexto.Iconos.Where(u => u.IdIcono == pIdIcono).FirstOrDefault();
            }
            catch (InvalidOperationException excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.IconosErrorAlBuscar), excepcion, (int)Constantes.MasDeUnEntidadEncontrada);
            }
            catch (Exception excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.IconosErrorAlBuscar), excepcion, (int)Constantes.Error0);
            }
        }

        /// <summary>
        /// The lookup falls back in three steps: the company's own icon, then the icon of
        /// pIdEmpresaGenerica, then the global icon. With pIdEmpresa 12 and pIdEmpresaGenerica 1,
        /// it tries IdEmpresa 12, then 1, then 0, and returns null if none has the functionality.
        /// </summary>
        public Iconos IconoGet(long pIdEmpresa, string pFuncionalidad, string connectionString, long pIdEmpresaGenerica)
        {
            try
            {
                Iconos icono = mContexto.Iconos.Where(u => u.IdEmpresa == pIdEmpresa && u.Funcionalidad == pFuncionalidad).FirstOrDefault();
                if (icono == null) //No existe icono en la empresa, buscar icono en la empresa genérica
                {
                    icono = mContexto.Iconos.Where(u => u.IdEmpresa == pIdEmpresaGenerica && u.Funcionalidad == pFuncionalidad).FirstOrDefault();
                    if (icono != null)
                    {
                        return icono;
                    }
                    else //No existe icono en la empresa genérica, buscar icono global
                    {
                       // The shown code treats IdEmpresa 0 as the global icon, the last fallback.
                       icono = mContexto.Iconos.Where(u => u.IdEmpresa == 0 && u.Funcionalidad == pFuncionalidad).FirstOrDefault();
                    }
                }
                return icono;
            }
            catch (InvalidOperationException excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.IconosErrorAlBuscar), excepcion, (int)Constantes.MasDeUnEntidadEncontrada);
            }
            catch (Exception excepcion)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.IconosErrorAlBuscar), excepcion, (int)Constantes.Error0);
            }        
        }

        #endregion
    }
}
