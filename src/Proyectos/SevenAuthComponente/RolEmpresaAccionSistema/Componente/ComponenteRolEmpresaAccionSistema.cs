using GenericClases;
using SevenDatos;
using System;
using System.Collections.Generic;
using System.Linq;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using UtilesLogEntidad;

namespace SevenAuthComponente
{
    /// <summary>
    /// Componente que gestiona los accesos a datos del componente RolEmpresaAccionSistema. 
    /// </summary>
    public class ComponenteRolEmpresaAccionSistema : EntidadesBase<RolEmpresaAccionSistema>, IDisposable
    {
        /// <summary>
        /// Constructor que setea el connection string y carga el modelo al context. 
        /// </summary>
        public ComponenteRolEmpresaAccionSistema(SevenAuthEntities pContext) : base(pContext) { }

        /// <summary>
        /// Uses the caller's context and, separately, sets mConnectionString to
        /// pConnectionStringSistema.
        /// </summary>
        public ComponenteRolEmpresaAccionSistema(SevenAuthEntities pContext, string pConnectionStringSistema)
            : base(pContext)
        {
            mConnectionString = pConnectionStringSistema;
        }

        #region Diccionario
        /// <summary>
        /// Carga el objeto al diccionario de modificaciones
        /// </summary>
        /// <param name="pRolEmpUsuAccSist">RolEmpresaAccionSistema</param>
        /// <param name="pMetodo">Operación</param>
        /// <param name="pDiccionario">Lista de modificaciones por entidad</param>
        public void CargarDatosEntidadADiccionario(RolEmpresaAccionSistema pRolEmpUsuAccSist, Metodos pMetodo,
                                                    List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            // Always passes null as the last base argument. pPrograma, which the summary does not
            // list, is forwarded unchanged.
            base.CargarDatosEntidadADiccionario(pRolEmpUsuAccSist, pMetodo, pDiccionario, pPrograma, null);
        }
        #endregion

        #region Métodos Manejadores del AssemblyAlta
        /// <summary>
        /// Método que recuperar la Entidad RolEmpresaAccionSistema filtrando por pIdRolEmpresa y pIdAccionSistema
        /// </summary>
        /// <param name="pIdRolEmpresa">Id que identifica a RolEmpresa</param>
        /// <param name="pIdAccionSistema">Id que identifica a la AccionSistema</param>
        public RolEmpresaAccionSistema RolEmpresaAccionSistemaGet(long pIdRolEmpresa, long pIdAccionSistema)
        {
            // Returns the link for this role-company and system action pair, or null when none
            // exists. If several rows match, FirstOrDefault returns one of them with no defined
            // order.
            try
            {

                return mContexto.RolEmpresaAccionSistema.Where(rolEmpAccSist => rolEmpAccSist.IdRolEmpresa == pIdRolEmpresa && rolEmpAccSist.IdAccionSistema == pIdAccionSistema).FirstOrDefault();
            }
            catch (ArgumentNullException vioExc)
            {
                // ArgumentNullException gets its own code. Any other failure gets the generic one.
                throw new PsigException(Constantes.GetDescripcion(Constantes.Codigos.CODIGO_EXCEPTION_ARGUMENTNULLEXCEPTION),
                vioExc,
                Constantes.Codigos.CODIGO_EXCEPTION_ARGUMENTNULLEXCEPTION);
            }
            catch (Exception e)
            {
                throw new PsigException(Constantes.GetDescripcion(Constantes.Codigos.CODIGO_EXCEPTION_EXCEPTION),
                                              e,
                                              Constantes.Codigos.CODIGO_EXCEPTION_EXCEPTION);
            }
        }
        #endregion
    }
}
