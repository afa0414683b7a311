// Stand-in of nopCommerce's data layer: linq2db over a SQLite file.
using System.Reflection;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Mapping;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data;

/// <summary>Where the database is and how entities map to its tables.</summary>
public static class DataSettingsManager
{
    private static MappingSchema _mappingSchema;
    private static readonly object _lock = new();

    /// <summary>SQLite connection string; the host sets it at start.</summary>
    public static string ConnectionString { get; set; }

    /// <summary>Whether the host has opened its database.</summary>
    public static bool IsDatabaseInstalled() => !string.IsNullOrEmpty(ConnectionString);

    /// <summary>Entity mapping: table name from the name compatibility, Id as identity, columns of plain value types.</summary>
    public static MappingSchema MappingSchema
    {
        get
        {
            if (_mappingSchema != null)
                return _mappingSchema;
            lock (_lock)
            {
                if (_mappingSchema != null)
                    return _mappingSchema;
                var schema = new MappingSchema();
                var builder = new FluentMappingBuilder(schema);
                var configure = typeof(DataSettingsManager).GetMethod(nameof(ConfigureEntity), BindingFlags.NonPublic | BindingFlags.Static)!;
                foreach (var type in TypeFinder.FindClassesOfType<BaseEntity>())
                    configure.MakeGenericMethod(type).Invoke(null, [builder]);
                builder.Build();
                return _mappingSchema = schema;
            }
        }
    }

    private static void ConfigureEntity<T>(FluentMappingBuilder builder) where T : BaseEntity
    {
        var entity = builder.Entity<T>().HasTableName(NameCompatibilityManager.GetTableName(typeof(T)));
        var columns = NameCompatibilityManager.GetColumnProperties(typeof(T)).Select(p => p.Name).ToHashSet();
        foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetIndexParameters().Length > 0)
                continue;
            var parameter = System.Linq.Expressions.Expression.Parameter(typeof(T));
            var lambda = System.Linq.Expressions.Expression.Lambda<Func<T, object>>(
                System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Property(parameter, property), typeof(object)), parameter);
            if (!columns.Contains(property.Name))
                entity.Property(lambda).IsNotColumn();
            else if (property.Name == nameof(BaseEntity.Id))
                entity.Property(lambda).HasColumnName(NameCompatibilityManager.GetColumnName(typeof(T), property.Name)).IsPrimaryKey().IsIdentity();
            else
                entity.Property(lambda).HasColumnName(NameCompatibilityManager.GetColumnName(typeof(T), property.Name))
                    .IsNullable(!property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null);
        }
    }

    public static DataOptions Options => new DataOptions()
        .UseSQLite(ConnectionString, LinqToDB.DataProvider.SQLite.SQLiteProvider.Microsoft)
        .UseMappingSchema(MappingSchema);

    /// <summary>A new context; it opens a connection for each query and closes it after.</summary>
    public static DataContext CreateContext() => new(Options);

    /// <summary>A new connection, for work that needs one connection (bulk operations, transactions).</summary>
    public static DataConnection CreateConnection() => new(Options);
}
