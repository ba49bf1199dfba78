/*
 * Condition row holding a code, keyed by IdCondicion.
 */
namespace SevenDatos
{
    public partial class Condicion
    {
        public long IdCondicion { get; set; }
        public string Codigo { get; set; }
    }
}
