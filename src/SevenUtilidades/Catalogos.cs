using UtilesGenerales;

namespace SevenUtilidades
{
    // Catálogos de mensajes por área: cada uno lee sus textos de los mensajes del sistema.

    public static partial class ConstantesEntidad
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesEntidad", pCodigo); }
    }

    public static partial class ConstantesParametroGlobal
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesParametroGlobal", pCodigo); }
    }

    public static partial class ConstantesUsuario
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesUsuario", pCodigo); }
    }
}

namespace SevenUtilidades.Constantes
{
    public static partial class ConstantesTraduccion
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesTraduccion", pCodigo); }
    }
}
