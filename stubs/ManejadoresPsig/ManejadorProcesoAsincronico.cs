// Stand-in for the PSIG ERP's asynchronous process queue handlers (settings "ManejadorEstandar" and
// "ManejadorNoEstandar"), loaded by name through FactoryManejadores: it reads and deletes the rows (fila, proceso) of
// the queue table named by the caller, in the company's database (DALUtils.ConnectionFactory, tables in PsigEmpresa.sql).
using System.Data.Entity;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using DALUtils;
using PsigInterfaces;
using UtilesGenerales;
using UtilesGenerales.Excepciones;

namespace ManejadoresPsig
{
    public class ManejadorProcesoAsincronico : IManejadorProcesoAsincronico
    {
        private readonly AmbienteDeEjecucion mAmbiente;

        public ManejadorProcesoAsincronico(AmbienteDeEjecucion pAmbiente)
        {
            mAmbiente = pAmbiente;
        }

        public ListaColaProcesoAsincronico GetCola(string pNombreTabla)
        {
            var vLista = new ListaColaProcesoAsincronico();
            using (DbContext vContexto = new ConnectionFactory(mAmbiente.ConnectionStringSistema).GetContext(mAmbiente.Empresa))
                vLista.ListaCola.AddRange(vContexto.Database.SqlQuery<ColaProcesoAsincronico>("SELECT fila AS Fila, proceso AS Proceso FROM [" + pNombreTabla + "] ORDER BY fila").ToList());
            return vLista;
        }

        public void Delete(string pNombreTabla, int pFila, int? pIntentos)
        {
            using (DbContext vContexto = new ConnectionFactory(mAmbiente.ConnectionStringSistema).GetContext(mAmbiente.Empresa))
            {
                for (int vIntento = 1; ; vIntento++)
                {
                    try
                    {
                        if (vContexto.Database.ExecuteSqlCommand("DELETE FROM [" + pNombreTabla + "] WHERE fila = @p0", pFila) == 0)
                            throw new PsigException(Constantes.GetDescripcion(122), 122);
                        return;
                    }
                    catch (SQLiteException ex) when (ex.ResultCode == SQLiteErrorCode.Busy && vIntento < (pIntentos ?? 1))
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }
    }
}
