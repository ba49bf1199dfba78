using System;

namespace SevenDatos
{
    /// <summary>
    /// Operaciones comunes a las entidades del modelo.
    /// </summary>
    public static class EntidadExtensiones
    {
        /// <summary>
        /// Indica si las dos entidades están en la misma versión de fila (control de concurrencia optimista).
        /// </summary>
        public static bool EqualsVersionFila<T>(this T pEntidad, T pOtra) where T : class
        {
            var vPropiedad = pEntidad.GetType().GetProperty("VersionFila");
            return Equals(vPropiedad.GetValue(pEntidad), vPropiedad.GetValue(pOtra));
        }
    }
}
