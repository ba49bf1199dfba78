namespace InterfacesMensajeria
{
    /// <summary>
    /// Un dato de un mensaje: fijo del canal (servidor, usuario, ...) o variable del mensaje (destinatario, asunto, ...).
    /// </summary>
    public class MetadataCanal
    {
        public long IdCanalMetadata { get; set; }
        public string CampoCod { get; set; }
        public string Texto { get; set; }
        public string Formato { get; set; }
        public string Tipo { get; set; }
        public bool Encriptado { get; set; }
        public int? MinOccurs { get; set; }
        public int? MaxOccurs { get; set; }
        public int MetadataType { get; set; }
        public string Valor { get; set; }
        public long IdArchivo { get; set; }
        public string NombreArchivo { get; set; }
        public string ContentType { get; set; }
        public byte[] ValorArchivo { get; set; }
    }

    /// <summary>
    /// Resultado de una operación de un canal: Codigo 0 es correcto.
    /// </summary>
    public class RetManejadorCanal
    {
        public int Codigo { get; set; }
        public string Descripcion { get; set; }
    }
}
