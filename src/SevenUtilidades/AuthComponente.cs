using System.Collections.Generic;

namespace SevenUtilidades.AuthComponente
{
    /// <summary>
    /// Una acción del sistema a asignar a un rol de empresa, con su criterio de autorización.
    /// </summary>
    public class MantenimientoAccionSistema
    {
        public long IdAccionSistema { get; set; }
        public bool Criterio { get; set; }
    }

    /// <summary>
    /// Los datos seleccionados sobre una acción de entidad de un rol de empresa.
    /// </summary>
    public class AccionesSobreDatos
    {
        public long IdAccionEntidadRolEmpresa { get; set; }
        public List<DatoSeleccionado> ListaDatos { get; set; }
    }

    /// <summary>
    /// Un valor y su criterio: true autoriza, false niega, null lo quita.
    /// </summary>
    public class DatoSeleccionado
    {
        public string Dato { get; set; }
        public bool? IsSelected { get; set; }
    }
}
