using UtilesGenerales.Excepciones;

namespace GenericClases
{
    /// <summary>
    /// Resultado de una operación de negocio: Codigo 0 es correcto.
    /// </summary>
    public class RetornoNegocio
    {
        public int Codigo { get; set; }
        public string Descripcion { get; set; }
        public PsigException ExcepcionPsig { get; set; }
    }
}
