/*
 * Per-user parameter value stored with its VigenciaDesde date and linked to its Usuario through
 * IdUsuario.
 */
using System;

namespace SevenDatos
{
    public partial class ConfiguracionUsuario
    {
        public long IdConfiguracionUsuario { get; set; }
        public long IdUsuario { get; set; }
        public string Parametro { get; set; }
        public string ValorParametro { get; set; }
        public DateTime VigenciaDesde { get; set; }

        public virtual Usuario Usuario { get; set; }
    }
}
