/*
 * Generated message for one channel of one company, where (IdCanal, IdEmpresa) is the required key
 * of its CanalEmpresa; it carries its field values and an optional queue row.
 */
using System;
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class MensajeGenerado
    {
        public MensajeGenerado()
        {
            this.MensajeGeneradoValor = new HashSet<MensajeGeneradoValor>();
        }

        public long IdMensajeGenerado { get; set; }
        public long IdEmpresa { get; set; }
        public long IdCanal { get; set; }
        /// <summary>
        /// FechaHoraEnviados is nullable, so a message may have no send time stored.
        /// </summary>
        public DateTime? FechaHoraEnviados { get; set; }
        public long VersionFila { get; set; }

        public virtual CanalEmpresa CanalEmpresa { get; set; }
        public virtual MensajeGeneradoCola MensajeGeneradoCola { get; set; }
        public virtual ICollection<MensajeGeneradoValor> MensajeGeneradoValor { get; set; }
    }
}
