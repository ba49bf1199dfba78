/*
 * Holds the entity name constant for the channel metadata component.
 */
using UtilesGenerales;
using UtilesGenerales.Excepciones;
using SevenDatos;

namespace SevenAuthComponente.Mensajeria
{
    public class ConstantesComponenteCanalMetadata : ConstantesComponente
    {
        public const string Entidad = "Entidad";
    }
}
