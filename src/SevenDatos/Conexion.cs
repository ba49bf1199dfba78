/*
 * Provider and connection string pair, keyed by Proveedor in SevenAuthEntities.
 */
namespace SevenDatos
{
    public partial class Conexion
    {
        public string Proveedor { get; set; }
        public string ConexionString { get; set; }
    }
}
