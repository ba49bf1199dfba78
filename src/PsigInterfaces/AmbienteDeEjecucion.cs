using SevenDatos;

namespace PsigInterfaces
{
    /// <summary>
    /// Ambiente en que corre un manejador cargado por nombre: la empresa actual y la conexión del sistema,
    /// con las que el manejador llega a la base de datos de la empresa (DALUtils.ConnectionFactory).
    /// </summary>
    public class AmbienteDeEjecucion
    {
        public Empresa Empresa { get; set; }
        public string ConnectionStringSistema { get; set; }
    }
}
