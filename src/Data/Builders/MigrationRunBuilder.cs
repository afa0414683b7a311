using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Data.Builders;

public class MigrationRunBuilder : NopEntityBuilder<MigrationRun>
{
   #region Methods
   public override void MapEntity(CreateTableExpressionBuilder table)
   {
      table
         .WithColumn(nameof(MigrationRun.FileStamp)).AsString(400).Nullable()
         .WithColumn(nameof(MigrationRun.FilePath)).AsString(int.MaxValue).Nullable()
         .WithColumn(nameof(MigrationRun.SummaryJson)).AsString(4000).Nullable()
         .WithColumn(nameof(MigrationRun.DetailsJson)).AsString(int.MaxValue).Nullable()
         .WithColumn(nameof(MigrationRun.PackageType)).AsString(100).Nullable();
   }
   #endregion
}
