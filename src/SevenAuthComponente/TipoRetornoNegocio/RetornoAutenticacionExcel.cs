using System.Collections.Generic;
namespace SevenAuthComponente.TipoRetornoNegocio
{
    /// <summary>
    /// Retorno de la autenticación para acceder a Excel
    /// </summary>
    public class RetornoAutenticacionExcel
    {
        /// <summary>
        /// Id de usuario
        /// </summary>
        public long IdUsuario { get; set; }
        
        /// <summary>
        /// Código de la respuesta
        /// </summary>
        public bool Codigo { get; set; }
        
        /// <summary>
        /// Lista de empresas que tiene asociado el usuario y que puede acceder de
        /// la tecnología mediante Excel.
        /// </summary>
        public List<EmpresaExcel> ListaEmpresas { get; set; }

        /// <summary>
        /// Constructor del Retorno de autenticación para Excel
        /// </summary>
        public RetornoAutenticacionExcel()
        {
            // Starts empty rather than null, so callers can add companies directly, and a user
            // with no companies comes back with an empty list. The public setter can still replace
            // it with null.
            ListaEmpresas = new List<EmpresaExcel>();
        }
    }

    /// <summary>
    /// Información de retorno para sólos las Empreas
    /// </summary>
    public class RetornoEmpresasExcel
    {
        /// <summary>
        /// Id de usuario
        /// </summary>
        public long IdUsuario { get; set; }

        /// <summary>
        /// Lista de empresas que tiene asociado el usuario y que puede acceder de
        /// la tecnología mediante Excel.
        /// </summary>
        public List<EmpresaExcel> ListaEmpresas { get; set; }

        /// <summary>
        /// Constructor del Retorno de empresas para Excel
        /// </summary>
        public RetornoEmpresasExcel()
        {
            // Same rule as the authentication return: an empty list, never null, right after
            // construction.
            ListaEmpresas = new List<EmpresaExcel>();
        }
    }

    /// <summary>
    /// Empresa con los datos de conexión
    /// </summary>
    public class EmpresaExcel
    {
        /// <summary>
        /// Id de la empresa a la que puede acceder el usuari
        /// </summary>
        public long IdEmpresa { get; set; }

        /// <summary>
        /// Descripción de la empresa.
        /// </summary>
        public string Descripcion { get; set; }

        /// <summary>
        /// Lista con los datos de conexión.
        /// </summary>
        public List<System.Tuple<string, string>> AtributosConexion { get; set; }

        public EmpresaExcel()
        {
            // Each entry is a pair of strings. It starts empty so companies without connection
            // data still expose a list.
            AtributosConexion = new List<System.Tuple<string, string>>();
        }
    }
}
