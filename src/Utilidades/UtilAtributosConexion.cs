using System;
using System.Linq;
using SevenDatos;

namespace Utilidades.Constantes
{
    /// <summary>
    /// Lectura y alta de los atributos de conexión de una empresa (EmpresaAtributosConexion), por el nombre del atributo.
    /// Tipo 1: atributos del proveedor (user id, password, Database, ...); tipo 2: variables del PSIG (Instancia, BaseDatos, Servidor, ...).
    /// </summary>
    public static class UtilAtributosConexion
    {
        private const string cProveedorSQLServer = "System.Data.SqlClient";
        private const string cProveedorOracle = "Oracle.ManagedDataAccess.Client";

        /// <summary>
        /// Valor del atributo de conexión de nombre pNombre de la empresa (sin distinguir mayúsculas), o null si no lo tiene.
        /// </summary>
        public static string GetUnValorEmpresaAtributoConexion(Empresa pEmpresa, string pNombre)
        {
            return pEmpresa.EmpresaAtributosConexion
                .Where(eac => string.Equals(eac.AtributosConexion.Nombre, pNombre, StringComparison.OrdinalIgnoreCase))
                .Select(eac => eac.Valor)
                .FirstOrDefault();
        }

        /// <summary>
        /// Servidor de la base de datos con su puerto (SQL Server: servidor,puerto; el resto: servidor:puerto),
        /// del atributo del proveedor: data source (SQL Server, Oracle) o server.
        /// </summary>
        public static string GetServidorAtributosConexion(Empresa pEmpresa)
        {
            string vNombre = pEmpresa.Proveedor == cProveedorSQLServer || pEmpresa.Proveedor == cProveedorOracle ? "data source" : "server";
            return GetUnValorEmpresaAtributoConexion(pEmpresa, vNombre);
        }

        /// <summary>
        /// Servidor de la base de datos sin el puerto.
        /// </summary>
        public static string GetServidorBDSinPuerto(Empresa pEmpresa)
        {
            return QuitarPuerto(GetServidorAtributosConexion(pEmpresa));
        }

        /// <summary>
        /// Puerto que trae el servidor (SQL Server: tras la coma; el resto: tras los dos puntos); vacío si no trae.
        /// </summary>
        public static string GetPuertoAtributosConexion(string pProveedor, string pServidor)
        {
            char vSeparador = pProveedor == cProveedorSQLServer ? ',' : ':';
            int vPosicion = pServidor.IndexOf(vSeparador);
            return vPosicion < 0 ? string.Empty : pServidor.Substring(vPosicion + 1).Trim();
        }

        /// <summary>
        /// Atributo Servidor del dblink; en Oracle, sólo el nombre del servidor.
        /// </summary>
        public static string GetServidorDblinkAtributosConexion(Empresa pEmpresa)
        {
            string vServidor = GetUnValorEmpresaAtributoConexion(pEmpresa, "Servidor");
            return pEmpresa.Proveedor == cProveedorOracle ? QuitarPuerto(vServidor) : vServidor;
        }

        /// <summary>
        /// Puerto del atributo Servidor del dblink en Oracle; vacío para el resto de los motores.
        /// </summary>
        public static string GetPuertoDblinkAtributosConexion(Empresa pEmpresa)
        {
            return pEmpresa.Proveedor == cProveedorOracle
                ? GetPuertoAtributosConexion(pEmpresa.Proveedor, GetUnValorEmpresaAtributoConexion(pEmpresa, "Servidor"))
                : string.Empty;
        }

        /// <summary>
        /// Atributo Servidor del dblink sin el puerto.
        /// </summary>
        public static string GetServidorDblinkSinPuertoAtributosConexion(Empresa pEmpresa)
        {
            return QuitarPuerto(GetUnValorEmpresaAtributoConexion(pEmpresa, "Servidor"));
        }

        /// <summary>
        /// Agrega a la empresa las variables del PSIG (atributos de tipo 2 del catálogo de pContexto).
        /// </summary>
        public static void AltaVariablesPsig(Empresa pEmpresa, string pProveedor, string pServidor, string pPuerto, string pBaseDatos,
            string pServidorDblink, string pMotor, string pCodigoEmpresa, string pVersion, string pPuertoDblink,
            string pDllCliente, string pAdministradorDblink, SevenAuthEntities pContexto)
        {
            string vSeparador = pProveedor == cProveedorSQLServer ? "," : ":";
            var vValores = new[]
            {
                Tuple.Create("Instancia", pServidor + vSeparador + pPuerto),
                Tuple.Create("BaseDatos", pBaseDatos),
                Tuple.Create("Servidor", string.IsNullOrEmpty(pPuertoDblink) ? pServidorDblink : pServidorDblink + ":" + pPuertoDblink),
                Tuple.Create("MOTOR_PSIG", pMotor),
                Tuple.Create("CODIGO_EMPRESA", pCodigoEmpresa),
                Tuple.Create("VERSION_PSIG", pVersion),
                Tuple.Create("DLLS_CLIENTE", pDllCliente),
                Tuple.Create("AdministradorDblink", pAdministradorDblink)
            };
            foreach (AtributosConexion vAtributo in pContexto.AtributosConexion.Where(a => a.Tipo == 2).ToList())
            {
                var vValor = vValores.FirstOrDefault(v => string.Equals(v.Item1, vAtributo.Nombre, StringComparison.OrdinalIgnoreCase));
                if (vValor != null)
                {
                    pEmpresa.EmpresaAtributosConexion.Add(new EmpresaAtributosConexion
                    {
                        Empresa = pEmpresa,
                        AtributosConexion = vAtributo,
                        IdAtributoConexion = vAtributo.IdAtributoConexion,
                        Valor = vValor.Item2
                    });
                }
            }
        }

        private static string QuitarPuerto(string pServidor)
        {
            return pServidor.Split(',', ':')[0].Trim();
        }
    }
}
