using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Data.Builders;

public class MigrationStagingBuilder : NopEntityBuilder<MigrationStaging>
{
   #region Methods
   public override void MapEntity(CreateTableExpressionBuilder table)
   {
      table
         .WithColumn(nameof(MigrationStaging.RunId)).AsString(255).NotNullable()
         .WithColumn(nameof(MigrationStaging.RowHash)).AsString(255).Nullable()
         .WithColumn(nameof(MigrationStaging.SourceFileJson)).AsString(int.MaxValue).NotNullable()
         .WithColumn(nameof(MigrationStaging.RawUrl)).AsString(4000).Nullable();
   }
   #endregion
}
