/*
 * Single-column row whose Entidad string is also its key.
 */
namespace SevenDatos
{
    public partial class EntidadPsig
    {
        public string Entidad { get; set; }
    }
}
