/*
 * Entity that links a message type to a company, with navigation to both and to its conditions.
 * The constructor starts the condition set empty, so it is never null on new objects.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class TipoMensajeCanal
    {
        public TipoMensajeCanal()
        {
            this.TipoMensajeCanalCondicion = new HashSet<TipoMensajeCanalCondicion>();
        }

        public long IdTipoMensajeCanal { get; set; }
        public long IdTipoMensaje { get; set; }
        public long IdEmpresa { get; set; }

        public virtual TipoMensaje TipoMensaje { get; set; }
        public virtual Empresa Empresa { get; set; }
        public virtual ICollection<TipoMensajeCanalCondicion> TipoMensajeCanalCondicion { get; set; }
    }
}
