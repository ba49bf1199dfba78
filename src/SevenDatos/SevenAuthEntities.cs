using System.Data.Common;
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
        static SevenAuthEntities()
        {
            Database.SetInitializer<SevenAuthEntities>(null);
        }

        public SevenAuthEntities(DbConnection pConexion, bool pContextoEsDuenoDeLaConexion)
            : base(pConexion, pContextoEsDuenoDeLaConexion)
        {
            this.Configuration.LazyLoadingEnabled = true;
            this.Configuration.ProxyCreationEnabled = true;
        }

        public static SevenAuthEntities GetSevenAuthEntities(string pConnectionString)
        {
            return new SevenAuthEntities(new SQLiteConnection(pConnectionString), true);
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            modelBuilder.Properties().Where(p => p.Name == "Id" + p.DeclaringType.Name).Configure(p => p.IsKey());
            modelBuilder.Entity<Iconos>().HasKey(e => e.IdIcono);
        }

        public virtual DbSet<Iconos> Iconos { get; set; }
        public virtual DbSet<ParametroGlobal> ParametroGlobal { get; set; }
        public virtual DbSet<ParametroGlobalEmpresaUsuario> ParametroGlobalEmpresaUsuario { get; set; }
        public virtual DbSet<PermisoAccionSistemaLog> PermisoAccionSistemaLog { get; set; }
        public virtual DbSet<PermisoDatoLog> PermisoDatoLog { get; set; }
        public virtual DbSet<Traduccion> Traduccion { get; set; }
        public virtual DbSet<Usuario> Usuario { get; set; }
    }
}
