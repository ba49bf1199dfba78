using System.Collections.Generic;

namespace InterfacesMensajeria
{
    /// <summary>
    /// Implementación de un canal de mensajes (correo, ...), cargada por el nombre guardado en Canal.Implementacion.
    /// </summary>
    public interface IManejadorCanal
    {
        /// <summary>
        /// Nombre de la implementación, para mostrar.
        /// </summary>
        string GetNombreImplementacionMensaje();

        /// <summary>
        /// true si la implementación envía correo electrónico.
        /// </summary>
        bool SoyImplementacionCorreo();

        /// <summary>
        /// Valida los metadatos de un mensaje: Codigo 0 si están completos.
        /// </summary>
        RetManejadorCanal ValidarParametros(List<MetadataCanal> pMetadatos);

        /// <summary>
        /// Envía el mensaje descripto por los metadatos: Codigo 0 si se envió.
        /// </summary>
        RetManejadorCanal EnviarMensaje(List<MetadataCanal> pMetadatos, string pConnectionString, string pFullClassNameMotorBD);
    }
}
