namespace UtilesGenerales
{
    /// <summary>
    /// Códigos de los mensajes de la mensajería (textos en el catálogo "Constantes").
    /// </summary>
    public static class eMensajesCodigos
    {
        public const int eExceptionPolitica = 121;
        public const int ErrorBD_UpdateConcurrency = 121;
        public const int eHuboUnError = 200;
        public const int eArgumentNullException = 204;
        public const int ExecuteReader = 351;
        public const int ErrorEnvioMensajes = 223;
        public const int eCodErrorCanal = 224;
    }

    /// <summary>
    /// Códigos de las excepciones de las consultas de permisos (textos en el catálogo "Constantes").
    /// </summary>
    public static class ConstantesExcepcionesPSIG
    {
        public const int OBJETO_NO_ENCONTRADO = 122;
        public const int EXCEPCION_GENERICA = 200;
        public const int ERROR_PERMISO_NEGOCIO_SEGURIDAD = 225;
        public const int NO_EXISTE_OBJETO = 226;
    }
}
