#region Using


#endregion //UsingCodeAreaComponente

namespace SevenAuthComponente
{
    /// <summary>
    /// Clase de Constantes para el Componente
    /// </summary>
    public class ConstantesComponente
    {

    }
}
