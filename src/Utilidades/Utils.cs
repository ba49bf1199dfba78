using System;
using System.Diagnostics;

namespace Utilidades
{
    /// <summary>
    /// Trazas de los procesos largos.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Escribe la excepción en la traza; pArchivo es el patrón del archivo de traza, {0} la fecha.
        /// </summary>
        public static void Tracear(string pArchivo, Exception pExcepcion)
        {
            Tracear(pArchivo, pExcepcion.ToString());
        }

        /// <summary>
        /// Escribe el texto en la traza, en la categoría del archivo de traza del día.
        /// </summary>
        public static void Tracear(string pArchivo, string pTexto)
        {
            Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + pTexto, string.Format(pArchivo, DateTime.Now.ToString("yyyyMMdd")));
        }
    }
}
