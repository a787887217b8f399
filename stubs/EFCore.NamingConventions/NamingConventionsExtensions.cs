// Replacement for the EFCore.NamingConventions package, whose served versions need netstandard2.1:
// only UseSnakeCaseNamingConvention, for EF Core 3.1.
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Microsoft.EntityFrameworkCore
{
    /// <summary>
    /// Snake-cases table names lacking [Table] and all column names in a replaced model customizer;
    /// unlike the package, it leaves key, foreign key and index names unchanged.
    /// </summary>
    public static class NamingConventionsExtensions
    {
        /// <summary>
        /// Table names not fixed by [Table] and all column names become snake_case.
        /// </summary>
        public static DbContextOptionsBuilder UseSnakeCaseNamingConvention(this DbContextOptionsBuilder optionsBuilder)
        {
            return optionsBuilder.ReplaceService<IModelCustomizer, SnakeCaseModelCustomizer>();
        }

        private class SnakeCaseModelCustomizer : RelationalModelCustomizer
        {
            public SnakeCaseModelCustomizer(ModelCustomizerDependencies dependencies)
                : base(dependencies)
            {
            }

            public override void Customize(ModelBuilder modelBuilder, DbContext context)
            {
                base.Customize(modelBuilder, context);
                foreach (IMutableEntityType entity in modelBuilder.Model.GetEntityTypes())
                {
                    if (entity.ClrType.GetCustomAttribute<TableAttribute>() == null)
                        entity.SetTableName(ToSnakeCase(entity.GetTableName()));
                    foreach (IMutableProperty property in entity.GetProperties())
                        property.SetColumnName(ToSnakeCase(property.Name));
                }
            }

            private static string ToSnakeCase(string name)
            {
                return Regex.Replace(name, "([a-z0-9])([A-Z])", "$1_$2").ToLowerInvariant();
            }
        }
    }
}
