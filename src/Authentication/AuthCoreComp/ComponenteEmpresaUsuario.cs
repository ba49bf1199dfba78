using SevenDatos;
using System;
using System.Collections.Generic;
using UtilesGenerales;
using UtilesLogEntidad;
using UtilesGenerales.Excepciones;
using PsigInterfaces;
using GenericClases;
using UtilesEF;
using System.Data.Common;
using System.Data.Entity.Infrastructure;
using System.Data.Entity;

namespace SevenAuthComponente
{
    /// <summary>
    /// Componente para EmpresaUsuario
    /// </summary>
    public class ComponenteEmpresaUsuario : EntidadesBase<EmpresaUsuario>, IDisposable
    {
        #region Public

        /// <summary>
        /// Inicializa el Contexto que contienen las tablas de PSIG, utilizando un contexto existente
        /// </summary>
        /// <param name="pContext">Contexto de PSIGDatos.</param>
        public ComponenteEmpresaUsuario(SevenAuthEntities pContext)
            : base(pContext)
        { }

        /// <summary>
        /// Carga los datos de un tipo entidad en el diccionario del componente para loguear.
        /// </summary>
        /// <param name="pEmpUsuNuevo">Entidad EmpresaUsuario</param>
        /// <param name="pMetodo">Metodo que se hizo sobre la entidad</param>
        /// <param name="pDiccionario">Diccionario donde se cargaran los datos de la Entidad</param>
        /// <param name="pPrograma">Programa que realizo la operacion</param>
        public void CargarDatosEntidadADiccionario(
            EmpresaUsuario pEmpUsuNuevo,
            Metodos pMetodo,
            List<ModificacionesEntidades> pDiccionario,
            string pPrograma)
        {
            // Forwards to the base overload with null as its fifth argument, so callers of this
            // component never supply that value. pDiccionario belongs to the caller and is filled
            // for later logging.
            base.CargarDatosEntidadADiccionario(pEmpUsuNuevo, pMetodo, pDiccionario, pPrograma, null);
        }

        #endregion
    }
}
