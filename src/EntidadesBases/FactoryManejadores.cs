using System;
using PsigInterfaces;

namespace EntidadesBases
{
    /// <summary>
    /// Crea los manejadores que se cargan por nombre ("Espacio.Clase, Ensamblado"): los que leen el PSIG de la empresa.
    /// </summary>
    public static class FactoryManejadores
    {
        /// <summary>
        /// Instancia de la clase pClassName; con pConAmbiente la construye con el ambiente (constructor que recibe
        /// AmbienteDeEjecucion), si no con su constructor sin parámetros.
        /// </summary>
        public static object GetManejador(AmbienteDeEjecucion pAmbienteDeEjecucion, string pClassName, bool pConAmbiente)
        {
            Type vTipo = Type.GetType(pClassName, true);
            return pConAmbiente ? Activator.CreateInstance(vTipo, pAmbienteDeEjecucion) : Activator.CreateInstance(vTipo);
        }
    }
}
