/*
 * Holds the string keys of the installation component: the shared "Entidad" key plus keys for
 * modifying, adding and deleting an installation, each equal to its own name.
 */
using SevenUtilidades;
using SevenDatos;
using UtilesGenerales;

namespace SevenAuthComponente
{
    public class ConstantesComponenteInstalacion : ConstantesComponente
    {
        #region Constantes

        public const string Entidad = "Entidad";

        public const string ModificarInstalacion = "ModificarInstalacion";

        public const string AgregarInstalacion = "AgregarInstalacion";

        public const string EliminarInstalacion= "EliminarInstalacion";

        #endregion
    }
}
