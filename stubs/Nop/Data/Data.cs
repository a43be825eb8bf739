// Stand-in of the host library (data): written from the plug-in's calls.
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using Microsoft.Data.Sqlite;
using Nop.Core;

namespace Nop.Data.Mapping
{
    /// <summary>Maps entity types to other table names and properties to other column names.</summary>
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }
}

namespace Nop.Data
{
    using Nop.Data.Mapping;

    /// <summary>Where the one SQLite database is; set by the host at start, by tests to a temp file.</summary>
    public static class DataSettingsManager
    {
        private static string _connectionString;

        public static string ConnectionString
        {
            get => _connectionString ?? "Data Source=App_Data/nop.db";
            set => _connectionString = value;
        }

        /// <summary>Whether the host or a test set the connection string.</summary>
        public static bool IsSet => _connectionString != null;

        /// <summary>Makes the database file (and its folder) and the host's own tables.</summary>
        public static void CreateDatabase()
        {
            var file = new SqliteConnectionStringBuilder(ConnectionString).DataSource;
            var folder = Path.GetDirectoryName(Path.GetFullPath(file));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            new Migrations.MigrationManager().ApplyUpMigrations(typeof(BaseEntity).Assembly);
        }

        private static (string ConnectionString, DataOptions Options) _options;

        internal static DataOptions Options(Type entityType)
        {
            var schema = EntityMapping.Schema(entityType);
            var options = _options;
            if (options.ConnectionString != ConnectionString)
                _options = options = (ConnectionString, new DataOptions().UseSQLite(ConnectionString, SQLiteProvider.Microsoft).UseMappingSchema(schema));
            return options.Options;
        }
    }

    /// <summary>
    /// The one rule for tables: stored properties are public read/write ones of a simple column type
    /// (enum wrappers and complex types are not stored); names may be changed by an INameCompatibility.
    /// </summary>
    public static class EntityMapping
    {
        private static readonly Type[] ColumnTypes =
        {
            typeof(int), typeof(long), typeof(decimal), typeof(double), typeof(bool), typeof(string),
            typeof(DateTime), typeof(Guid), typeof(byte[])
        };

        private static readonly MappingSchema MappingSchema = new();
        private static readonly HashSet<Type> Mapped = new();
        private static readonly Dictionary<Assembly, List<INameCompatibility>> Compatibilities = new();

        public static IEnumerable<PropertyInfo> StoredProperties(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0
                    && ColumnTypes.Contains(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType))
                .OrderBy(p => p.Name == nameof(BaseEntity.Id) ? 0 : 1);

        public static string TableName(Type type) =>
            NameCompatibilities().Select(c => c.TableNames.GetValueOrDefault(type)).FirstOrDefault(n => n != null) ?? type.Name;

        public static string ColumnName(Type type, string propertyName) =>
            NameCompatibilities().Select(c => c.ColumnName.GetValueOrDefault((type, propertyName))).FirstOrDefault(n => n != null) ?? propertyName;

        private static IEnumerable<INameCompatibility> NameCompatibilities()
        {
            lock (Compatibilities)
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
                {
                    if (Compatibilities.ContainsKey(assembly))
                        continue;
                    var name = assembly.GetName().Name ?? "";
                    Compatibilities[assembly] = name.StartsWith("System") || name.StartsWith("Microsoft") || name == "linq2db" || name.StartsWith("FluentMigrator")
                        ? new List<INameCompatibility>()
                        : LoadableTypes(assembly)
                            .Where(t => typeof(INameCompatibility).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                            .Select(t => (INameCompatibility)Activator.CreateInstance(t)).ToList();
                }
                return Compatibilities.Values.SelectMany(c => c).ToList();
            }
        }

        internal static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        internal static MappingSchema Schema(Type type)
        {
            lock (Mapped)
            {
                if (Mapped.Add(type))
                    typeof(EntityMapping).GetMethod(nameof(Map), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(type).Invoke(null, null);
            }
            return MappingSchema;
        }

        private static void Map<T>()
        {
            var builder = new FluentMappingBuilder(MappingSchema);
            var entity = builder.Entity<T>().HasTableName(TableName(typeof(T)));
            var stored = StoredProperties(typeof(T)).ToList();
            foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0))
            {
                var parameter = Expression.Parameter(typeof(T));
                var lambda = Expression.Lambda<Func<T, object>>(Expression.Convert(Expression.Property(parameter, property), typeof(object)), parameter);
                if (!stored.Contains(property))
                {
                    entity.Ignore(lambda);
                    continue;
                }
                var column = entity.Property(lambda).HasColumnName(ColumnName(typeof(T), property.Name));
                if (property.Name == nameof(BaseEntity.Id))
                    column.IsPrimaryKey().IsIdentity();
            }
            builder.Build();
        }
    }

    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
    }

    /// <summary>Repository on linq2db over SQLite (publishEvent: the stand-in publishes no entity events).</summary>
    public class EntityRepository<TEntity> : IRepository<TEntity>, IDisposable where TEntity : BaseEntity
    {
        private DataContext _context;

        private DataContext Context => _context ??= new DataContext(DataSettingsManager.Options(typeof(TEntity)));

        public IQueryable<TEntity> Table => Context.GetTable<TEntity>();

        /// <summary>
        /// Every call queries the table. The real repository can cache the result and can leave out
        /// soft-deleted rows; this stub has neither option.
        /// </summary>
        public async Task<TEntity> GetByIdAsync(int? id) =>
            id is null or 0 ? null : await Table.FirstOrDefaultAsync(e => e.Id == id.Value);

        public async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            entity.Id = await Context.InsertWithInt32IdentityAsync(entity);
        }

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await Context.UpdateAsync(entity);
        }

        public async Task UpdateAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            foreach (var entity in entities)
                await UpdateAsync(entity, publishEvent);
        }

        /// <summary>
        /// Always removes the row. The real repository instead marks an entity that implements
        /// ISoftDeletedEntity as deleted and keeps the row.
        /// </summary>
        public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            await Context.DeleteAsync(entity);
        }

        public void Dispose() => _context?.Dispose();
    }
}
