// Stand-in for the PSIG ERP's screen command (Defscom) handler, loaded by name (setting ManejadorDefscom): it serves
// the lists from the Defscom rows of the system database, each with the description of its AccionSistema.
using System.Linq;
using PsigInterfaces;
using SevenDatos;

namespace ManejadoresPsig
{
    public class ManejadorDefscom : IManejadorDefscom
    {
        private readonly AmbienteDeEjecucion mAmbiente;

        public ManejadorDefscom(AmbienteDeEjecucion pAmbienteDeEjecucion)
        {
            mAmbiente = pAmbienteDeEjecucion;
        }

        public ListaDefsCom GetListaDefsCom(long pIdUsuario, long pIdEmpresa, long pIdDefsCom)
        {
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(mAmbiente.ConnectionStringSistema))
            {
                var vCodigo = vContexto.Defscom.Where(d => d.IdDefscom == pIdDefsCom).Select(d => d.Codigo);
                return Lista(vContexto.Defscom.Where(d => vCodigo.Contains(d.Codigo)));
            }
        }

        public ListaDefsCom GetListaDefsCom(long pIdUsuario, long pIdEmpresa)
        {
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(mAmbiente.ConnectionStringSistema))
                return Lista(vContexto.Defscom);
        }

        private static ListaDefsCom Lista(IQueryable<Defscom> pFilas)
        {
            var vLista = new ListaDefsCom();
            vLista.ListaDefscomItem.AddRange(pFilas.OrderBy(d => d.IdDefscom).Select(d => new DefsComItem
            {
                IdDefsCom = d.IdDefscom, Codigo = d.Codigo, EntidadBase = d.EntidadBase, IdAccionSistema = d.IdAccionSistema,
                AccionGeneral = d.AccionGeneral, AccionLinea = d.AccionLinea, AccionMarca = d.AccionMarca, AccionToolBar = d.AccionToolBar,
                AccionPorDefecto = d.AccionPorDefecto, IconoEnLinea = d.IconoEnLinea, NombreAccionSistema = d.AccionSistema.Descripcion
            }).ToList());
            return vLista;
        }
    }
}
