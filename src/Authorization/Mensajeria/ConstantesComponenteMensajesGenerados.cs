/*
 * Holds the entity name that EnviarTodosMensajes passes to Update.
 */
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using SevenDatos;

namespace SevenAuthComponente.Mensajeria
{
    public class ConstantesComponenteMensajesGenerados : ConstantesComponente
    {
        public const string Entidad = "Entidad";
    }
}
