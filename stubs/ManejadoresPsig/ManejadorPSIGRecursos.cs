// Stand-in for the PSIG ERP's resource handler (setting "ManejadorPSIGRecursos"), loaded by name through
// FactoryManejadores: it serves the company's PSIG resources from the PSIGRecursos rows of the system database.
using System.Linq;
using PsigInterfaces;
using SevenDatos;

namespace ManejadoresPsig
{
    public class ManejadorPSIGRecursos : IManejadorPSIGRecursos
    {
        private readonly AmbienteDeEjecucion mAmbiente;

        public ManejadorPSIGRecursos(AmbienteDeEjecucion pAmbiente)
        {
            mAmbiente = pAmbiente;
        }

        public PSIGListaPSIGRecursos GetPSIGListaPSIGRecursos(long pIdEmpresa)
        {
            var vLista = new PSIGListaPSIGRecursos();
            using (var vContexto = SevenAuthEntities.GetSevenAuthEntities(mAmbiente.ConnectionStringSistema))
            {
                foreach (PSIGRecursos vRecurso in vContexto.PSIGRecursos.Where(r => pIdEmpresa == -1 || r.IdEmpresa == pIdEmpresa).OrderBy(r => r.IdPSIGRecurso).ToList())
                {
                    vLista.ListaPSIGRecursos.Add(new DatoRecurso
                    {
                        IdPsigRecurso = vRecurso.IdPSIGRecurso, IdEmpresa = vRecurso.IdEmpresa, Tipo = vRecurso.Tipo, Recurso = vRecurso.Recurso,
                        Descripcion = vRecurso.Descripcion, LargoArchivo = vRecurso.LargoArchivo ?? 0, Dato = vRecurso.Dato
                    });
                }
            }
            return vLista;
        }
    }
}
