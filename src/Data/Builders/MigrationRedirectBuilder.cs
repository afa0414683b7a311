/*
 * Sets column lengths for the MigrationRedirect table, all nullable, in its create-table
 * expression.
 */
using FluentMigrator.Builders.Create.Table;
using Nop.Data.Mapping.Builders;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Data.Builders;

public class MigrationRedirectBuilder : NopEntityBuilder<MigrationRedirect>
{
   #region Methods
   public override void MapEntity(CreateTableExpressionBuilder table)
   {
      // FromPath and TargetPath allow 2000 characters, while PlatformSlug allows 64 here, shorter
      // than the 100 set in MigrationMapBuilder.
      table
         .WithColumn("FromPath").AsString(2000).Nullable()
         .WithColumn("PlatformSlug").AsString(64).Nullable()
         .WithColumn("TargetPath").AsString(2000).Nullable()
         .WithColumn("EntityTypeHint").AsString(100).Nullable();
   }
   #endregion
}
