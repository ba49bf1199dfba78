using System.Resources;

namespace Recursos
{
    /// <summary>
    /// Mensajes de error para el usuario (Recursos\Mensajes.resx, embebido como Recursos.Mensajes.resources).
    /// </summary>
    public class Mensajes
    {
        private static ResourceManager mResourceManager;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (mResourceManager == null)
                {
                    mResourceManager = new ResourceManager("Recursos.Mensajes", typeof(Mensajes).Assembly);
                }
                return mResourceManager;
            }
        }

        public static string Error_Importar
        {
            get { return ResourceManager.GetString("Error_Importar"); }
        }

        public static string Error_EliminarCanal
        {
            get { return ResourceManager.GetString("Error_EliminarCanal"); }
        }

        public static string Error_Usuario_NoExiteONoConfirmado
        {
            get { return ResourceManager.GetString("Error_Usuario_NoExiteONoConfirmado"); }
        }

        public static string Error_Usuario_TokenExpirado
        {
            get { return ResourceManager.GetString("Error_Usuario_TokenExpirado"); }
        }
    }
}
