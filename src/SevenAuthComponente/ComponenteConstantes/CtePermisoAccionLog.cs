/*
 * Defines Int32 codes 1 to 5 for permission action log entries; none uses 0, so 0 matches no
 * action.
 */
using System;

namespace SevenAuthComponente.ComponenteConstantes
{
    public class CtePermisoAccionLog
    {
        public const Int32 AltaRegistro = 1;
        public const Int32 BajaRegistro = 2;
        public const Int32 BajaUsuario = 3;
        public const Int32 BajaAccionEntidadConPesosTodos = 4;
        public const Int32 BajaAccionEntidadSinPesosTodos = 5;
    }
}
