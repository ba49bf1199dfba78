using System;
using System.Collections.Generic;
using SevenDatos;
using SevenUtilidades;

namespace SevenAuthComponente.TipoRetornoNegocio
{
    /// <summary>
    /// Respuesta de autenticación
    /// </summary>
    public class RetornoAutenticacion
    {
        /// <summary>
        /// Id del usuario
        /// </summary>
        public long IdUsuario { get; set; }

        /// <summary>
        /// Cultura del usuario
        /// </summary>
        public string Cultura { get; set; }

        /// <summary>
        /// Determinal si se ha podido loguear
        /// </summary>
        public bool SeLogueo { get; set; }

        /// <summary>
        /// Código del mensaje de retorno
        /// </summary>
        public int Codigo { get; set; }

        /// <summary>
        /// Id del proceso
        /// </summary>
        public string IdProceso { get; set; }

        /// <summary>
        /// Id de la sesión
        /// </summary>
        public long IdSesion { get; set; }

        /// <summary>
        /// Sesión de la autenticación
        /// </summary>
        public Sesion Sesion { get; set; }

        /// <summary>
        /// Lista de empresas a la que tiene acceso
        /// </summary>
        public List<Tuple<long, string>> ListaEmpresas { get; set; }

        /// <summary>
        /// Determina al Presentación que debe cambiar la matriz con los perfiles
        /// </summary>
        public bool CambiarMatriz { get; set; }

        /// <summary>
        /// Retorno la matriz con los permisos del perfil.
        /// </summary>
        public int[,] Matriz { get; set; }

        /// <summary>
        /// Mensaje a enviar al presentación
        /// </summary>
        public string Mensaje { get; set; }

        /// <summary>
        /// Id del usuario con el que se conecta al PSIG
        /// </summary>
        public string UsuarioPsig { get; set; }

        /// <summary>
        /// Perfil del Usuario. Esto lo uso para identificar si se conecto
        /// con el Usuario.
        /// </summary>
        public int Rol { get; set; }

        /// <summary>
        /// Starts with an empty company list and CambiarMatriz false, so callers can add companies
        /// without a null check. Sesion, Matriz and the strings stay null until they are set.
        /// </summary>
        public RetornoAutenticacion()
        {
            ListaEmpresas = new List<Tuple<long, string>>();
            CambiarMatriz = false;
        }

        /// <summary>
        /// Códigos que se devuelven en Codigo (los mismos que devuelve el login: 0 correcto, 5 no existe, ConstantesUsuario.EConstantes)
        /// </summary>
        public static class CodigoMesaje
        {
            /// <summary>
            /// Success is 0, the same value as EConstantes.Proceso_Correcto. The values are not
            /// contiguous, so compare Codigo against these names, not against ranges.
            /// </summary>
            public const int LOGUDEADO = 0;
            public const int ERROR = 1;
            public const int INACTIVO = 2;
            public const int NOEXISTE = 5;
            public const int INCORRECTO = 6;
            public const int BLOQUEADO = 7;
            public const int MODIFICARCONTRASEÑA = 18;
        }
}
}
