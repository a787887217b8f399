/*
 * Entity Framework Core context over PostgreSQL through Npgsql. Its connection string comes from
 * ServiceConfig.Database through BootStrapper. The snake-case convention maps property names such
 * as TapIntegrationId to columns such as tap_integration_id, except where an explicit Table
 * attribute overrides the table name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Internal;

namespace LorraVex.Entities
{
    public class QContext : DbContext
    {
        private string connectionString;

        public QContext(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public virtual DbSet<TapTickHistory> TapTickHists { get; set; }
        public virtual DbSet<Eigenschappen> Eigenschappen { get; set; }
        public virtual DbSet<TapIntegration> TapIntegration { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseNpgsql(connectionString)
                .UseSnakeCaseNamingConvention();

            base.OnConfiguring(optionsBuilder);
        }
    }
}
