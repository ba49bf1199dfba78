namespace UtilesGenerales
{
    /// <summary>
    /// Códigos y mensajes generales del sistema.
    /// </summary>
    public static partial class Constantes
    {
        public static string GetDescripcion(int pCodigo)
        {
            return MensajesSistema.GetDescripcion("Constantes", pCodigo);
        }

        public const int Error0 = 200;
        public const int MasDeUnEntidadEncontrada = 201;
        public const int ErrorAlObtenerDatos = 351;
        public const int IconosErrorAlBuscar = 364;

        public const int CODIGO_OBJETO_DESACTUALIZADO = 121;
        public const int CODIGO_GENERICO_EXCEPTION = 200;
        public const int CODIGO_GENERICO_INVALIDOPERATIONEXCEPTION = 201;
        public const int CODIGO_GENERICO_OBJECTDISPOSEDEXCEPTION = 202;
        public const int CODIGO_GENERICO_NOTSUPPORTEDEXCEPTION = 203;
        public const int CODIGO_GENERICO_ARGUMENTNULLEXCEPTION = 204;

        public static class Errores
        {
            public const int Error_Ninguno = 0;
        }
    }
}
