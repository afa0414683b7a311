using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Data.Builders;

public class MigrationMapBuilder : NopEntityBuilder<MigrationMap>
{
   #region Methods
   public override void MapEntity(CreateTableExpressionBuilder table)
   {
      table
         .WithColumn(nameof(MigrationMap.Entity)).AsString(255).NotNullable()
         .WithColumn(nameof(MigrationMap.Meta1)).AsString(400).Nullable()
         .WithColumn(nameof(MigrationMap.Meta2)).AsString(2000).Nullable()
         .WithColumn(nameof(MigrationMap.ExternalKey)).AsString(64).Nullable()
         .WithColumn(nameof(MigrationMap.PlatformSlug)).AsString(100).NotNullable()
         .WithColumn(nameof(MigrationMap.NopId)).AsString(64).Nullable()
         .WithColumn(nameof(MigrationMap.Status)).AsInt32().NotNullable().WithDefaultValue(0)
         .WithColumn(nameof(MigrationMap.Error)).AsString(int.MaxValue).Nullable();
   }
   #endregion
}
