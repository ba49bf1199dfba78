using System;

namespace SevenAuthComponente.ComponenteConstantes
{
    /// <summary>
    /// Type codes shared by conditions and variables, with Fijo as 0.
    /// </summary>
    public class CteTipo
    {
        // tipos de condiciones (CND) y variables (VAR)
        public const Int32 Fijo = 0;
        public const Int32 Funcion = 1;
        public const Int32 Entidad = 2;
        public const Int32 Externo = 3;
    }
}
