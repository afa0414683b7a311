/*
 * Sets column lengths for the MigrationStep table, all nullable, in its create-table expression.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Data.Builders;

public class MigrationStepBuilder : NopEntityBuilder<MigrationStep>
{
   #region Methods
   public override void MapEntity(CreateTableExpressionBuilder table)
   {
      // These string-literal column names are not checked against MigrationStep properties at
      // compile time, unlike the nameof columns in other builders.
      table
         .WithColumn("Note").AsString(1000).Nullable()
         .WithColumn("MessageJson").AsString(4000).Nullable()
         .WithColumn("Level").AsString(1000).Nullable();
   }
   #endregion
}
