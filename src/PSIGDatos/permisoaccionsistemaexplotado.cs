namespace PSIGDatos
{
    /// <summary>
    /// Permiso explotado de un usuario sobre una acción del sistema, en la base de datos de la empresa.
    /// </summary>
    public partial class permisoaccionsistemaexplotado
    {
        public long idpermisoaccionsistemaexplotado { get; set; }
        public long idusuario { get; set; }
        public long idaccionsistema { get; set; }
        public string controladorpsig { get; set; }
        public string accionpsig { get; set; }
        public bool criterioauthaccion { get; set; }
        public long versionfila { get; set; }
    }
}
