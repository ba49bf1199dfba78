/*
 * Entity that holds only the key of a message type.
 */
namespace SevenDatos
{
    public partial class TipoMensaje
    {
        public long IdTipoMensaje { get; set; }
    }
}
