// Stand-in for the PSIG ERP's menu handler (setting "ManejadorPsigMenuUsuario"), loaded by name through
// FactoryManejadores: it serves the company's PSIG menus from the PSIGMenuUsuario rows of the system database.
using System.Linq;
using PsigInterfaces;
using SevenDatos;

namespace ManejadoresPsig
{
    public class ManejadorPsigMenuUsuario : IManejadorPsigMenu
    {
        private readonly AmbienteDeEjecucion mAmbiente;

        public ManejadorPsigMenuUsuario(AmbienteDeEjecucion pAmbiente)
        {
            mAmbiente = pAmbiente;
        }

        public ListaPSIGMenu GetListaPSIGMenu(long pIdUsuario, string pTipoMenu, long pIdEmpresa)
        {
            return Lista(pTipoMenu, pIdEmpresa, null);
        }

        public ListaPSIGMenu GetListaPSIGMenu(long pIdUsuario, string pTipoMenu, long pIdEmpresa, long pIdMenus)
        {
            return Lista(pTipoMenu, pIdEmpresa, pIdMenus);
        }

        private ListaPSIGMenu Lista(string pTipoMenu, long pIdEmpresa, long? pIdMenus)
        {
            var vLista = new ListaPSIGMenu();
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(mAmbiente.ConnectionStringSistema))
            {
                var vMenus = vContexto.PSIGMenuUsuario.Where(m => m.TipoMenu == pTipoMenu && (pIdEmpresa == -1 || m.IdEmpresa == pIdEmpresa));
                if (pIdMenus.HasValue)
                    vMenus = vMenus.Where(m => m.IdMenu == pIdMenus || m.IdMenuPadre == pIdMenus);
                foreach (PSIGMenuUsuario vMenu in vMenus.OrderBy(m => m.Orden).ToList())
                {
                    vLista.ListaPSIGMenuItem.Add(new PSIGMenuItem
                    {
                        TipoMenu = vMenu.TipoMenu, IdMenu = vMenu.IdMenu, IdEmpresa = vMenu.IdEmpresa, IdMenuPadre = vMenu.IdMenuPadre,
                        Orden = vMenu.Orden, Data = vMenu.Data, Descripcion = vMenu.Descripcion, PalabrasClaves = vMenu.PalabrasClaves,
                        PsigAccion = vMenu.IdAccionSistema.HasValue ? new PSIGAccion { IdAccion = vMenu.IdAccionSistema.Value } : null
                    });
                }
            }
            return vLista;
        }
    }
}
