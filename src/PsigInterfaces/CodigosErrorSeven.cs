namespace PsigInterfaces
{
    /// <summary>
    /// Códigos de error de los componentes de Seven; comparten números con CodigosError.
    /// </summary>
    public enum CodigosErrorSeven
    {
        SEVEN_COD_OPTIMISTICCONCURRENCY = 121,
        SEVEN_COD_APPMODEL = 200,
        SEVEN_COD_OPERACION_INVALIDA = 201,
        SEVEN_COD_OBJETO_NULL = 202,
        SEVEN_COD_SET_INCORRECTO = 203,
        SEVEN_COD_PARAMETRO_INCORRECTO = 204,
        SEVEN_COD_OP_INSERT = 208,
        SEVEN_COD_OP_DELETE = 209
    }
}
