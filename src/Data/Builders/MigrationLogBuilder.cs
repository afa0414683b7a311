/*
 * Sets column sizes and nullability for the MigrationLog table when its create-table expression is
 * built.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Data.Builders;

public class MigrationLogBuilder : NopEntityBuilder<MigrationLog>
{
   #region Methods
   public override void MapEntity(CreateTableExpressionBuilder table)
   {
      // Passing int.MaxValue as the length asks FluentMigrator for the provider's largest text
      // type for Details.
      table
         .WithColumn("ExternalKey").AsString(255).Nullable()
         .WithColumn("ErrorMessage").AsString(4000).Nullable()
         .WithColumn(nameof(MigrationLog.Details)).AsString(int.MaxValue).Nullable();
   }
   #endregion
}
