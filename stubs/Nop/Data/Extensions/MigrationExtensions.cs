// Stand-in of nopCommerce's TableFor: creates an entity's table from its builder and its properties.
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Expressions;
using FluentMigrator.Infrastructure;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Extensions;

public static class MigrationExtensions
{
    public static void TableFor<TEntity>(this IMigration migration) where TEntity : BaseEntity =>
        migration.TableFor(typeof(TEntity));

    public static void TableFor(this IMigration migration, Type entityType)
    {
        var expression = new CreateTableExpression { TableName = NameCompatibilityManager.GetTableName(entityType) };
        var builder = new CreateTableExpressionBuilder(expression, ((MigrationBase)migration).GetContext());

        builder.WithColumn(NameCompatibilityManager.GetColumnName(entityType, nameof(BaseEntity.Id))).AsInt32().PrimaryKey().Identity();

        var entityBuilderType = TypeFinder.FindClassesOfType(typeof(NopEntityBuilder<>).MakeGenericType(entityType)).FirstOrDefault();
        if (entityBuilderType != null)
            ((IEntityBuilder)Activator.CreateInstance(entityBuilderType)).MapEntity(builder);

        foreach (var property in NameCompatibilityManager.GetColumnProperties(entityType))
        {
            var name = NameCompatibilityManager.GetColumnName(entityType, property.Name);
            if (expression.Columns.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                continue;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var column = builder.WithColumn(name);
            ICreateTableColumnOptionOrWithColumnSyntax typed = type switch
            {
                _ when type == typeof(string) => column.AsString(int.MaxValue),
                _ when type == typeof(bool) => column.AsBoolean(),
                _ when type == typeof(long) => column.AsInt64(),
                _ when type == typeof(short) || type == typeof(byte) => column.AsInt16(),
                _ when type == typeof(decimal) => column.AsDecimal(18, 4),
                _ when type == typeof(double) || type == typeof(float) => column.AsDouble(),
                _ when type == typeof(DateTime) || type == typeof(DateTimeOffset) => column.AsDateTime2(),
                _ when type == typeof(Guid) => column.AsGuid(),
                _ when type == typeof(byte[]) => column.AsBinary(int.MaxValue),
                _ when type == typeof(TimeSpan) => column.AsTime(),
                _ => column.AsInt32()
            };
            if (!property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null)
                typed.Nullable();
            else
                typed.NotNullable();
        }

        ((MigrationBase)migration).GetContext().Expressions.Add(expression);
    }

    private static IMigrationContext GetContext(this MigrationBase migration) =>
        (IMigrationContext)typeof(MigrationBase).GetProperty("Context", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!.GetValue(migration);
}
