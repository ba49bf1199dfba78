using System;
using System.Collections.Generic;
using System.Linq;

namespace UtilesGenerales
{
    public static class UtilesGral
    {
        /// <summary>
        /// Crea una instancia de la clase nombrada como "Espacio.Clase, Ensamblado".
        /// </summary>
        public static object CreateInstance(string pFullClassName)
        {
            Type vTipo = Type.GetType(pFullClassName.Trim(), true);
            return Activator.CreateInstance(vTipo);
        }

        public static bool ExistenErroresDeValidacion(List<Tuple<string, Exception>> pValidaciones)
        {
            return pValidaciones != null && pValidaciones.Count > 0;
        }

        public static string GetMensajeValidacion(List<Tuple<string, Exception>> pValidaciones)
        {
            return pValidaciones.Aggregate(String.Empty, (vAcumulado, vItem) => ConcatWithSeparator(vAcumulado, Environment.NewLine, vItem.Item1));
        }

        public static string ConcatWithSeparator(string pAcumulado, string pSeparador, string pItem)
        {
            return String.IsNullOrEmpty(pAcumulado) ? pItem : pAcumulado + pSeparador + pItem;
        }
    }
}
