// Stand-in of nopCommerce's Nop.Data.Mapping: table and column names of entities.
using System.Reflection;
using Nop.Core;

namespace Nop.Data.Mapping;

/// <summary>Maps entities to table names (and properties to column names) other than their own.</summary>
public interface INameCompatibility
{
    Dictionary<Type, string> TableNames { get; }

    Dictionary<(Type NameCompatibility, string PropertyName), string> ColumnName { get; }
}

/// <summary>Table and column names of every entity: the class name, unless an INameCompatibility maps it.</summary>
public static class NameCompatibilityManager
{
    private static readonly object _lock = new();
    private static Dictionary<Type, string> _tableNames;
    private static Dictionary<(Type, string), string> _columnNames;

    private static void Load()
    {
        if (_tableNames != null)
            return;
        lock (_lock)
        {
            if (_tableNames != null)
                return;
            var tables = new Dictionary<Type, string>();
            var columns = new Dictionary<(Type, string), string>();
            foreach (var type in TypeFinder.FindClassesOfType<INameCompatibility>())
            {
                var compatibility = (INameCompatibility)Activator.CreateInstance(type);
                foreach (var (key, value) in compatibility.TableNames)
                    tables[key] = value;
                foreach (var (key, value) in compatibility.ColumnName)
                    columns[key] = value;
            }
            _columnNames = columns;
            _tableNames = tables;
        }
    }

    public static string GetTableName(Type type)
    {
        Load();
        return _tableNames.TryGetValue(type, out var name) ? name : type.Name;
    }

    public static string GetColumnName(Type type, string propertyName)
    {
        Load();
        return _columnNames.TryGetValue((type, propertyName), out var name) ? name : propertyName;
    }

    /// <summary>The properties stored as columns: public read-write properties of plain value types.</summary>
    public static IList<PropertyInfo> GetColumnProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && IsColumnType(p.PropertyType))
            .ToList();

    public static bool IsColumnType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return !type.IsEnum && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
            || type == typeof(DateTimeOffset) || type == typeof(Guid) || type == typeof(byte[]) || type == typeof(TimeSpan));
    }
}

/// <summary>Finds types in the loaded assemblies.</summary>
public static class TypeFinder
{
    public static IEnumerable<Type> FindClassesOfType<T>() => FindClassesOfType(typeof(T));

    /// <summary>
    /// The stub scans every loaded, non-dynamic assembly in the app domain. nopCommerce's type
    /// finder skips assemblies whose names match its skip patterns and can also load plug-in
    /// assemblies, so the results here can include types it would leave out.
    /// </summary>
    public static IEnumerable<Type> FindClassesOfType(Type assignTo) =>
        AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            })
            .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && assignTo.IsAssignableFrom(t));
}
