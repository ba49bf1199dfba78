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
    /// Componente para representar la entidad AccionesLog.
    /// </summary>
    public class Componenteaccioneslog : EntidadesBase<AccionesLog>
    {
        #region Constructor
        /// <summary>
        /// Constructor usado por la lógica del negocio
        /// </summary>
        /// <param name="pConnectionString">Cadena de conexión del aplicativo</param>
        public Componenteaccioneslog(string pConnectionString) : base(pConnectionString) { }

        /// <summary>
        /// Constructor usado por la lógica de accesos a datos
        /// </summary>
        /// <param name="pContext">Contexto que se está utilizando</param>
        public Componenteaccioneslog(SevenAuthEntities pContext) : base(pContext) { }
        #endregion

        #region Métodos para Entidades

        /// <summary>
        /// Método que devuelve el listado de elementos AccionesLog
        /// </summary>
        /// <returns>El listado de AccionesLog</returns>
        public IQueryable<AccionesLog> GetAccionesLog()
        {
            try
            {
                return mContexto.AccionesLog.AsQueryable();
            }
            catch (ArgumentNullException ane)
            {
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ParametroObligatorio), ane, (int)Constantes.Codigos.ParametroObligatorio);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ExceptionMiscelanea), ex, (int)Constantes.Codigos.ExceptionMiscelanea);
            }
            
        }

        /// <summary>
        /// Método que devuelve la lista de acciones log correspondiente con el proceso. Devolverá todos los registros con el atributo IdProceso con el valor pasado
        /// </summary>
        /// <returns>La lista de acciones log obtenida de la base de datos</returns>
        public IQueryable<AccionesLog> GetAccionesLog(string pIdProceso)
        {
            try
            {
                return mContexto.AccionesLog.Where(alu => alu.IdProceso == pIdProceso).OrderByDescending(x=>x.Fecha);
            }
            catch (ArgumentNullException ane)
            {
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ParametroObligatorio), ane, (int)Constantes.Codigos.ParametroObligatorio);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ExceptionMiscelanea), ex, (int)Constantes.Codigos.ExceptionMiscelanea);
            }
        }

        /// <summary>
        /// Metodo que devuelve las acciones log que corresponden con las acciones log, usuario y empresa del usuario firmado
        /// </summary>
        /// <param name="paccioneslogUsu">Acciones log por las cuales se buscarán las acciones log devueltas por este método</param>
        /// <param name="pIdUsuario">Identificador del usuario del cual se pretenden obtener sus acciones log</param>
        /// <param name="pIdEmpresa">Identificador de la empresa del usuario</param>
        /// <returns>Método que devuelve las acciones log asociadas a las acciones log pasadas por parámetros, y al propio usuario</returns>
        public IQueryable<AccionesLog> Getaccioneslog(IQueryable<AccionesLogUsuario> paccioneslogUsu, long pIdUsuario, long pIdEmpresa)
        {
            try
            {
                IQueryable<string> LstProcesos = paccioneslogUsu.Select(x => x.IdProceso).Distinct();
                return mContexto.AccionesLog.Join(LstProcesos, x => x.IdProceso, y => y, (x, y) => x).Union(GetaccioneslogSobreUnUsuario(pIdUsuario,pIdEmpresa)).OrderByDescending(x => x.Fecha); 
            }
            catch (ArgumentNullException ane)
            {
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ParametroObligatorio), ane, (int)Constantes.Codigos.ParametroObligatorio);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ExceptionMiscelanea), ex, (int)Constantes.Codigos.ExceptionMiscelanea);
            }
        }
        
        /// <summary>
        /// Método que devuelve la lista de acciones log que ha realizado un usuario
        /// </summary>
        /// <param name="pIdUsuario">Identificador del usuario del cual se pretenden obtener las acciones log</param>
        /// <param name="pIdEmpresa">Identificador de la empresa del usuario</param>
        /// <returns>Listado de acciones log realizados por un usuario</returns>
        public IQueryable<AccionesLog> GetaccioneslogSobreUnUsuario(long pIdUsuario, long pIdEmpresa)
        {
            try
            {
                return mContexto.AccionesLog.Where(alu => alu.StringPK.Contains("\"IdUsuario\",\"Valor\":\"" + pIdUsuario + "\"")).OrderByDescending(x => x.Fecha);
            }
            catch (ArgumentNullException ane)
            {
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ParametroObligatorio), ane, (int)Constantes.Codigos.ParametroObligatorio);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ExceptionMiscelanea), ex, (int)Constantes.Codigos.ExceptionMiscelanea);
            }
        }

        /// <summary>
        /// Método que devuelve las acciones log que tengan un mensaje relacionado con el inicio y fin de una perición
        /// </summary>
        /// <param name="pIdUsuario">Identificador del usuario del cual se pretenden obtener las acciones log</param>
        /// <param name="pIdEmpresa">Identificador de la empresa del usuario</param>
        /// <returns>Listado de acciones log que tengan como mensaje "Comienzo Acción en Controlador" o "Fin Acción en Controlador"</returns>
        public IQueryable<AccionesLog> GetaccioneslogComienzoAccionFinAccion(long pIdUsuario, long pIdEmpresa)
        {
            try
            {
                return GetaccioneslogSobreUnUsuario(pIdUsuario, pIdEmpresa).Where(alu => alu.TipoMensaje.Equals("Comienzo Acción en Controlador") || alu.TipoMensaje.Equals("Fin Acción en Controlador")).OrderByDescending(x => x.Fecha);
            }
            catch (ArgumentNullException ane)
            {
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ParametroObligatorio), ane, (int)Constantes.Codigos.ParametroObligatorio);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ExceptionMiscelanea), ex, (int)Constantes.Codigos.ExceptionMiscelanea);
            }
        }

        /// <summary>
        /// Método que obtiene los logs de una peticion bajo una condicion
        /// </summary>
        /// <param name="pIdProceso">Identificador de la peticion original</param>
        /// <param name="pListaTipoMensaje">Tipo de las acciones que se quieren obtener</param>
        /// <param name="listaPrograma">Programa que ha generado la acción</param>
        /// <returns>Acciones log que pertenzcan a una peticion y el tipo de mensaje pasado</returns>
        public IQueryable<AccionesLog> GetaccioneslogCondicion(string pIdProceso, List<string> pListaTipoMensaje, List<string> listaPrograma)
        {
            try
            {
                if (pListaTipoMensaje.Count > 0 || listaPrograma.Count>0)
                {
                    return mContexto.AccionesLog.Where(alu => (alu.IdProceso == pIdProceso) && (pListaTipoMensaje.Count == 0 || pListaTipoMensaje.Contains(alu.TipoMensaje)) && ((listaPrograma.Count == 0 || listaPrograma.Contains(alu.Subproceso)))).OrderByDescending(x => x.Fecha);
                }
                else
                    return mContexto.AccionesLog.Where(alu => alu.IdProceso == pIdProceso).OrderByDescending(x => x.Fecha);
            }
            catch (ArgumentNullException ane)
            {
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ParametroObligatorio), ane, (int)Constantes.Codigos.ParametroObligatorio);
            }
            catch (Exception ex)
            {
                throw new PsigException(Constantes.GetDescripcion((int)Constantes.Codigos.ExceptionMiscelanea), ex, (int)Constantes.Codigos.ExceptionMiscelanea);
            }
        }

        /// <summary>
        /// Metodo que devuelve un valor booleano que dice si un log ya estaba previamente en la BBD
        /// </summary>
        /// <param name="pIdProceso">Identificador del proceso del log</param>
        /// <param name="pMensajeIdiomaUsuario">Mensaje del log en el idioma del usuario</param>
        /// <returns>True si el log ya existe</returns>
        public bool ExisteLog(string pIdProceso, string pMensajeIdiomaUsuario)
        {
            return mContexto.AccionesLog.Where(x => (x.IdProceso == pIdProceso && x.MensajeIdiomaUsuario == pMensajeIdiomaUsuario)).FirstOrDefault() != null;
        }
        #endregion

        #region Metodos Obligatorios de sobreescribir
        /// <summary>
        /// Método que elimina una acciones log
        /// </summary>
        /// <param name="pObjeto">Entidad que se quiere eliminar</param>
        /// <param name="pValidaciones">Validaciones referentes a dicho objeto en el servidor</param>
        /// <returns>Entidad que ha sido eliminada, null si no se eliminado</returns>
        protected override AccionesLog DoDelete(AccionesLog pObjeto, List<Tuple<string, Exception>> pValidaciones)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Método que elimina la lista de acciones log que están almacenadas en la BBD
        /// </summary>
        /// <param name="pListObjects">Lista de entidades que se quieren eliminar</param>
        /// <param name="pValidaciones">Validaciones referentes a dicho objeto en el servidor</param>
        /// <returns>Lista de entidades eliminadas de la base de datos, null si no se ha eliminado nada</returns>
        protected override List<AccionesLog> DoDeleteList(List<AccionesLog> pListObjects, List<Tuple<string, Exception>> pValidaciones)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Método que inserta una acciones log
        /// </summary>
        /// <param name="pObjeto">Entidad que se quiere insertar</param>
        /// <param name="pValidaciones">Validaciones referentes a dicho objeto en el servidor</param>
        /// <returns>Entidad que ha sido insertada, null si no se ha insertado</returns>
        protected override AccionesLog DoInsert(AccionesLog pObjeto, List<Tuple<string, Exception>> pValidaciones, bool InsertActivacionSinLink = false)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Método que actualiza una acciones log
        /// </summary>
        /// <param name="pObjeto">Entidad que se quiere actualizar</param>
        /// <param name="pContante">Concurrencia de la entidad</param>
        /// <param name="pValidaciones">Validaciones referentes a dicho objeto en el servidor</param>
        /// <returns>Entidad actualizada en base de datos</returns>
        protected override AccionesLog DoUpdate(AccionesLog pObjeto, string pContante, List<Tuple<string, Exception>> pValidaciones, List<ModificacionesEntidades> pDiccionario)
        {
            throw new NotImplementedException();
        }
        #endregion

    }
}
