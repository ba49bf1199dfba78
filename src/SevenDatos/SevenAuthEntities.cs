/*
 * EF6 context for the SevenAuth model over a SQLite connection. GetSevenAuthEntities builds it
 * from a connection string. OnModelCreating maps each entity class to a table of the same name and
 * sets its keys and relations, and the DbSet properties expose one set per table. EF builds the
 * model once, on the first use of the context type, and reuses it, so a change in OnModelCreating
 * applies to every instance. Entities read through the context are lazy-loading proxies that work
 * only while the context lives.
 */
using System.Data.Common;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SQLite;

namespace SevenDatos
{
    /// <summary>
    /// Contexto del modelo SevenAuth. La base de datos es SQLite, que hace las veces de SQL Server:
    /// el esquema lo crea SevenAuth.sql, no un inicializador.
    /// </summary>
    public partial class SevenAuthEntities : DbContext
    {
        /// <summary>
        /// Runs once per process before any instance is made. With a null initializer, EF neither
        /// creates the database nor checks it against the model, so a missing table shows up only
        /// when a query or save fails.
        /// </summary>
        static SevenAuthEntities()
        {
            Database.SetInitializer<SevenAuthEntities>(null);
        }

        /// <summary>
        /// When pContextoEsDuenoDeLaConexion is true, disposing the context also disposes
        /// pConexion; when it is false, the caller keeps the connection and must dispose it.
        /// </summary>
        public SevenAuthEntities(DbConnection pConexion, bool pContextoEsDuenoDeLaConexion)
            : base(pConexion, pContextoEsDuenoDeLaConexion)
        {
            // Navigation properties are virtual, so with proxies on they load on first access.
            // That access needs the context not yet disposed.
            this.Configuration.LazyLoadingEnabled = true;
            this.Configuration.ProxyCreationEnabled = true;
        }

