/*
 * Gives each message-catalog class a GetDescripcion that passes the code to
 * MensajesSistema.GetDescripcion along with a fixed catalog key string equal to the class name.
 * The named codes, such as those in ConstantesActualizador or ConstantesRol.Errores, live in other
 * parts of these partial classes, so a lookup pairs one of those constants with its own class. The
 * key, not the number, picks the catalog, so the same number in two classes reads two different
 * entries. Most methods take an int. ConstantesEmpresa takes a long and ConfiguracionMensaje takes
 * text.
 */
using UtilesGenerales;

namespace SevenUtilidades
{
    // Catálogos de mensajes por área: cada uno lee sus textos de los mensajes del sistema.

    public static partial class ConstantesEntidad
    {
        /// <summary>
        /// The string literal is the only link to the catalog. Renaming the class leaves the lookup
        /// unchanged, while a typo in the string reads from another catalog.
        /// </summary>
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesEntidad", pCodigo); }
    }

    public static partial class ConstantesParametroGlobal
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesParametroGlobal", pCodigo); }
    }

    public static partial class ConstantesUsuario
    {
        /// <summary>
        /// Login results such as EConstantes.Usuario_bloqueado (7) are read from the
        /// "ConstantesUsuario" catalog. ConstantesMensajes.ErrorCantidadMaximaUltimoIntento is the
        /// same 7, so it gets the same text here.
        /// </summary>
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesUsuario", pCodigo); }
    }

    public static partial class ConstantesMenu
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesMenu", pCodigo); }
    }

    public static partial class ConstantesInstalacion
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesInstalacion", pCodigo); }
    }

    public static partial class ConstantesActualizador
    {
        /// <summary>
        /// ConstantesActualizador.ErrorPKActualizadorBorrar is 31 and is read here from
        /// "ConstantesActualizador". ConstantesEmpresaActualizador.ErrorPKActualizadorModificar is
        /// also 31, but it is read from "ConstantesEmpresaActualizador" by its own method.
        /// </summary>
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesActualizador", pCodigo); }
    }

    public static partial class ConstantesCanal
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesCanal", pCodigo); }
    }

    public static partial class ConstantesRolEmpresa
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesRolEmpresa", pCodigo); }
    }

    public static partial class ConstantesAccionSistema
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesAccionSistema", pCodigo); }
    }

    public static partial class ConstantesServidoresActualizadores
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesServidoresActualizadores", pCodigo); }
    }

    public static partial class ConstantesEmpresaUsuario
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesEmpresaUsuario", pCodigo); }
    }

    public static partial class ConstantesAccionEntidad
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesAccionEntidad", pCodigo); }
    }

    public static partial class ConstantesRolEmpresaUsuario
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesRolEmpresaUsuario", pCodigo); }
    }

    public static partial class ConstantesPadnom
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesPadnom", pCodigo); }
    }

    public static partial class ConstantesParametroGlobalSesionEmpresa
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesParametroGlobalSesionEmpresa", pCodigo); }
    }

    public static partial class ConstantesEmpresaActualizador
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesEmpresaActualizador", pCodigo); }
    }

    public static partial class ConstantesAtributosConexion
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesAtributosConexion", pCodigo); }
    }

    public static partial class ConstantesTerminal
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesTerminal", pCodigo); }
    }

    public static partial class ConstantesRol
    {
        /// <summary>
        /// ConstantesRol.Errores.RolNoExiste is 1, as is
        /// ConstantesEmpresa.EEmpresa.Empresa_no_existe, and each reads entry 1 of its own catalog.
        /// </summary>
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesRol", pCodigo); }
    }

    public static partial class ConstantesParametro
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesParametro", pCodigo); }
    }

    public static partial class ConstantesCondicion
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesCondicion", pCodigo); }
    }

    public static partial class ConstantesCanalMetadata
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesCanalMetadata", pCodigo); }
    }

    public static partial class ConstanteAccionSistemaRolEmpresa
    {
        /// <summary>
        /// The key starts with "Constante" in the singular, matching this class name and the next
        /// one. It must stay exactly as written to find the same entries.
        /// </summary>
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstanteAccionSistemaRolEmpresa", pCodigo); }
    }

    public static partial class ConstanteAccionEntidadRolEmpresa
    {
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstanteAccionEntidadRolEmpresa", pCodigo); }
    }

    public static partial class ConstantesEmpresa
    {
        /// <summary>
        /// The long code is narrowed to int with an explicit cast before the lookup, so only codes
        /// within int range map to themselves. For example, EEmpresa.Empresa_no_existe (1) is read
        /// as 1.
        /// </summary>
        public static string GetDescripcion(long pCodigo) { return MensajesSistema.GetDescripcion("ConstantesEmpresa", (int)pCodigo); }
    }

    /// <summary>
    /// Mensajes de la configuración de los tipos de mensaje por canal: el código llega como texto.
    /// </summary>
    public static class ConfiguracionMensaje
    {
        /// <summary>
        /// The code arrives as text and is converted with int.Parse, so "12" looks up 12. Null
        /// throws ArgumentNullException, and non-numeric or out-of-range text throws
        /// FormatException or OverflowException before any lookup.
        /// </summary>
        public static string GetDescripcion(string pCodigo) { return MensajesSistema.GetDescripcion("ConfiguracionMensaje", int.Parse(pCodigo)); }
    }
}

namespace SevenUtilidades.Constantes
{
    public static partial class ConstantesTraduccion
    {
        /// <summary>
        /// Works the same way, but this class lives in SevenUtilidades.Constantes, so callers need
        /// that namespace to reach it.
        /// </summary>
        public static string GetDescripcion(int pCodigo) { return MensajesSistema.GetDescripcion("ConstantesTraduccion", pCodigo); }
    }
}
