/*
 * One Variable/Valor pair that belongs to a condition row through IdTipoMensajeCanalCondicion.
 */
namespace SevenDatos
{
    public partial class TipoMensajeCanalCondicionValor
    {
        public long IdTipoMensajeCanalCondicionValor { get; set; }
        public long IdTipoMensajeCanalCondicion { get; set; }
        public string Variable { get; set; }
        public string Valor { get; set; }
    }
}
