using System.Linq;
using SevenDatos;

namespace SevenAuthComponente.PermisosExplotados
{
    /// <summary>
    /// Criterios de un usuario en una empresa ante la ausencia de permiso y ante permisos contradictorios:
    /// los de su EmpresaUsuario, y si no tiene, los de la empresa.
    /// </summary>
    public class PermisosGenerales
    {
        /// <summary>
        /// The user's EmpresaUsuario row in this company decides. The company's own criterion
        /// applies only when the user has no such row.
        /// </summary>
        public bool DameCriterioAusenciaDelUsuario(SevenAuthEntities pCtx, long pIdUsuario, Empresa pEmpresa)
        {
            EmpresaUsuario vEmpresaUsuario = GetEmpresaUsuario(pCtx, pIdUsuario, pEmpresa);
            return vEmpresaUsuario?.CriterioAnteAusencia ?? pEmpresa.CriterioAnteAusencia;
        }

        public bool DameCriterioContradiccionDelUsuario(SevenAuthEntities pCtx, long pIdUsuario, Empresa pEmpresa)
        {
            EmpresaUsuario vEmpresaUsuario = GetEmpresaUsuario(pCtx, pIdUsuario, pEmpresa);
            return vEmpresaUsuario?.CriterioAnteContradiccion ?? pEmpresa.CriterioAnteContradiccion;
        }

        private EmpresaUsuario GetEmpresaUsuario(SevenAuthEntities pCtx, long pIdUsuario, Empresa pEmpresa)
        {
            // If more than one row matches, FirstOrDefault uses whichever row the query returns
            // first.
            return pCtx.EmpresaUsuario.FirstOrDefault(eu => eu.IdEmpresa == pEmpresa.IdEmpresa && eu.IdUsuario == pIdUsuario);
        }
    }
}
