namespace SevenResources.MensajesSistemaXML
{
    /// <summary>
    /// Mensajes de las sesiones: Error_* y Nombre_Entidad en el catálogo Constantes, workStation y Sesion_Expirada en ConstantesUsuario.
    /// </summary>
    public static class MENSAJES_USUARIOS
    {
        public const int OK = 0;
        public const int Error_ObtenerSesiones = 60;
        public const int Error_ObtenerAccionesPorSesion = 61;
        public const int workStation = 62;
        public const int Error_Insert = 63;
        public const int Error_Delete = 64;
        public const int Nombre_Entidad = 65;
        public const int Sesion_Expirada = 66;
    }

    /// <summary>
    /// Códigos de las excepciones controladas de las sesiones (textos en el catálogo Constantes).
    /// </summary>
    public static class MENSAJES_CONTROLADOS
    {
        public const int OptimisticConcurrencyException = 121;
        public const int UnknownOrSpecificContext = 200;
        public const int InvalidOperationException = 201;
        public const int ObjectDisposedException = 202;
        public const int NotSupportedException = 203;
        public const int ArgumentNullException = 204;
        public const int GeneratedNotify = 222;
    }
}
