/*
 * Icon stored per company and Funcionalidad; its key IdIcono is declared explicitly in
 * SevenAuthEntities.
 */
namespace SevenDatos
{
    public partial class Iconos
    {
        public long IdIcono { get; set; }
        public long IdEmpresa { get; set; }
        public string Funcionalidad { get; set; }
        public string Descripcion { get; set; }
        public string Imagen { get; set; }
    }
}
