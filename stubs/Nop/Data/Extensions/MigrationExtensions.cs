// Stand-in of nopCommerce's TableFor: creates an entity's table from its builder and its properties.
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Expressions;
using FluentMigrator.Infrastructure;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Extensions;

public static class MigrationExtensions
{
    /// <summary>
    /// The cascade deletes of nopCommerce's foreign keys (parent, child, child's key column); SQLite enforces no
    /// foreign keys here, so the parent's table gets a trigger that deletes the child rows.
    /// </summary>
    private static readonly (Type Parent, Type Child, string Column)[] _cascades =
    [
        (typeof(Order), typeof(OrderItem), nameof(OrderItem.OrderId)),
        (typeof(Order), typeof(OrderNote), nameof(OrderNote.OrderId)),
        (typeof(Order), typeof(Shipment), nameof(Shipment.OrderId)),
        (typeof(Shipment), typeof(ShipmentItem), nameof(ShipmentItem.ShipmentId)),
        (typeof(Product), typeof(OrderItem), nameof(OrderItem.ProductId)),
        (typeof(Product), typeof(ProductCategory), nameof(ProductCategory.ProductId)),
        (typeof(Product), typeof(ProductPicture), nameof(ProductPicture.ProductId)),
        (typeof(Product), typeof(ProductAttributeMapping), nameof(ProductAttributeMapping.ProductId)),
        (typeof(Product), typeof(ProductAttributeCombination), nameof(ProductAttributeCombination.ProductId)),
        (typeof(Product), typeof(ProductProductTagMapping), nameof(ProductProductTagMapping.ProductId)),
        (typeof(ProductAttributeMapping), typeof(ProductAttributeValue), nameof(ProductAttributeValue.ProductAttributeMappingId)),
        (typeof(Category), typeof(ProductCategory), nameof(ProductCategory.CategoryId)),
        (typeof(Picture), typeof(ProductPicture), nameof(ProductPicture.PictureId)),
        (typeof(Customer), typeof(CustomerAddressMapping), nameof(CustomerAddressMapping.CustomerId)),
        (typeof(Customer), typeof(CustomerCustomerRoleMapping), nameof(CustomerCustomerRoleMapping.CustomerId)),
        (typeof(Customer), typeof(CustomerPassword), nameof(CustomerPassword.CustomerId)),
        (typeof(Address), typeof(CustomerAddressMapping), nameof(CustomerAddressMapping.AddressId)),
    ];

    /// <summary>
    /// Extends IMigration here, so a migration calls this.TableFor&lt;T&gt;(), whereas
    /// nopCommerce's TableFor extends the Create expression root and is called as
    /// Create.TableFor&lt;T&gt;().
    /// </summary>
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

        // Where nopCommerce gets cascading deletes from the foreign keys its entity builders
        // declare, this stub adds one AFTER DELETE trigger for each _cascades entry whose parent
        // is this entity, named parent_child_column_Cascade.
        foreach (var (_, child, column) in _cascades.Where(cascade => cascade.Parent == entityType))
        {
            var (parentTable, childTable) = (expression.TableName, NameCompatibilityManager.GetTableName(child));
            ((MigrationBase)migration).GetContext().Expressions.Add(new ExecuteSqlStatementExpression
            {
                SqlStatement = $"CREATE TRIGGER \"{parentTable}_{childTable}_{column}_Cascade\" AFTER DELETE ON \"{parentTable}\" BEGIN " +
                    $"DELETE FROM \"{childTable}\" WHERE \"{NameCompatibilityManager.GetColumnName(child, column)}\" = OLD.\"{NameCompatibilityManager.GetColumnName(entityType, nameof(BaseEntity.Id))}\"; END"
            });
        }
    }

    private static IMigrationContext GetContext(this MigrationBase migration) =>
        (IMigrationContext)typeof(MigrationBase).GetProperty("Context", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!.GetValue(migration);
}
