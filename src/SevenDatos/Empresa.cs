/*
 * Company row keyed by IdEmpresa, with connection and behaviour settings, its Instalacion, and
 * collections of the rows that hang off it: users, roles, channels, menus, parameters and more.
 * The matching partial class in EntidadesComplementos adds the unmapped Conexion property and
 * ShallowCopy.
 */
using System;
using System.Collections.Generic;

namespace SevenDatos
{
    public partial class Empresa
    {
        /// <summary>
        /// Every collection starts as an empty HashSet, so children can be added to a new Empresa
        /// before saving; ShallowCopy later shares these same set references rather than making new
        /// sets.
        /// </summary>
        public Empresa()
        {
            this.EmpresaAtributosConexion = new HashSet<EmpresaAtributosConexion>();
            this.ActualizadorXEmpresa = new HashSet<ActualizadorXEmpresa>();
            this.EmpresaUsuario = new HashSet<EmpresaUsuario>();
            this.RolEmpresa = new HashSet<RolEmpresa>();
            this.CanalEmpresa = new HashSet<CanalEmpresa>();
            this.TipoMensajeCanal = new HashSet<TipoMensajeCanal>();
            this.MensajeGeneradoPsig = new HashSet<MensajeGeneradoPsig>();
            this.Menu = new HashSet<Menu>();
            this.Padnom = new HashSet<Padnom>();
            this.ParametroGlobalEmpresaUsuario = new HashSet<ParametroGlobalEmpresaUsuario>();
        }

        public long IdEmpresa { get; set; }
        public string Descripcion { get; set; }
        public string Cultura { get; set; }
        public string Proveedor { get; set; }
        /// <summary>
        /// These two criteria are required booleans here, while EmpresaUsuario has nullable ones of
        /// the same name.
        /// </summary>
        public bool CriterioAnteAusencia { get; set; }
        public bool CriterioAnteContradiccion { get; set; }
        public bool TrabajaBD { get; set; }
        public string DirectorioPsig { get; set; }
        /// <summary>
        /// DuracionPassword and UltimaAccion are nullable, so a company may have neither set.
        /// </summary>
        public int? DuracionPassword { get; set; }
        public string OrigenODBC { get; set; }
        public bool TrabajaEnSeven { get; set; }
        public string NombreBiblioteca { get; set; }
        public DateTime? UltimaAccion { get; set; }
        public string UNCPsig { get; set; }
        /// <summary>
        /// IdInstalacion matches the key name of Instalacion, which EF's foreign-key naming
        /// convention uses to link it to the Instalacion navigation.
        /// </summary>
        public long IdInstalacion { get; set; }
        public string NombreContexto { get; set; }
        public long VersionFila { get; set; }

        public virtual Instalacion Instalacion { get; set; }
        public virtual ICollection<EmpresaAtributosConexion> EmpresaAtributosConexion { get; set; }
        public virtual ICollection<ActualizadorXEmpresa> ActualizadorXEmpresa { get; set; }
        public virtual ICollection<EmpresaUsuario> EmpresaUsuario { get; set; }
        public virtual ICollection<RolEmpresa> RolEmpresa { get; set; }
        public virtual ICollection<CanalEmpresa> CanalEmpresa { get; set; }
        public virtual ICollection<TipoMensajeCanal> TipoMensajeCanal { get; set; }
        public virtual ICollection<MensajeGeneradoPsig> MensajeGeneradoPsig { get; set; }
        public virtual ICollection<Menu> Menu { get; set; }
        public virtual ICollection<Padnom> Padnom { get; set; }
        public virtual ICollection<ParametroGlobalEmpresaUsuario> ParametroGlobalEmpresaUsuario { get; set; }
    }
}
