// Stand-in of the host library (migrations): written from the plug-in's calls.
using System.Globalization;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType { NoMatter, Installation }

    /// <summary>A FluentMigrator migration whose version is its date ("yyyy/MM/dd HH:mm:ss:fffffff" as ticks).</summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        /// <summary>
        /// processType is dropped here, so every migration in the assembly runs the same way. The
        /// real attribute keeps it so that migrations can be picked by process type.
        /// </summary>
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType processType = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
        {
        }
    }

    public interface IMigrationManager
    {
        void ApplyUpMigrations(Assembly assembly);
        void ApplyDownMigrations(Assembly assembly);
    }

    /// <summary>Runs an assembly's migrations through FluentMigrator's runner; the version table is in the same database.</summary>
    public class MigrationManager : IMigrationManager
    {
        private static ServiceProvider Runner(Assembly assembly) =>
            new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(rb => rb.AddSQLite().WithGlobalConnectionString(DataSettingsManager.ConnectionString).ScanIn(assembly).For.Migrations())
                .BuildServiceProvider(false);

        public void ApplyUpMigrations(Assembly assembly)
        {
            using var provider = Runner(assembly);
            using var scope = provider.CreateScope();
            scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateUp();
        }

        /// <summary>Rolls the assembly's applied migrations back (newest first) and removes them from the version table.</summary>
        public void ApplyDownMigrations(Assembly assembly)
        {
            using var provider = Runner(assembly);
            using var scope = provider.CreateScope();
            var runner = (MigrationRunner)scope.ServiceProvider.GetRequiredService<IMigrationRunner>();
            runner.LoadVersionInfoIfRequired();
            foreach (var migration in runner.MigrationLoader.LoadMigrations().Values.OrderByDescending(m => m.Version))
            {
                if (runner.VersionLoader.VersionInfo.HasAppliedMigration(migration.Version))
                    runner.ApplyMigrationDown(migration, true);
            }
        }
    }

    /// <summary>The host library's own tables.</summary>
    [NopMigration("2020/01/01 00:00:00:0000000", "Stand-in host schema", MigrationProcessType.Installation)]
    public class HostSchemaMigration : Migration
    {
        internal static readonly Type[] Entities =
        {
            typeof(Nop.Core.Domain.Configuration.Setting), typeof(Nop.Core.Domain.Common.GenericAttribute),
            typeof(Nop.Core.Domain.Common.Address), typeof(Nop.Core.Domain.Customers.Customer),
            typeof(Nop.Core.Domain.Stores.Store), typeof(Nop.Core.Domain.Localization.Language),
            typeof(Nop.Core.Domain.Localization.LocaleStringResource), typeof(Nop.Core.Domain.Localization.LocalizedProperty),
            typeof(Nop.Core.Domain.Directory.Currency), typeof(Nop.Core.Domain.Directory.Country),
            typeof(Nop.Core.Domain.Directory.StateProvince), typeof(Nop.Core.Domain.Catalog.Product),
            typeof(Nop.Core.Domain.Orders.Order), typeof(Nop.Core.Domain.Orders.OrderItem),
            typeof(Nop.Core.Domain.Orders.OrderNote), typeof(Nop.Core.Domain.Orders.ShoppingCartItem),
            typeof(Nop.Core.Domain.Orders.GiftCardUsageHistory), typeof(Nop.Core.Domain.Orders.RewardPointsHistory),
            typeof(Nop.Core.Domain.Logging.Log), typeof(Nop.Core.Domain.ScheduleTasks.ScheduleTask)
        };

        public override void Up()
        {
            var create = typeof(Extensions.MigrationExtensions).GetMethod(nameof(Extensions.MigrationExtensions.CreateTableIfNotExists))!;
            foreach (var type in Entities)
                create.MakeGenericMethod(type).Invoke(null, new object[] { this });
        }

        public override void Down()
        {
            foreach (var type in Entities.Reverse())
            {
                var table = EntityMapping.TableName(type);
                if (Schema.Table(table).Exists())
                    Delete.Table(table);
            }
        }
    }
}

namespace Nop.Data.Extensions
{
    public static class MigrationExtensions
    {
        /// <summary>Creates the entity's table (by the EntityMapping rule) unless it exists.</summary>
        public static void CreateTableIfNotExists<TEntity>(this MigrationBase migration) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            var name = EntityMapping.TableName(type);
            if (migration.Schema.Table(name).Exists())
                return;

            // Only columns are created: one for each stored property, with the type and
            // nullability chosen below. The real extension also applies the entity's table
            // builder, which can add foreign keys and other column settings that this stub never
            // creates.
            ICreateTableWithColumnSyntax table = migration.Create.Table(name);
            foreach (var property in EntityMapping.StoredProperties(type))
            {
                var column = table.WithColumn(EntityMapping.ColumnName(type, property.Name));
                if (property.Name == nameof(BaseEntity.Id))
                {
                    column.AsInt32().PrimaryKey().Identity();
                    continue;
                }

                var underlying = Nullable.GetUnderlyingType(property.PropertyType);
                var clr = underlying ?? property.PropertyType;
                ICreateTableColumnOptionOrWithColumnSyntax typed =
                    clr == typeof(int) ? column.AsInt32()
                    : clr == typeof(long) ? column.AsInt64()
                    : clr == typeof(decimal) ? column.AsDecimal(18, 4)
                    : clr == typeof(double) ? column.AsDouble()
                    : clr == typeof(bool) ? column.AsBoolean()
                    : clr == typeof(DateTime) ? column.AsDateTime2()
                    : clr == typeof(Guid) ? column.AsGuid()
                    : clr == typeof(byte[]) ? column.AsBinary(int.MaxValue)
                    : column.AsString(int.MaxValue);
                if (underlying != null || !clr.IsValueType)
                    typed.Nullable();
                else
                    typed.NotNullable();
            }
        }
    }
}
