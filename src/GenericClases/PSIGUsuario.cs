namespace GenericClases
{
    /// <summary>
    /// Los datos de un usuario que ve y modifica el cliente PSIG.
    /// </summary>
    public class PSIGUsuario
    {
        public string Email { get; set; }
        public string Nombre { get; set; }
        public string Apellido { get; set; }
        public string UsuarioPsig { get; set; }
        public string Cultura { get; set; }
        public string Tema { get; set; }
        public short RolAdministracion { get; set; }
    }

    /// <summary>
    /// Una empresa de un usuario, como la lista el cliente PSIG.
    /// </summary>
    public class PSIGEmpresa
    {
        public long IdEmpresa { get; set; }
        public string Descripcion { get; set; }
        public string NombreBiblioteca { get; set; }
        public long IdInstalacion { get; set; }
    }
}
