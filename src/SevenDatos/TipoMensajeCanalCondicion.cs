/*
 * A condition attached to a message type per channel row, keyed by IdTipoMensajeCanal and
 * IdCondicion. Its values start as an empty set from the constructor.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class TipoMensajeCanalCondicion
    {
        public TipoMensajeCanalCondicion()
        {
            this.TipoMensajeCanalCondicionValor = new HashSet<TipoMensajeCanalCondicionValor>();
        }

        public long IdTipoMensajeCanalCondicion { get; set; }
        public long IdTipoMensajeCanal { get; set; }
        public long IdCondicion { get; set; }

        public virtual Condicion Condicion { get; set; }
        public virtual ICollection<TipoMensajeCanalCondicionValor> TipoMensajeCanalCondicionValor { get; set; }
    }
}
