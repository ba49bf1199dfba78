using SevenDatos;
using SevenUtilidades;
namespace SevenAuthComponente.TipoRetornoNegocio
{
    /// <summary>
    /// Retorno de la autenticación
    /// </summary>
    public class RetornoAutenticacionMVC
    {
        /// <summary>
        /// Determina el éxito de la autenticación
        /// </summary>
        public bool SeLogueo { get; set; }

        /// <summary>
        /// Retorna el mensaje de error
        /// </summary>
        public string MensajeError { get; set; }

        /// <summary>
        /// Código de respuesta
        /// </summary>
        public int Codigo { get; set; }

        /// <summary>
        /// Matriz de Permisos
        /// </summary>
        public int[,] Matriz { get; set; }

        /// <summary>
        /// Datos de la sesión
        /// </summary>
        public Sesion Sesion { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pSelogueo">Determinar si se loguea</param>
        /// <param name="pCodigo">Código de la autenticación</param>
        public RetornoAutenticacionMVC(bool pSelogueo, int pCodigo)
        {
            SeLogueo = pSelogueo;
            Codigo = pCodigo;
            // The message is derived from the code, so both always stay consistent in this
            // overload.
            MensajeError = ConstantesUsuario.GetDescripcion(pCodigo);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pSelogueo">Determinar si se loguea</param>
        /// <param name="pCodigo">Código de la autenticación</param>
        /// <param name="pSesion">Sesión de conexión</param>
        public RetornoAutenticacionMVC(bool pSelogueo, int pCodigo, Sesion pSesion)
        {
            SeLogueo = pSelogueo;
            Codigo = pCodigo;
            MensajeError = ConstantesUsuario.GetDescripcion(pCodigo);
            // Only this overload fills Sesion. The others leave it null, and no constructor sets
            // Matriz, so readers must handle both being null.
            Sesion = pSesion;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pSelogueo">Determinar si se loguea</param>
        /// <param name="pCodigo">Código de la autenticación</param>
        /// <param name="pMensaje">Mensaje de retorno</param>
        public RetornoAutenticacionMVC(bool pSelogueo, int pCodigo, string pMensaje)
        {
            SeLogueo = pSelogueo;
            Codigo = pCodigo;
            // The message is taken as given, not looked up from pCodigo, so MensajeError may not
            // match the text registered for that code.
            MensajeError = pMensaje;
        }
    }
}
