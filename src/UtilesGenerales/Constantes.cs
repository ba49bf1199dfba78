/*
 * Holds the general message codes of the "Constantes" catalog, grouped into nested classes by
 * area, plus GetDescripcion, which reads any of them from that catalog. The groups overlap
 * heavily: the same number appears under many names, and every name with a given number shows the
 * same text.
 */
namespace UtilesGenerales
{
    /// <summary>
    /// Códigos y mensajes generales del sistema.
    /// </summary>
    public static partial class Constantes
    {
        /// <summary>
        /// Passes the code to MensajesSistema with the fixed key "Constantes". For example,
        /// ManejadorCanalEmail passes eMensajesCodigos.eCodErrorCanal (224) here and formats the
        /// missing field name into the returned text.
        /// </summary>
        public static string GetDescripcion(int pCodigo)
        {
            return MensajesSistema.GetDescripcion("Constantes", pCodigo);
        }

        public const int Error0 = 200;
        public const int MasDeUnEntidadEncontrada = 201;
        public const int ErrorAlObtenerDatos = 351;
        public const int IconosErrorAlBuscar = 364;

        /// <summary>
        /// The 121 and 200 to 204 series recurs in almost every nested class below under different
        /// names. CODIGO_OBJETO_DESACTUALIZADO, CodigoOptimisticConcurrency and ERR_COD_CONCURRENCY
        /// are all 121 and resolve to one entry.
        /// </summary>
        public const int CODIGO_OBJETO_DESACTUALIZADO = 121;
        public const int CODIGO_GENERICO_EXCEPTION = 200;
        public const int CODIGO_GENERICO_INVALIDOPERATIONEXCEPTION = 201;
        public const int CODIGO_GENERICO_OBJECTDISPOSEDEXCEPTION = 202;
        public const int CODIGO_GENERICO_NOTSUPPORTEDEXCEPTION = 203;
        public const int CODIGO_GENERICO_ARGUMENTNULLEXCEPTION = 204;

        /// <summary>
        /// Changing one of these numbers moves only that name to another entry, while its aliases
        /// keep the old one. For example, if ErrorPorParametroNull changed, ERR_ARGUMENT_NULL would
        /// still read 204.
        /// </summary>
        public const int CODIGO_SENTENCIA_UPDATE = 207;
        public const int CODIGO_SENTENCIA_DELETE = 209;
        public const int CodigoOptimisticConcurrency = 121;
        public const int ErrorDelProveedorSQL = 205;
        public const int ErrorMetodoYaFueDispuesto = 202;
        public const int ErrorPorParametroNull = 204;
        public const int ErrorEliminandoRegistro = 210;
        public const int EnUnaOperacionDeBajaCodigoNo0 = 211;

        public const int ERR_COD_CONCURRENCY = 121;
        public const int ERR_UNDEFINED = 200;
        public const int ERR_INVALID_OPERATION = 201;
        public const int ERR_OBJECT_DISPOSED = 202;
        public const int ERR_NOT_SUPPORTED = 203;
        public const int ERR_ARGUMENT_NULL = 204;
        public const int ERR_DELETE_VALIDACION = 209;
        public const int ET_TITULO_INTERNAS = 441;

        public const int Actualizador = 436;
        public const int ActualizadorExperiencia = 437;

        /// <summary>
        /// Error_Ninguno is 0, as are GenericExceptions.SIN_ERROR and ErroresNegativos.Exito, and 0
        /// is the Codigo that ManejadorCanalEmail returns on success.
        /// </summary>
        public static class Errores
        {
            public const int Error_Ninguno = 0;
            public const int exceptionOperationCancelled = 121;
            public const int errorGeneral = 200;
            public const int exceptionInvalidOperation = 201;
            public const int exceptionObjectDisposed = 202;
            public const int exceptionNotSupported = 203;
            public const int exceptionArguementNull = 204;
            public const int errorAlAgregarElRegistro = 212;
            public const int errorRecuperarDatosCompletos = 213;
            public const int errorRecuperarDatosID = 214;
            public const int errorRecuperarRegistro = 215;
            public const int xNoFueEliminadoEn1 = 216;
            public const int xNoPudoAgregarse = 217;
        }

        /// <summary>
        /// ExceptionMiscelanea and CODIGO_EXCEPTION_EXCEPTION are both 200, and
        /// ParametroObligatorio and CODIGO_EXCEPTION_ARGUMENTNULLEXCEPTION are both 204, so each
        /// pair reads one text.
        /// </summary>
        public static class Codigos
        {
            public const int CODIGO_CONCURRENCYEXCEPTION_EXCEPTION = 121;
            public const int ExceptionMiscelanea = 200;
            public const int CODIGO_EXCEPTION_EXCEPTION = 200;
            public const int CODIGO_EXCEPTION_INVALIDCASTEXCEPTION = 201;
            public const int CODIGO_EXCEPTION_OBJECTDISPOSEDEXCEPTION = 202;
            public const int CODIGO_EXCEPTION_NOTSUPPORTEDEXCEPTION = 203;
            public const int ParametroObligatorio = 204;
            public const int CODIGO_EXCEPTION_ARGUMENTNULLEXCEPTION = 204;
            public const int CODIGO_NOSEPUEDEBORRAR = 218;
        }

        /// <summary>
        /// COL_VACIA shares 201 with the invalid-operation names in the other groups, so it shows
        /// that same catalog text.
        /// </summary>
        public static class GenericExceptions
        {
            public const int SIN_ERROR = 0;
            public const int EXC_GENERICA = 200;
            public const int COL_VACIA = 201;
            public const int OBJ_DESTRUIDO = 202;
            public const int TIPO_NO_SOP = 203;
            public const int PRM_CLAVE_NULA = 204;
        }

        /// <summary>
        /// Apart from the shared 200 to 204 series, only EliminacionErronea (219) and BD (220)
        /// belong to this group alone.
        /// </summary>
        public static class ParametrosExceptions
        {
            public const int ExcepcionLogica = 200;
            public const int ExcepcionValorRequerido = 201;
            public const int ObjetoEliminado = 202;
            public const int SuccionNoSoportada = 203;
            public const int ReferenciaCompuestaNula = 204;
            public const int EliminacionErronea = 219;
            public const int BD = 220;
        }

        /// <summary>
        /// Códigos de resultado de los componentes de mensajería.
        /// </summary>
        public static class ErroresNegativos
        {
            public const int Exito = 0;
            public const int ErrorInesperado = 121;
            public const int ErrorGenerico = 200;
            public const int ParametroInvalido = 201;
            public const int EntidadYaSiendoGestionada = 202;
            public const int ExecuteSqlNoSoportado = 203;
            public const int ParametrosIncorrectos = 204;
        }

        /// <summary>
        /// 207 and 209 match CODIGO_SENTENCIA_UPDATE and CODIGO_SENTENCIA_DELETE above, and 209
        /// also matches ERR_DELETE_VALIDACION.
        /// </summary>
        public static class ErroresValidacion
        {
            public const int EntidadActualizadaFallida = 207;
            public const int EntidadEliminadaFallida = 209;
        }

        public static class ErroresComunes
        {
            public const int EntidadCondicion = 442;
        }

        /// <summary>
        /// Estructura de la metadata de los canales: EmailMasterId es la empresa cuyos parámetros eligen el canal de correo.
        /// </summary>
        public static class EstructuraMetadataCanal
        {
            /// <summary>
            /// Has the value 0, the same as the success codes, but it identifies a company rather
            /// than a catalog message.
            /// </summary>
            public const int EmailMasterId = 0;
        }
    }
}
