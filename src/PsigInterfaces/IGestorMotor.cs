using System.Data.Entity;
using GenericClases;

namespace PsigInterfaces
{
    /// <summary>
    /// Manejador del motor de base de datos, cargado por nombre (parámetro LockMotorBD): uno por motor.
    /// </summary>
    public interface IGestorMotor
    {
        /// <summary>
        /// Guarda los cambios del contexto; traduce los errores del motor a PsigException
        /// (312 clave duplicada, 313 fila en uso, 121 concurrencia).
        /// </summary>
        void SaveChanges(DbContext pContexto);

        /// <summary>
        /// Lee y bloquea la fila de T con las claves dadas, dentro de la transacción del llamador.
        /// </summary>
        RetornoNegocio EjecutarSentenciaLock<T>(DbContext pContexto, string[] pNombresClave, object[] pValoresClave, out T pEntidad, int? pIntentos = null, string pExtra = "") where T : class;
    }
}
