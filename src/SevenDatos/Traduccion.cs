/*
 * A translated Descripcion for a Codigo in one Cultura, grouped by TipoTraduccion.
 */
namespace SevenDatos
{
    public partial class Traduccion
    {
        public long IdTraduccion { get; set; }
        public string Codigo { get; set; }
        public string Cultura { get; set; }
        public string Descripcion { get; set; }
        public string TipoTraduccion { get; set; }
    }
}
