/*
 * Declares string constants whose values spell their own names, adding to those inherited from
 * ConstantesComponente.
 */
namespace SevenAuthComponente
{
    public class ConstantesComponenteEmpresa : ConstantesComponente
    {
        public const string Entidad = "Entidad";

        /// <summary>
        /// Const values are copied into each caller at compile time, so other assemblies see a
        /// changed string only once rebuilt.
        /// </summary>
        public const string AgregarUsuarios = "AgregarUsuarios";
        public const string EliminarUsuarios = "EliminarUsuarios";
        public const string ModificarEmpresaUsuario = "ModificarEmpresaUsuario";
        public const string ModificarURLInicialEmpresaUsuario = "ModificarURLInicialEmpresaUsuario";

        public const string AgregarActualizador = "AgregarActualizador";
        public const string EliminarActualizador = "EliminarActualizador";
    }
}
