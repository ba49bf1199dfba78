/*
 * Entity for a system action, named by its PSIG controller and action, linked to roles through
 * RolEmpresaAccionSistema and to screen commands through Defscom; the constructor starts both
 * collections empty.
 */
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class AccionSistema
    {
        public AccionSistema()
        {
            this.RolEmpresaAccionSistema = new HashSet<RolEmpresaAccionSistema>();
            this.Defscom = new HashSet<Defscom>();
        }

        public long IdAccionSistema { get; set; }
        public string Concepto { get; set; }
        public string ControladorPsig { get; set; }
        public string AccionPsig { get; set; }
        public string Descripcion { get; set; }
        public string EntidadBase { get; set; }
        /// <summary>
        /// These four flags are bool here, while their namesakes in PsigInterfaces.DefsComItem are
        /// int.
        /// </summary>
        public bool AccionGeneral { get; set; }
        public bool AccionLinea { get; set; }
        public bool AccionMarca { get; set; }
        public bool AccionToolBar { get; set; }
        public bool AccionMenu { get; set; }
        public long VersionFila { get; set; }

        public virtual ICollection<RolEmpresaAccionSistema> RolEmpresaAccionSistema { get; set; }
        public virtual ICollection<Defscom> Defscom { get; set; }
    }
}
