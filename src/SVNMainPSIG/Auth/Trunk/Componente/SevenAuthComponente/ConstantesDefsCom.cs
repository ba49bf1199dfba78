/*
 * Declares the Entidad key that DoUpdate in ComponenteDefsCom switches on.
 */
namespace SevenAuthComponente
{
    public class ConstantesDefsCom : ConstantesComponente
    {
        public const string Entidad = "Entidad";
    }
}
