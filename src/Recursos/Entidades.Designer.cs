using System.Resources;

namespace Recursos
{
    /// <summary>
    /// Textos de las entidades: títulos, correos y validaciones (Recursos\Entidades.resx, embebido como Recursos.Entidades.resources).
    /// </summary>
    public class Entidades
    {
        private static ResourceManager mResourceManager;

        public static ResourceManager ResourceManager
        {
            get
            {
                if (mResourceManager == null)
                {
                    mResourceManager = new ResourceManager("Recursos.Entidades", typeof(Entidades).Assembly);
                }
                return mResourceManager;
            }
        }

        public static string XMLPM_NombreEmpresa_Display
        {
            get { return ResourceManager.GetString("XMLPM_NombreEmpresa_Display"); }
        }

        public static string XMLPM_CantidadSesionesActivas_Display
        {
            get { return ResourceManager.GetString("XMLPM_CantidadSesionesActivas_Display"); }
        }

        public static string CodigoDescripcion_Codigo_Display
        {
            get { return ResourceManager.GetString("CodigoDescripcion_Codigo_Display"); }
        }

        public static string CodigoDescripcion_Descripcion_Display
        {
            get { return ResourceManager.GetString("CodigoDescripcion_Descripcion_Display"); }
        }

        public static string CodigoDescripcion_Rubro_Display
        {
            get { return ResourceManager.GetString("CodigoDescripcion_Rubro_Display"); }
        }

        public static string XMLPM_ModuloCdir_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloCdir_Display"); }
        }

        public static string XMLPM_ModuloEstud_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloEstud_Display"); }
        }

        public static string XMLPM_ModuloSbs_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloSbs_Display"); }
        }

        public static string XMLPM_ModuloCont2_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloCont2_Display"); }
        }

        public static string XMLPM_ModuloTradu_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloTradu_Display"); }
        }

        public static string XMLPM_ModuloFinan_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloFinan_Display"); }
        }

        public static string XMLPM_ModuloDocum_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloDocum_Display"); }
        }

        public static string XMLPM_ModuloDemo_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloDemo_Display"); }
        }

        public static string XMLPM_ModuloStockf_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloStockf_Display"); }
        }

        public static string XMLPM_ModuloStockv_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloStockv_Display"); }
        }

        public static string XMLPM_ModuloFactu_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloFactu_Display"); }
        }

        public static string XMLPM_ModuloChequ_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloChequ_Display"); }
        }

        public static string XMLPM_ModuloAfijo_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloAfijo_Display"); }
        }

        public static string XMLPM_ModuloCaja_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloCaja_Display"); }
        }

        public static string XMLPM_ModuloCpres_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloCpres_Display"); }
        }

        public static string XMLPM_ModuloConc_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloConc_Display"); }
        }

        public static string XMLPM_ModuloPp_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloPp_Display"); }
        }

        public static string XMLPM_ModuloAjinf_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloAjinf_Display"); }
        }

        public static string XMLPM_ModuloCtlm_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloCtlm_Display"); }
        }

        public static string XMLPM_ModuloMestop_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloMestop_Display"); }
        }

        public static string XMLPM_ModuloMedPag_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloMedPag_Display"); }
        }

        public static string XMLPM_ModuloVistaCont_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloVistaCont_Display"); }
        }

        public static string XMLPM_ModuloVistaStock_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloVistaStock_Display"); }
        }

        public static string XMLPM_ModuloRed_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloRed_Display"); }
        }

        public static string XMLPM_ModuloCuser_Display
        {
            get { return ResourceManager.GetString("XMLPM_ModuloCuser_Display"); }
        }

        public static string EmailActivacionSubject
        {
            get { return ResourceManager.GetString("EmailActivacionSubject"); }
        }

        public static string EmailActivacionBody
        {
            get { return ResourceManager.GetString("EmailActivacionBody"); }
        }

        public static string EmailActivacionBodySinLink
        {
            get { return ResourceManager.GetString("EmailActivacionBodySinLink"); }
        }

        public static string EmailNotificacionSubject
        {
            get { return ResourceManager.GetString("EmailNotificacionSubject"); }
        }

        public static string EmailNotificacionBody
        {
            get { return ResourceManager.GetString("EmailNotificacionBody"); }
        }

        public static string EmailNotificacionBodySinUrl
        {
            get { return ResourceManager.GetString("EmailNotificacionBodySinUrl"); }
        }

        public static string EmailRecuperarContraseñaSubject
        {
            get { return ResourceManager.GetString("EmailRecuperarContraseñaSubject"); }
        }

        public static string MailRecuperarContraseñaBody
        {
            get { return ResourceManager.GetString("MailRecuperarContraseñaBody"); }
        }

        public static string MailRecuperarContraseñaBodySinURL
        {
            get { return ResourceManager.GetString("MailRecuperarContraseñaBodySinURL"); }
        }

        public static string _ErrorContraseña
        {
            get { return ResourceManager.GetString("_ErrorContraseña"); }
        }

        public static string _Numero
        {
            get { return ResourceManager.GetString("_Numero"); }
        }

        public static string _Mayuscula
        {
            get { return ResourceManager.GetString("_Mayuscula"); }
        }

        public static string _Minuscula
        {
            get { return ResourceManager.GetString("_Minuscula"); }
        }

        public static string _Simbolo
        {
            get { return ResourceManager.GetString("_Simbolo"); }
        }

        public static string _Y
        {
            get { return ResourceManager.GetString("_Y"); }
        }

        public static string _LargoMin
        {
            get { return ResourceManager.GetString("_LargoMin"); }
        }
    }
}
