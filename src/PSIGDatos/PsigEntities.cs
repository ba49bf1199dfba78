using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SQLite;

namespace PSIGDatos
{
    /// <summary>
    /// Contexto de la base de datos de una empresa (la del PSIG). Aquí es un archivo SQLite, que hace las veces
    /// del motor de la empresa; usa el proveedor registrado en SevenDatos.SQLiteConfiguration. Las tablas las crea
    /// PsigEmpresa.sql (UtilesPasaje6A7AltaEmpresa), no un inicializador.
    /// </summary>
    public partial class PsigEntities : DbContext
    {
        static PsigEntities()
        {
            Database.SetInitializer<PsigEntities>(null);
        }

        public PsigEntities(string pConnectionString)
            : base(new SQLiteConnection(pConnectionString), true)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            modelBuilder.Entity<permisoaccionsistemaexplotado>().HasKey(p => p.idpermisoaccionsistemaexplotado)
                .Property(p => p.idpermisoaccionsistemaexplotado).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            modelBuilder.Entity<permisodatoexplotado>().HasKey(p => p.idpermisodatoexplotado)
                .Property(p => p.idpermisodatoexplotado).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
        }

        public virtual DbSet<permisoaccionsistemaexplotado> permisoaccionsistemaexplotado { get; set; }
        public virtual DbSet<permisodatoexplotado> permisodatoexplotado { get; set; }
    }
}
