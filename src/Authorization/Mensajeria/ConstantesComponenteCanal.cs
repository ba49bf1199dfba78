/*
 * String constants for the channel component: the entity name and three operation names for
 * adding, modifying and deleting channel metadata.
 */
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using SevenDatos;

namespace SevenAuthComponente.Mensajeria
{
    public class ConstantesComponenteCanal : ConstantesComponente
    {
        public const string Entidad = "Entidad";
        public const string AgregarCanalMetadata = "AgregarCanalMetadata";
        public const string ModificarCanalMetadata = "ModificarCanalMetadata";
        public const string EliminiarCanalMetadata = "EliminarCanalMetadata";
    }
}
