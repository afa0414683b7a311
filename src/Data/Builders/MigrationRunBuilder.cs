/*
 * Sets column types and nullability for the MigrationRun table in its create-table expression.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Data.Builders;

public class MigrationRunBuilder : NopEntityBuilder<MigrationRun>
{
   #region Methods
   public override void MapEntity(CreateTableExpressionBuilder table)
   {
      // SummaryJson is capped at 4000 characters, while FilePath and DetailsJson use int.MaxValue,
      // which asks FluentMigrator for the provider's largest text type; every column accepts null.
      table
         .WithColumn("FileStamp").AsString(400).Nullable()
         .WithColumn("FilePath").AsString(int.MaxValue).Nullable()
         .WithColumn(nameof(MigrationRun.SummaryJson)).AsString(4000).Nullable()
         .WithColumn("DetailsJson").AsString(int.MaxValue).Nullable()
         .WithColumn("PackageType").AsString(100).Nullable();
   }
   #endregion
}
