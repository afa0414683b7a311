/*
 * Sets column types, lengths and nullability for the MigrationMap table in its create-table
 * expression.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Data.Builders;

public class MigrationMapBuilder : NopEntityBuilder<MigrationMap>
{
   #region Methods
   public override void MapEntity(CreateTableExpressionBuilder table)
   {
      // Every column here is nullable except Status, a required integer defaulting to 0, so the
      // database stores 0 when an insert omits it; Error takes int.MaxValue for the largest text
      // type.
      table
         .WithColumn("Entity").AsString(255).Nullable()
         .WithColumn("Meta1").AsString(400).Nullable()
         .WithColumn("Meta2").AsString(2000).Nullable()
         .WithColumn("ExternalKey").AsString(64).Nullable()
         .WithColumn("PlatformSlug").AsString(100).Nullable()
         .WithColumn("NopId").AsString(64).Nullable()
         .WithColumn("Status").AsInt32().NotNullable().WithDefaultValue(0)
         .WithColumn("Error").AsString(int.MaxValue).Nullable();
   }
   #endregion
}
