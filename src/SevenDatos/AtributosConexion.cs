/*
 * Connection attribute definition with a type and an encryption flag; its key IdAtributoConexion
 * is declared explicitly in SevenAuthEntities.
 */
namespace SevenDatos
{
    public partial class AtributosConexion
    {
        public long IdAtributoConexion { get; set; }
        public string Nombre { get; set; }
        public int Tipo { get; set; }
        public bool Encriptado { get; set; }
    }
}
