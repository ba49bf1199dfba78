

/*
 * Defines "Entidad", the only update kind `ComponenteServidores.DoUpdate` acts on.
 */
using UtilesGenerales;

namespace SevenAuthComponente
{
    /// <summary>
    /// ConstantesComponenteServidores
    /// </summary>
    public class ConstantesComponenteServidores : ConstantesComponente 
    {
		public const string Entidad = "Entidad";

    }
}
