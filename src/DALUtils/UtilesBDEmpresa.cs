using System.Collections.Generic;
using System.Linq;
using SevenDatos;
using SevenUtilidades;

namespace DALUtils
{
    /// <summary>
    /// Validaciones de las empresas contra las ya dadas de alta.
    /// </summary>
    public static class UtilesBDEmpresa
    {
        /// <summary>
        /// Código de la empresa para el PSIG: cada empresa tiene su propia base de datos, que la identifica.
        /// </summary>
        public static string GetCodigoEmpresa(string pProveedor, string pServidor, string pPuerto, string pBaseDatos, string pUsuario, string pPassword)
        {
            return pBaseDatos;
        }

        /// <summary>
        /// Texto de error si otra empresa (de la misma instalación si pMismaInstalacion) usa el mismo proveedor y los
        /// mismos atributos de conexión del proveedor (tipo 1, sin los encriptados); null si no hay ninguna.
        /// </summary>
        public static string ExisteEmpresaConMismaConexion(Empresa pEmpresa, SevenAuthEntities pContexto, bool pEsAlta, bool pMismaInstalacion)
        {
            var vConexion = AtributosDelProveedor(pEmpresa);
            var vOtras = pContexto.Empresa.Where(e => e.Proveedor == pEmpresa.Proveedor);
            if (!pEsAlta)
            {
                vOtras = vOtras.Where(e => e.IdEmpresa != pEmpresa.IdEmpresa);
            }
            if (pMismaInstalacion)
            {
                vOtras = vOtras.Where(e => e.IdInstalacion == pEmpresa.IdInstalacion);
            }
            foreach (Empresa vOtra in vOtras.ToList())
            {
                if (vConexion.SequenceEqual(AtributosDelProveedor(vOtra), System.StringComparer.OrdinalIgnoreCase))
                {
                    return string.Format(ConstantesEmpresa.GetDescripcion(46), vOtra.Descripcion);
                }
            }
            return null;
        }

        /// <summary>
        /// Los atributos de conexión del proveedor (tipo 1, sin los encriptados) de la empresa, como "id=valor" ordenados.
        /// </summary>
        private static List<string> AtributosDelProveedor(Empresa pEmpresa)
        {
            return pEmpresa.EmpresaAtributosConexion
                .Where(eac => eac.AtributosConexion.Tipo == 1 && !eac.AtributosConexion.Encriptado)
                .Select(eac => eac.IdAtributoConexion + "=" + eac.Valor)
                .OrderBy(v => v).ToList();
        }

        /// <summary>
        /// Texto de error si otra empresa tiene la misma descripción (sin distinguir mayúsculas); null si no hay ninguna.
        /// </summary>
        public static string ExisteEmpresaConMismaDescripcion(Empresa pEmpresa, SevenAuthEntities pContexto, bool pEsAlta)
        {
            var vOtras = pContexto.Empresa.Where(e => e.Descripcion == pEmpresa.Descripcion);
            if (!pEsAlta)
            {
                vOtras = vOtras.Where(e => e.IdEmpresa != pEmpresa.IdEmpresa);
            }
            return vOtras.Any() ? string.Format(ConstantesEmpresa.GetDescripcion(47), pEmpresa.Descripcion) : null;
        }
    }
}
