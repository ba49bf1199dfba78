using System;
using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using UtilesGenerales.Excepciones;
using UtilesGenerales;
using UtilesLogEntidad;

namespace SevenAuthComponente
{
    /// <summary>
    /// Componente para representar la entidad AccionEntidadRolEmpresaDato.
    /// </summary>
    public class ComponenteAccionEntidadRolEmpresaDato : EntidadesBase<AccionEntidadRolEmpresaDato>
    {
        #region Constructor
        /// <summary>
        /// Contructor de la clase
        /// </summary>
        /// <param name="pContext">Contexto con el que trabajara</param>
        public ComponenteAccionEntidadRolEmpresaDato(SevenAuthEntities pContext)
            : base(pContext)
        { }

        /// <summary>
        /// Construtor de la clase
        /// </summary>
        /// <param name="pContext">Contexto con el que trabajara</param>
        /// <param name="pConnectionStringSistema">Cadena de conexión del sistema</param>
        public ComponenteAccionEntidadRolEmpresaDato(SevenAuthEntities pContext, string pConnectionStringSistema)
            : base(pContext)
        {
            // Only this constructor stores the system connection string; the one taking just the
            // context leaves mConnectionString as the base class sets it.
            mConnectionString = pConnectionStringSistema;
        }
        #endregion

        /// <summary>
        /// Passes the new entity, the method kind, the change list and the program name to the base
        /// implementation unchanged, so the change list can be filled through this component.
        /// </summary>
        public void CargarDatosEntidadADiccionario(AccionEntidadRolEmpresaDato pAccEntRolEmpDatoNuevo, EntidadesBase<AccionEntidadRolEmpresaDato>.Metodos pMetodo, List<ModificacionesEntidades> pDiccionario, string pPrograma)
        {
            base.CargarDatosEntidadADiccionario(pAccEntRolEmpDatoNuevo, pMetodo, pDiccionario, pPrograma);
        }

        #region Overrides
        protected override AccionEntidadRolEmpresaDato DoDelete(AccionEntidadRolEmpresaDato pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            throw new NotImplementedException();
        }

        protected override List<AccionEntidadRolEmpresaDato> DoDeleteList(List<AccionEntidadRolEmpresaDato> pListObjects, List<Tuple<string, Exception>> pValidaciones)
        {
            throw new NotImplementedException();
        }

        protected override AccionEntidadRolEmpresaDato DoInsert(AccionEntidadRolEmpresaDato pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            throw new NotImplementedException();
        }

        protected override AccionEntidadRolEmpresaDato DoUpdate(AccionEntidadRolEmpresaDato pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            throw new NotImplementedException();
        }
        #endregion

        #region Metodos para obtener una entidad

        /// <summary>
        /// Metodo para tener la AccionEntidadRolEmpresaDato que corresponde con los datos pasados
        /// </summary>
        /// <param name="pIdAccionEntidadRolEmpresa">id de la accion con el que entidad rol empresa</param>
        /// <param name="pValor">valor que sea encontrado</param>
        /// <returns>El dato encontrado, null si no existe</returns>
        public AccionEntidadRolEmpresaDato AccionEntidadRolEmpresaDatoGet(long pIdAccionEntidadRolEmpresa, string pValor)
        {
            try
            {
                // Both the action id and the value must match. With no match the result is null;
                // if several rows match, the one returned is whichever the store yields first,
                // since no order is applied.
                return mContexto.AccionEntidadRolEmpresaDato.Where(aered => aered.IdAccionEntidadRolEmpresa == pIdAccionEntidadRolEmpresa && aered.Valor == pValor).FirstOrDefault();
            }
            catch (ArgumentNullException ane)
            {
                // A missing argument is reported with the ParametroObligatorio code and any other
                // failure with ExceptionMiscelanea; the original exception is kept as the inner
                // one.
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ParametroObligatorio), ane, (int)Constantes.Codigos.ParametroObligatorio);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ExceptionMiscelanea), ex, (int)Constantes.Codigos.ExceptionMiscelanea);
            }
        }
        #endregion
     }
}
