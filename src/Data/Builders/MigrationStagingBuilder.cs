/*
 * Sets column types and nullability for the MigrationStaging table in its create-table expression.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Data.Builders;

public class MigrationStagingBuilder : NopEntityBuilder<MigrationStaging>
{
   #region Methods
   public override void MapEntity(CreateTableExpressionBuilder table)
   {
      // RunId is the only required column, a 255-character string; SourceFileJson takes
      // int.MaxValue for the largest text type.
      table
         .WithColumn(nameof(MigrationStaging.RunId)).AsString(255).NotNullable()
         .WithColumn("RowHash").AsString(255).Nullable()
         .WithColumn("SourceFileJson").AsString(int.MaxValue).Nullable()
         .WithColumn("RawUrl").AsString(4000).Nullable();
   }
   #endregion
}
