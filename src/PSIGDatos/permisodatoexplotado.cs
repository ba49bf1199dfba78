namespace PSIGDatos
{
    /// <summary>
    /// Permiso explotado de un usuario sobre un dato de una entidad, en la base de datos de la empresa.
    /// </summary>
    public partial class permisodatoexplotado
    {
        public long idpermisodatoexplotado { get; set; }
        public long idusuario { get; set; }
        public string entidadcodigo { get; set; }
        public string accion { get; set; }
        public int indiceaccion { get; set; }
        public string valor { get; set; }
        public bool criterioauthpositivo { get; set; }
        public long versionfila { get; set; }
    }
}
