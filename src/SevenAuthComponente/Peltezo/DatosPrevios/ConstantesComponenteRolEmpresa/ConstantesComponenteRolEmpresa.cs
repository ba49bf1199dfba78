
/*
 * Adds role-company string constants to those inherited from ConstantesComponente, and each
 * constant's value equals its own name.
 */
namespace SevenAuthComponente
{
    public class ConstantesComponenteRolEmpresa : ConstantesComponente
    {
        public const string Entidad = "Entidad";

        /// <summary>
        /// These five names cover system actions for roles and users of a company role.
        /// </summary>
        public const string AgregarModificarRolEmpresaAccionSistema = "AgregarModificarRolEmpresaAccionSistema";
        public const string EliminarRolEmpresaAccionSistema = "EliminarRolEmpresaAccionSistema";
        public const string AgregarRolEmpresaUsuario = "AgregarRolEmpresaUsuario";
        public const string EditarRolEmpresaUsuario = "EditarRolEmpresaUsuario";
        public const string EliminarRolEmpresaUsuario = "EliminarRolEmpresaUsuario";
    }
}
