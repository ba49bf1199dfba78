namespace SevenDatos
{
    public partial class Usuario
    {
        public long IdUsuario { get; set; }
        public string UsuarioPsig { get; set; }
        public string Nombre { get; set; }
        public string Apellido { get; set; }
    }
}
