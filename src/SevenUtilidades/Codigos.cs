namespace SevenUtilidades
{
    // Códigos con nombre de los catálogos de mensajes (el texto de cada uno está en el catálogo de su clase).

    public static partial class ConstantesUsuario
    {
        /// <summary>
        /// Resultados del login (los mismos que ConstantesMensajes y que RetornoAutenticacion.CodigoMesaje).
        /// </summary>
        public static class EConstantes
        {
            public const int Usuario_inactivo = 2;
            public const int Usuario_passwordNocoincide = 6;
            public const int Usuario_bloqueado = 7;
        }

        public static class Errores
        {
            public const int UsuarioModificarEnEmpresa = 57;
        }
    }

    /// <summary>
    /// Códigos que devuelve la autenticación (textos en ConstantesUsuario) y errores de sus consultas (textos en Constantes).
    /// </summary>
    public static class ConstantesMensajes
    {
        public const int UsuarioPendienteErrorInicio = ConstantesUsuario.EConstantes.Usuario_inactivo;
        public const int UsuarioErrorInicio = 5;
        public const int ErrorCantidadMaximaUltimoIntento = ConstantesUsuario.EConstantes.Usuario_bloqueado;
        public const int UsuarioErrorVerificarExistenciaPsig = 231;
        public const int UsuarioErrorAgregarConfiguracionPsig = 232;
        public const int UsuarioErrorAutenticarPsig = 233;
    }

    /// <summary>
    /// Mensajes de la sesión y de la aplicación (textos en ConstantesUsuario).
    /// </summary>
    public static class MENSAJES_USUARIO
    {
        public const int LaApp_UsuarioActu = 67;
        public const int LaSesionYaExplx = 68;
        public const int LaSesionYaExpiró = 69;
    }

    public static class ConstantesGenerales
    {
        /// <summary>
        /// Códigos de retorno generales (textos en Constantes).
        /// </summary>
        public static class eCodigoRetorno
        {
            public const int OK = 0;
            public const int CambioObjetoModificado = 121;
            public const int ErrorDesconocido = 200;
            public const int ErrorDeOperacion = 201;
            public const int ObjectoReferenciadoDispose = 202;
            public const int NoSoportado = 203;
            public const int NullOEmpty = 204;
            public const int ErrorNuloOVacio = 204;
        }
    }

    /// <summary>
    /// Estado de la registración de un usuario (Usuario.EstadoRegistracion): 0 pendiente de activación, 1 completada.
    /// </summary>
    public static class UsuarioEstadoRegistracion
    {
        public const short Completado = 1;
    }

    /// <summary>
    /// Roles de administración de un usuario (Usuario.Rol) de los clientes dinámicos de cotización.
    /// </summary>
    public static class Rol
    {
        public const short Dynamic_QuoteConsumer = 21;
        public const short Dynamic_QuoteProcessor = 22;
    }

    public static partial class ConstantesEmpresa
    {
        public static class EEmpresa
        {
            public const int Empresa_no_existe = 1;
        }
    }

    public static partial class ConstantesRol
    {
        public static class Errores
        {
            public const int RolNoExiste = 1;
        }
    }

    public static partial class ConstantesAccionSistema
    {
        public static class ParametrosExceptions
        {
            public const int EntidadActualizada = 9;
            public const int AccionSistemaPermisos = 10;
            public const int AccionSistemaUsadaMenu = 11;
            public const int AccionSistemaUsadaDefscom = 12;
            public const int AccionSistemaUsadaRolEmpresa = 13;
        }
    }

    public static partial class ConstantesActualizador
    {
        public const int errorActualizadorTieneEmpresas = 28;
        public const int errorCambioEstadoActualizador = 29;
        public const int errorActualizadorNoAgregado = 30;
        public const int ErrorPKActualizadorBorrar = 31;
        public const int Actualizador = 436;
    }

    public static partial class ConstantesEmpresaActualizador
    {
        public const int ErrorPKActualizadorModificar = 31;
    }

    public static partial class ConstantesEntidad
    {
        public const int CodigoEntidadExistente = 312;
        public const int EntidadTieneRelacion = 313;
    }

    public static partial class ConstantesServidoresActualizadores
    {
        public const int errorInformacionDeSeguridad = 10;
    }

    public static partial class ConstantesMenu
    {
        public static class Codigos
        {
            public const int CODIGO_REGISTROMODIFICADOOTRAPERSONA = 9;
            /// <summary>Nombre de la entidad menú, en el catálogo Constantes.</summary>
            public const int CODIGO_PROGRAMA = 221;
        }
    }
}

namespace SevenUtilidades.Constantes
{
    /// <summary>
    /// Nombres de los parámetros globales por empresa.
    /// </summary>
    public static class ParametroGlobalEmpresaUsuario
    {
        public static class ParametroGlobalEmpresa
        {
            public const string IntentosBloqueoRegistro = "IntentosBloqueoRegistro";
        }
    }
}
