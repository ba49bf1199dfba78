/*
 * Component for ActualizadorXEmpresa entities built on EntidadesBase over a SevenAuthEntities
 * context. Its only working member forwards change-log loading to the base implementation, passing
 * null for the base method's last argument.
 */
using System;
using System.Collections.Generic;
using SevenDatos;
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using System.Data.Entity;
using UtilesLogEntidad;
using Constantes = UtilesGenerales.Constantes;


namespace SevenAuthComponente
{
    /// <summary>
    /// Handles ActualizadorXEmpresa through the generic EntidadesBase machinery. Only the context
    /// constructor exists, so callers must supply an existing SevenAuthEntities instance.
    /// </summary>
    public class ComponenteActualizadorXEmpresa : EntidadesBase<ActualizadorXEmpresa>, IDisposable
    {
        #region "Constructores"
        public ComponenteActualizadorXEmpresa(SevenAuthEntities pContext)
            : base(pContext)
        {
        }
        #endregion
        #region "Metodos"
        /// <summary>
        /// Adds the entity's data to pDiccionario under the given method and program name. It
        /// delegates to the base overload with that overload's extra final parameter fixed to null.
        /// </summary>
        public void CargarDatosEntidadADiccionario(ActualizadorXEmpresa pActXEmpNuevo, Metodos pMetodo, List<ModificacionesEntidades> pDiccionario, String pPrograma)
        {
            base.CargarDatosEntidadADiccionario(pActXEmpNuevo, pMetodo, pDiccionario, pPrograma, null);
        }
        #endregion


        protected override ActualizadorXEmpresa DoDelete(ActualizadorXEmpresa pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            throw new NotImplementedException();
        }

        protected override List<ActualizadorXEmpresa> DoDeleteList(List<ActualizadorXEmpresa> pListObjects, List<Tuple<string, Exception>> pValidaciones)
        {
            throw new NotImplementedException();
        }

        protected override ActualizadorXEmpresa DoInsert(ActualizadorXEmpresa pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            throw new NotImplementedException();
        }

        protected override ActualizadorXEmpresa DoUpdate(ActualizadorXEmpresa pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            throw new NotImplementedException();
        }
    }
}
