using System.Linq;
using SevenDatos;

namespace SevenAuthComponente.Mensajes
{
    /// <summary>
    /// Componente de los mensajes que genera el PSIG (MensajeGeneradoPsig).
    /// </summary>
    public class ComponenteMensajeGeneradoPsig : EntidadesBase<MensajeGeneradoPsig>
    {
        public ComponenteMensajeGeneradoPsig(string pConnectionString)
            : base(pConnectionString)
        {
        }

        /// <summary>
        /// Los mensajes generados en la sesión pIdSesion.
        /// </summary>
        public IQueryable<MensajeGeneradoPsig> GetMensajesGeneradosPsigSesion(long pIdSesion)
        {
            return mContexto.MensajeGeneradoPsig.Where(m => m.IdSesion == pIdSesion);
        }
    }
}
