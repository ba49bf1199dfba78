namespace PsigInterfaces
{
    /// <summary>
    /// Códigos de error de las operaciones de negocio; el texto de cada uno está en los mensajes del sistema.
    /// </summary>
    public enum CodigosError
    {
        OPTIMISTIC_CONCURRENCY_EXCEPTION = 121,
        VERSION_FILA = 121,
        SIN_CLASIFICAR = 200,
        ERROR_OPERACION_INVALIDA = 201,
        OPERACION_INVALIDA = 201,
        ERROR_CONEXION_CERRADA = 202,
        CONTEXTO_DESECHADO = 202,
        ERROR_OPERACION_NO_SOPORTADA = 203,
        OPERACION_NO_SOPORTADA = 203,
        ERROR_CAMPOS_INCOMPLETOS = 204,
        ERROR_PARAMETRO_NULO = 204,
        SQL_ERROR = 205,
        ERRORES_EN_EL_PROCESO = 206,
        ERROR_AL_MODIFICAR_REGISTRO = 207,
        ERROR_AL_AGREGAR_REGISTRO = 208
    }
}
