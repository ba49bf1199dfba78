using System;
using System.Collections.Generic;
using System.Reflection;

namespace SevenAuthComponente
{
    /// <summary>
    /// Comparador de igualdad que compara dos objetos por el valor de una de sus propiedades públicas
    /// </summary>
    /// <typeparam name="T">Tipo de los objetos que se comparan</typeparam>
    public class PropertyComparer<T> : IEqualityComparer<T>
    {
        private PropertyInfo _PropertyInfo;

        /// <summary>
        /// Constructor de la clase
        /// </summary>
        /// <param name="propertyName">Nombre de la propiedad por la que se compara</param>
        public PropertyComparer(string propertyName)
        {
            // The property is looked up once here so each comparison only reads its value.
            _PropertyInfo = typeof(T).GetProperty(propertyName, BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public);
            if (_PropertyInfo == null)
            {
                // An unknown name fails at construction rather than on the first comparison.
                throw new ArgumentException(string.Format("{0} \r\n\t\tis not a property of type {1}.", propertyName, typeof(T)));
            }
        }

        /// <summary>
        /// Indica si los dos objetos tienen el mismo valor en la propiedad
        /// </summary>
        /// <param name="x">Primer objeto</param>
        /// <param name="y">Segundo objeto</param>
        /// <returns>True si los valores de la propiedad son iguales</returns>
        public bool Equals(T x, T y)
        {
            object valorX = _PropertyInfo.GetValue(x, null);
            object valorY = _PropertyInfo.GetValue(y, null);
            // Two null values count as equal; a null and a non-null value never do.
            if (valorX == null)
            {
                return valorY == null;
            }
            // Uses the value's own Equals, so boxed numbers compare by value: two properties both
            // holding 5L are equal.
            return valorX.Equals(valorY);
        }

        /// <summary>
        /// Devuelve el código hash del valor de la propiedad
        /// </summary>
        /// <param name="obj">Objeto del que se obtiene el código hash</param>
        /// <returns>Código hash del valor de la propiedad, 0 si es null</returns>
        public int GetHashCode(T obj)
        {
            object valor = _PropertyInfo.GetValue(obj, null);
            if (valor == null)
            {
                // Null maps to 0 so that values Equals treats as equal also share a hash code.
                return 0;
            }
            return valor.GetHashCode();
        }
    }
}
