using System;
using System.Collections.Generic;

namespace SevenAuthComponente.TipoRetornoNegocio
{
    /// <summary>
    /// Tipo de retorno de la validación de información
    /// </summary>
    /// <typeparam name="T">Tipo de retorno</typeparam>
    public class Retorno<T>
    {
        /// <summary>
        /// Mensaje de retorno del proceso
        /// </summary>
        public String Mensaje { get; set; }

        /// <summary>
        /// Datos de retorno
        /// </summary>
        public IDictionary<string, string> Diccionario { get; set; }
    }
}
