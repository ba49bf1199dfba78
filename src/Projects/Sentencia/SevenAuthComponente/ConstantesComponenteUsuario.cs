/*
 * Defines string constants for user-related operation names, such as password change, theme and
 * culture, activation, and adding companies, roles or installations, on top of
 * ConstantesComponente.
 */
namespace SevenAuthComponente
{
    public class ConstantesComponenteUsuario : ConstantesComponente
    {
        public const string Entidad = "Entidad";
        public const string ChangePassword = "ChangePassword";
        public const string TemaCultura = "TemaCultura";
        public const string ActivarUsuario = "ActivarUsuario";
        public const string AgregarEmpresa = "AgregarEmpresa";
        public const string AgregarUsuarioRolEmpresa = "AgregarUsuarioRolEmpresa";
        public const string AgregarInstalacion = "AgregarInstalacion";
    }
}
