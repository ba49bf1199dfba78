using System;
using System.Collections.Generic;
using UtilesGenerales;
using UtilesLogEntidad;
using UtilesGenerales.Excepciones;
using UtilesEF;
using GenericClases;
using SevenDatos;


namespace SevenAuthComponente
{
    /// <summary>
    /// Componente que gestiona los accesos a datos del componente RolEmpresaUsuario. 
    /// </summary>
    public class ComponenteRolEmpresaUsuario : EntidadesBase<RolEmpresaUsuario>, IDisposable
    {
        /// <summary>
        /// Constructor que setea el connection string y carga el modelo al context. 
        /// </summary>
        public ComponenteRolEmpresaUsuario(SevenAuthEntities pContext) : base(pContext) { }

        #region Diccionario
        /// <summary>
        /// Carga el objeto al diccionario de modificaciones
        /// </summary>
        /// <param name="pRolEmpUsuNuevo">RolEmpresaUsuario</param>
        /// <param name="pMetodo">Operación</param>
        /// <param name="pDiccionario">Lista de modificaciones por entidad</param>
        public void CargarDatosEntidadADiccionario(RolEmpresaUsuario pRolEmpUsuNuevo, Metodos pMetodo,
                                                    List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            // Same wrapper as in ComponenteRolEmpresaAccionSistema. Null is always passed as the
            // last base argument, and pPrograma, absent from the summary, is forwarded unchanged.
            base.CargarDatosEntidadADiccionario(pRolEmpUsuNuevo, pMetodo, pDiccionario, pPrograma, null);
        }
        #endregion
    }
}
