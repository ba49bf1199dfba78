namespace SevenDatos.Constantes
{
    /// <summary>
    /// Códigos de resultado de los procesos del modelo.
    /// </summary>
    public enum EConstantes
    {
        /// <summary>El proceso terminó bien: el código de éxito, 0.</summary>
        Proceso_Correcto = 0
    }
}