        /// <summary>
        /// Creates a new SQLiteConnection owned by the context, so disposing the returned context
        /// closes it; each call gives an independent context and connection.
        /// </summary>
        public static SevenAuthEntities GetSevenAuthEntities(string pConnectionString)
        {
            return new SevenAuthEntities(new SQLiteConnection(pConnectionString), true);
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Table names equal class names: Empresa maps to table Empresa, not Empresas.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // Como en el modelo generado desde la base: las relaciones no borran en cascada.
            modelBuilder.Conventions.Remove<OneToManyCascadeDeleteConvention>();
            // For class Canal, the property IdCanal becomes the key. Classes whose key name
            // differs, such as Iconos with IdIcono, are declared below. A single long key that is
            // not also a foreign key is treated by EF's identity convention as generated by the
            // store on insert.
            modelBuilder.Properties().Where(p => p.Name == "Id" + p.DeclaringType.Name).Configure(p => p.IsKey());

            // Claves que no siguen la convención Id + nombre de la clase.
            modelBuilder.Entity<Iconos>().HasKey(e => e.IdIcono);
            modelBuilder.Entity<AtributosConexion>().HasKey(e => e.IdAtributoConexion);
            modelBuilder.Entity<PSIGRecursos>().HasKey(e => e.IdPSIGRecurso);
            modelBuilder.Entity<PSIGMenuUsuario>().HasKey(e => e.IdMenu);
            modelBuilder.Entity<ArchivoMsg>().HasKey(e => e.IdArchivo);
            // Conexion is keyed by Proveedor, so the table holds at most one connection string per
            // provider.
            modelBuilder.Entity<Conexion>().HasKey(e => e.Proveedor);
            // EntidadPsig's only column is its key, so each Entidad string appears once.
            modelBuilder.Entity<EntidadPsig>().HasKey(e => e.Entidad);
            // UsuariosEliminados and SesionHistorica take the key value set by the code instead of
            // a generated one; inserting an id that is already present fails on the key.
            modelBuilder.Entity<UsuariosEliminados>().HasKey(e => e.IdUsuario)
                .Property(e => e.IdUsuario).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            modelBuilder.Entity<SesionHistorica>().HasKey(e => e.IdSesion)
                .Property(e => e.IdSesion).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            // Claves compuestas: las filas hijas que se borran quitándolas de la colección del padre
            // llevan en su clave la del padre.
            modelBuilder.Entity<EmpresaUsuario>().HasKey(e => new { e.IdEmpresa, e.IdUsuario });
            // Because the parent's key is part of the child's key, EF treats the relation as
            // identifying. A child removed from the collection is marked Deleted instead of having
            // its foreign key set to null, which a long column could not hold.
            modelBuilder.Entity<InstalacionUsuario>().HasKey(e => new { e.IdInstalacion, e.IdUsuario });
            modelBuilder.Entity<RolEmpresaUsuario>().HasKey(e => new { e.IdUsuario, e.IdRolEmpresa });
            modelBuilder.Entity<RolEmpresaAccionSistema>().HasKey(e => new { e.IdRolEmpresa, e.IdAccionSistema });
            modelBuilder.Entity<AccionEntidadRolEmpresaDato>().HasKey(e => new { e.IdAccionEntidadRolEmpresa, e.Valor });
            modelBuilder.Entity<EmpresaAtributosConexion>().HasKey(e => new { e.IdEmpresa, e.IdAtributoConexion });
            modelBuilder.Entity<ActualizadorXEmpresa>().HasKey(e => new { e.IdEmpresa, e.IdActualizador });
            modelBuilder.Entity<CanalEmpresa>().HasKey(e => new { e.IdCanal, e.IdEmpresa });
            // Two history rows for the same field with an equal Fecha collide on this key.
            modelBuilder.Entity<CanalMetadataHistorial>().HasKey(e => new { e.IdCanalMetadata, e.Fecha });
            // Gives one value per combination of parameter, company, user and terminal.
            modelBuilder.Entity<ParametroGlobalEmpresaUsuario>().HasKey(e => new { e.IdParametroGlobal, e.IdEmpresa, e.IdUsuario, e.IdTerminal });
            modelBuilder.Entity<ParametroGlobalSesionEmpresa>().HasKey(e => new { e.IdSesion, e.IdEmpresa, e.IdParametroGlobal });

            // Relaciones que las convenciones no deducen.
            modelBuilder.Entity<EmpresaActualizador>()
                .HasRequired(e => e.ActualizadorXEmpresa)
                .WithMany(e => e.EmpresaActualizador)
                .HasForeignKey(e => new { e.IdEmpresa, e.IdActualizador })
                .WillCascadeOnDelete();
            // The EmpresaActualizador mapping above is the only relation here that cascades
            // deletes, and its (IdEmpresa, IdActualizador) matches the key of
            // ActualizadorXEmpresa. Here (IdCanal, IdEmpresa) follows the order of CanalEmpresa's
            // key, since EF matches composite foreign keys by position. WithMany() leaves
            // CanalEmpresa without a collection of messages.
            modelBuilder.Entity<MensajeGenerado>()
                .HasRequired(e => e.CanalEmpresa)
                .WithMany()
                .HasForeignKey(e => new { e.IdCanal, e.IdEmpresa });
            // IdMensajeGenerado is both the key and the foreign key of the queue row, so a queue
            // row exists only for an existing MensajeGenerado and each message has at most one.
            modelBuilder.Entity<MensajeGeneradoCola>().HasKey(e => e.IdMensajeGenerado);
            modelBuilder.Entity<MensajeGenerado>()
                .HasOptional(e => e.MensajeGeneradoCola)
                .WithRequired(e => e.MensajeGenerado);
            // MensajeGeneradoPsig and its queue row use the same shared-key, one-to-zero-or-one
            // shape.
            modelBuilder.Entity<MensajeGeneradoPsigCola>().HasKey(e => e.IdMensajeGeneradoPsig);
            modelBuilder.Entity<MensajeGeneradoPsig>()
                .HasOptional(e => e.MensajeGeneradoPsigCola)
                .WithRequired(e => e.MensajeGeneradoPsig);
        }

