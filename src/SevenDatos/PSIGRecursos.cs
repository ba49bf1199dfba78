/*
 * Resource of a company keyed by IdPSIGRecurso, with its bytes in Dato and a nullable LargoArchivo
 * length.
 */
namespace SevenDatos
{
    public partial class PSIGRecursos
    {
        public long IdPSIGRecurso { get; set; }
        public long IdEmpresa { get; set; }
        public string Tipo { get; set; }
        public string Recurso { get; set; }
        public string Descripcion { get; set; }
        public long? LargoArchivo { get; set; }
        public byte[] Dato { get; set; }
    }
}
