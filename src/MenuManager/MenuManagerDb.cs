/*
 * Entity Framework 6 context for MySQL that exposes two sets: kitchen menu items and Pos_Menux
 * rows. Callers pass a connection string or its name to the public constructor. OnModelCreating
 * maps each entity to a fixed table, with AutoId as the identity key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using Serilog;

namespace MenuManager
{
    [DbConfigurationType(typeof(MySql.Data.Entity.MySqlEFConfiguration))]
    public class MenuManagerDb : DbContext
    {
        /// <summary>
        /// Protected parameterless constructor for subclasses; the base DbContext then picks its
        /// connection by convention.
        /// </summary>
        protected MenuManagerDb()
        {
            
        }

        public MenuManagerDb(string nameOrConnectionString)
            : base(nameOrConnectionString)
        {

        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Names the table explicitly, since EF would otherwise derive it from the class name.
            modelBuilder.Entity<MenuKitchens>().ToTable("table_uber_menux_kitchen").HasKey(t => t.AutoId).Property(t => t.AutoId).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);
            modelBuilder.Entity<Dashboard.Domain.Pos_Menux>().ToTable("table_menux").HasKey(t => t.AutoId).Property(t => t.AutoId).HasDatabaseGeneratedOption(DatabaseGeneratedOption.Identity);

            base.OnModelCreating(modelBuilder);
        }

        public virtual DbSet<MenuKitchens> MenuKitchens { get; set; }
        public virtual DbSet<Dashboard.Domain.Pos_Menux> PosMenux { get; set; }
    }
}