        /// <summary>
        /// DbContext assigns a DbSet to each of these public settable properties when the context
        /// is constructed; each set maps to the table named after its class.
        /// </summary>
        public virtual DbSet<AccionEntidad> AccionEntidad { get; set; }
        public virtual DbSet<AccionEntidadRolEmpresa> AccionEntidadRolEmpresa { get; set; }
        public virtual DbSet<AccionEntidadRolEmpresaDato> AccionEntidadRolEmpresaDato { get; set; }
        public virtual DbSet<AccionSistema> AccionSistema { get; set; }
        public virtual DbSet<AccionesLog> AccionesLog { get; set; }
        public virtual DbSet<AccionesLogUsuario> AccionesLogUsuario { get; set; }
        public virtual DbSet<Actualizador> Actualizador { get; set; }
        public virtual DbSet<ActualizadorXEmpresa> ActualizadorXEmpresa { get; set; }
        public virtual DbSet<ArchivoMsg> ArchivoMsg { get; set; }
        public virtual DbSet<AtributosConexion> AtributosConexion { get; set; }
        public virtual DbSet<Canal> Canal { get; set; }
        public virtual DbSet<CanalEmpresa> CanalEmpresa { get; set; }
        public virtual DbSet<CanalMetadata> CanalMetadata { get; set; }
        public virtual DbSet<CanalMetadataHistorial> CanalMetadataHistorial { get; set; }
        public virtual DbSet<CanalMetadataValor> CanalMetadataValor { get; set; }
        public virtual DbSet<Condicion> Condicion { get; set; }
        public virtual DbSet<Conexion> Conexion { get; set; }
        public virtual DbSet<ConfiguracionUsuario> ConfiguracionUsuario { get; set; }
        public virtual DbSet<Defscom> Defscom { get; set; }
        public virtual DbSet<Empresa> Empresa { get; set; }
        public virtual DbSet<EmpresaActualizador> EmpresaActualizador { get; set; }
        public virtual DbSet<EmpresaAtributosConexion> EmpresaAtributosConexion { get; set; }
        public virtual DbSet<EmpresaUsuario> EmpresaUsuario { get; set; }
        public virtual DbSet<Entidad> Entidad { get; set; }
        public virtual DbSet<EntidadPsig> EntidadPsig { get; set; }
        public virtual DbSet<Iconos> Iconos { get; set; }
        public virtual DbSet<Instalacion> Instalacion { get; set; }
        public virtual DbSet<InstalacionUsuario> InstalacionUsuario { get; set; }
        public virtual DbSet<MensajeGenerado> MensajeGenerado { get; set; }
        public virtual DbSet<MensajeGeneradoCola> MensajeGeneradoCola { get; set; }
        public virtual DbSet<MensajeGeneradoPsig> MensajeGeneradoPsig { get; set; }
        public virtual DbSet<MensajeGeneradoPsigCola> MensajeGeneradoPsigCola { get; set; }
        public virtual DbSet<MensajeGeneradoValor> MensajeGeneradoValor { get; set; }
        public virtual DbSet<Menu> Menu { get; set; }
        public virtual DbSet<PSIGMenuUsuario> PSIGMenuUsuario { get; set; }
        public virtual DbSet<PSIGRecursos> PSIGRecursos { get; set; }
        public virtual DbSet<Padnom> Padnom { get; set; }
        public virtual DbSet<ParametroGlobal> ParametroGlobal { get; set; }
        public virtual DbSet<ParametroGlobalEmpresaUsuario> ParametroGlobalEmpresaUsuario { get; set; }
        public virtual DbSet<ParametroGlobalSesionEmpresa> ParametroGlobalSesionEmpresa { get; set; }
        public virtual DbSet<PermisoAccionSistemaExplotado> PermisoAccionSistemaExplotado { get; set; }
        public virtual DbSet<PermisoAccionSistemaLog> PermisoAccionSistemaLog { get; set; }
        public virtual DbSet<PermisoDatoExplotado> PermisoDatoExplotado { get; set; }
        public virtual DbSet<PermisoDatoLog> PermisoDatoLog { get; set; }
        public virtual DbSet<RolEmpresa> RolEmpresa { get; set; }
        public virtual DbSet<RolEmpresaAccionSistema> RolEmpresaAccionSistema { get; set; }
        public virtual DbSet<RolEmpresaUsuario> RolEmpresaUsuario { get; set; }
        public virtual DbSet<Semaforo> Semaforo { get; set; }
        public virtual DbSet<ServidoresActualizadores> ServidoresActualizadores { get; set; }
        public virtual DbSet<Sesion> Sesion { get; set; }
        public virtual DbSet<SesionHistorica> SesionHistorica { get; set; }
        public virtual DbSet<Terminal> Terminal { get; set; }
        public virtual DbSet<TipoMensaje> TipoMensaje { get; set; }
        public virtual DbSet<TipoMensajeCanal> TipoMensajeCanal { get; set; }
        public virtual DbSet<TipoMensajeCanalCondicion> TipoMensajeCanalCondicion { get; set; }
        public virtual DbSet<TipoMensajeCanalCondicionValor> TipoMensajeCanalCondicionValor { get; set; }
        public virtual DbSet<Traduccion> Traduccion { get; set; }
        public virtual DbSet<Usuario> Usuario { get; set; }
        public virtual DbSet<UsuariosEliminados> UsuariosEliminados { get; set; }
    }
}
