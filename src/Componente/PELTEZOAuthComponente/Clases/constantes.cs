#region Using


#endregion //UsingCodeAreaComponente

namespace SevenAuthComponente
{
    /// <summary>
    /// Clase de Constantes para el Componente
    /// </summary>
    public class ConstantesComponente
    {
        /// <summary>
        /// Codes passed as the last argument of PeltezoException. The base entity class uses 200
        /// when it cannot create the context.
        /// </summary>
        public const int CodigoExcepcionConcurrencia = 121;
        public const int CodigoExcepcionGenerica = 200;
        public const int CodigoExcepcionOperacionInvalida = 201;
        public const int CodigoExcepcionObjetoYaClaseaso = 202;
        public const int CodigoExcepcionMetodoNoValido = 203;
        public const int CodigoExcepcionParametroNulo = 204;
    }

    /// <summary>
    /// Códigos de los mensajes (Constantes.GetDescripcion) de los componentes
    /// </summary>
    public static class ConstantesComponentes
    {
        /// <summary>
        /// Message codes looked up through Constantes.GetDescripcion.
        /// </summary>
        public const int ErrorAlInsertarElItem = 208;
        public const int ErrorAlBorrarElItem = 209;
        public const int ErrorAlGuardarDatos = 230;
    }
}
