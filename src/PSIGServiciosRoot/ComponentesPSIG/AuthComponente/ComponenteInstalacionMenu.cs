/*
 * Exposes InstalacionUsuario entities through the shared EntidadesBase component, always working
 * on a SevenAuthEntities context supplied by the caller. Its one method of its own lets callers
 * write change-log entries into a modification list without passing the fifth argument that the
 * base logging method takes.
 */
using System;
using System.Collections.Generic;
using GenericClases;
using System.Data.Common;
using PsigInterfaces;
using UtilesLogEntidad;
using UtilesGenerales;
using SevenUtilidades;
using SevenDatos;

namespace SevenAuthComponente
{
    /// <summary>
    /// Componente de Instalaciones de Usuario.
    /// </summary>
    public class ComponenteInstalacionUsuario : EntidadesBase<SevenDatos.InstalacionUsuario>, IDisposable
    {
        #region Metodos

        #region Constructor

        /// <summary>
        /// Built only from an existing context handed to the base. Unlike the Menu and Padnom
        /// components, there is no connection-string constructor, so this component always shares
        /// the caller's context.
        /// </summary>
        public ComponenteInstalacionUsuario(SevenAuthEntities pContext)
            : base(pContext)
        {
        }

        #endregion

        #region Metodos Abstractos

        /// <summary>
        /// Passes the entity, the operation, the change list and the program label through
        /// unchanged, with null filling the fifth parameter of the base overload.
        /// </summary>
        public void CargarDatosEntidadADiccionario(SevenDatos.InstalacionUsuario pInstalacionUsuNuevo, Metodos pMetodo, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            CargarDatosEntidadADiccionario(pInstalacionUsuNuevo, pMetodo, pDiccionario, pPrograma, null);
        }

        protected override InstalacionUsuario DoDelete(SevenDatos.InstalacionUsuario pObjeto, List<Tuple<string, Exception>> pValidaciones)
        { 
            throw new NotImplementedException();
        }

        protected override List<InstalacionUsuario> DoDeleteList(List<InstalacionUsuario> pListObjects, List<Tuple<string, Exception>> pValidaciones)
        {
            throw new NotImplementedException();
        }

        protected override InstalacionUsuario DoInsert(SevenDatos.InstalacionUsuario pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            throw new NotImplementedException();
        }

        protected override SevenDatos.InstalacionUsuario DoUpdate(SevenDatos.InstalacionUsuario pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Funciones

        #endregion

        #endregion
    }
}
