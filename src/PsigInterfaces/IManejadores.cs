namespace PsigInterfaces
{
    /// <summary>
    /// Manejador de las listas de comandos (Defscom) del PSIG de la empresa.
    /// </summary>
    public interface IManejadorDefscom
    {
        /// <summary>
        /// Los comandos con el mismo código que el Defscom pIdDefsCom, de la empresa pIdEmpresa.
        /// </summary>
        ListaDefsCom GetListaDefsCom(long pIdUsuario, long pIdEmpresa, long pIdDefsCom);

        /// <summary>
        /// Todos los comandos de la empresa pIdEmpresa (-1: de todas las empresas).
        /// </summary>
        ListaDefsCom GetListaDefsCom(long pIdUsuario, long pIdEmpresa);
    }

    /// <summary>
    /// Manejador de los menús del PSIG de la empresa.
    /// </summary>
    public interface IManejadorPsigMenu
    {
        /// <summary>
        /// Los menús del tipo dado de la empresa (-1: de todas las empresas).
        /// </summary>
        ListaPSIGMenu GetListaPSIGMenu(long pIdUsuario, string pTipoMenu, long pIdEmpresa);

        /// <summary>
        /// El menú pIdMenus del tipo dado y sus hijos.
        /// </summary>
        ListaPSIGMenu GetListaPSIGMenu(long pIdUsuario, string pTipoMenu, long pIdEmpresa, long pIdMenus);
    }

    /// <summary>
    /// Manejador de los recursos del PSIG de la empresa.
    /// </summary>
    public interface IManejadorPSIGRecursos
    {
        /// <summary>
        /// Los recursos de la empresa (-1: de todas las empresas).
        /// </summary>
        PSIGListaPSIGRecursos GetPSIGListaPSIGRecursos(long pIdEmpresa);
    }

    /// <summary>
    /// Manejador de la cola de procesos asincrónicos del PSIG de la empresa.
    /// </summary>
    public interface IManejadorProcesoAsincronico
    {
        /// <summary>
        /// Las filas de la cola guardada en la tabla pNombreTabla.
        /// </summary>
        ListaColaProcesoAsincronico GetCola(string pNombreTabla);

        /// <summary>
        /// Quita de la cola la fila pFila, bloqueándola hasta pIntentos veces.
        /// </summary>
        void Delete(string pNombreTabla, int pFila, int? pIntentos);
    }
}
