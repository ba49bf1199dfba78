using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;

namespace SevenDatos
{
    // Miembros de las entidades que no son columnas: lo que el modelo generado no trae y el código usa.

    public partial class Usuario
    {
        public Usuario(long pIdUsuario, string pEmail, string pPassword, string pNombre, string pApellido, string pCultura,
                       DateTime pFechaRegistro, DateTime pFechaPassword, short pEstadoRegistracion, short pRol, string pUsuarioPsig,
                       string pHash, long pVersionFila)
            : this(pIdUsuario, pEmail, pNombre, pApellido, pCultura, pFechaRegistro, pFechaPassword, pEstadoRegistracion, pRol,
                   pUsuarioPsig, pHash, pVersionFila)
        {
            this.Password = pPassword;
        }

        public Usuario(long pIdUsuario, string pEmail, string pNombre, string pApellido, string pCultura,
                       DateTime pFechaRegistro, DateTime pFechaPassword, short pEstadoRegistracion, short pRol, string pUsuarioPsig,
                       string pHash, long pVersionFila)
            : this()
        {
            this.IdUsuario = pIdUsuario;
            this.Email = pEmail;
            this.Nombre = pNombre;
            this.Apellido = pApellido;
            this.Cultura = pCultura;
            this.FechaRegistro = pFechaRegistro;
            this.FechaPassword = pFechaPassword;
            this.EstadoRegistracion = pEstadoRegistracion;
            this.Rol = pRol;
            this.UsuarioPsig = pUsuarioPsig;
            this.Hash = pHash;
            this.VersionFila = pVersionFila;
        }
    }

    public partial class Empresa
    {
        /// <summary>
        /// Proveedor y cadena de conexión de la empresa, armados al probar su conexión (no es una columna).
        /// </summary>
        [NotMapped]
        public Conexion Conexion { get; set; }

        /// <summary>
        /// Copia superficial: una Empresa simple (no el proxy de EF del original) con sus valores y las mismas referencias
        /// (navegaciones y colecciones).
        /// </summary>
        public Empresa ShallowCopy()
        {
            Empresa copia = new Empresa();
            foreach (FieldInfo campo in typeof(Empresa).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                campo.SetValue(copia, campo.GetValue(this));
            return copia;
        }
    }

    public partial class ActualizadorXEmpresa
    {
        /// <summary>
        /// Indica si el actualizador está asignado a la empresa (no es una columna).
        /// </summary>
        [NotMapped]
        public bool Seteado { get; set; }
    }

    public partial class AccionEntidadRolEmpresa
    {
        /// <summary>
        /// Copia desconectada de los valores de la fila, sin navegaciones.
        /// </summary>
        public AccionEntidadRolEmpresa CrearCopia()
        {
            return new AccionEntidadRolEmpresa
            {
                IdAccionEntidadRolEmpresa = this.IdAccionEntidadRolEmpresa,
                IdRolEmpresa = this.IdRolEmpresa,
                IdAccionEntidad = this.IdAccionEntidad,
                CriterioAuthPositivo = this.CriterioAuthPositivo,
                VersionFila = this.VersionFila
            };
        }
    }
}
