/*
 * Numbers the possible results of an authentication attempt as Int32 codes, with 0 for success and
 * 1 to 6 for the failure kinds.
 */
using System;
using UtilesGenerales;

namespace SevenAuthComponente.ComponenteConstantes
{
    public class CteAutenticarPsig
    {
        public const Int32 Exito = 0;
     public const Int32 UsuarioNoValido = 1;
        public const Int32 LimiteConexiones = 2;
        public const Int32 UsuarioBloqueado = 3;
        public const Int32 UsuarioNoActivado = 4;
        public const Int32 ErrorEnBD = 5;
        public const Int32 ContraseñaExpirada = 6;
    }
}
