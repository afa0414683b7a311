/*
 * Creates the plugin's six tables and their indexes when the plugin is installed, and drops the
 * tables when the migration is reversed. Up builds each table from its domain entity only when
 * that table's Id column is not found. It then adds each index only when no index of that name
 * exists on the table, so running Up on a partly built schema adds just what is missing. Tables
 * come first because every index step names a table that must already exist. Down removes the
 * tables one by one, skipping any whose Id column is already gone.
 */
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Data;

/// <summary>
/// NopMigration turns the first argument into the version recorded once the migration has been
/// applied, and the Installation process type marks it to run when the plugin is installed.
/// </summary>
[NopMigration("2026/10/25 17:08:41:3926174", "MelveVo.SquarespaceMigrationToolkit base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
	/// <summary>
	/// Up and Down check tables under these names, so each must match the name TableFor gives its
	/// entity; if one differs, its check never finds the table and Up tries to create it again.
	/// </summary>
	private const string RunTable = "SquarespaceMigrationRun";
	private const string StepTable = "SquarespaceMigrationStep";
	private const string StagingTable = "SquarespaceMigrationStaging";
	private const string MapTable = "SquarespaceMigrationMap";
	private const string RedirectTable = "SquarespaceMigrationRedirect";
	private const string LogTable = "SquarespaceMigrationLog";

	// ---- helper: checks whether an index already exists ----------
	bool Exists(string table, string index) => Schema.Table(table).Index(index).Exists();

	/// <summary>
	/// Each guard makes its step repeatable. For example, if the Run table exists but the Log table
	/// does not, only the Log table and any indexes missing by name are created.
	/// </summary>
	public override void Up()
	{
		//tables
		if (!Schema.Table(RunTable).Column(nameof(MigrationRun.Id)).Exists())
			this.TableFor<MigrationRun>();
		if (!Schema.Table(StepTable).Column(nameof(MigrationStep.Id)).Exists())
			this.TableFor<MigrationStep>();
		if (!Schema.Table(StagingTable).Column(nameof(MigrationStaging.Id)).Exists())
			this.TableFor<MigrationStaging>();
		if (!Schema.Table(MapTable).Column(nameof(MigrationMap.Id)).Exists())
			this.TableFor<MigrationMap>();
		if (!Schema.Table(RedirectTable).Column(nameof(MigrationRedirect.Id)).Exists())
			this.TableFor<MigrationRedirect>();
		if (!Schema.Table(LogTable).Column(nameof(MigrationLog.Id)).Exists())
			this.TableFor<MigrationLog>();

		// Indexes
		if (!Exists(RunTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRun_ResourceType_State"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRun_ResourceType_State")
				.OnTable(RunTable)
				.OnColumn(nameof(MigrationRun.StoreId)).Ascending()
				.OnColumn(nameof(MigrationRun.StatusId)).Ascending()
				.WithOptions().NonClustered();

		// Descending on CreatedOnUtc, so the index is stored newest-first and matches listings of
		// runs in that order.
		if (!Exists(RunTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRun_CreatedOnUtc"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRun_CreatedOnUtc")
				.OnTable(RunTable)
				.OnColumn(nameof(MigrationRun.CreatedOnUtc)).Descending()
				.WithOptions().NonClustered();

		// Unique on RunId plus StepTypeId: a run can hold at most one step row per step type, and
		// inserting a second row for the same pair fails.
		if (!Exists(StepTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStep_RunId_StepOrder"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStep_RunId_StepOrder")
				.OnTable(StepTable)
				.OnColumn(nameof(MigrationStep.RunId)).Ascending()
				.OnColumn(nameof(MigrationStep.StepTypeId)).Ascending()
				.WithOptions().Unique()
				.WithOptions().NonClustered();

		// Columns run RunId, StepTypeId, StatusId, then Id, so rows of one run, step type and
		// status are found together and read in Id order.
		if (!Exists(StagingTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStaging_RunId_ResourceType_State_BatchNumber"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStaging_RunId_ResourceType_State_BatchNumber")
				.OnTable(StagingTable)
				.OnColumn(nameof(MigrationStaging.RunId)).Ascending()
				.OnColumn(nameof(MigrationStaging.StepTypeId)).Ascending()
				.OnColumn(nameof(MigrationStaging.StatusId)).Ascending()
				.OnColumn(nameof(MigrationStaging.Id)).Ascending()
				.WithOptions().NonClustered();

		// Covers only RunId and EntityTypeId, so lookups by run and entity type use it.
		if (!Exists(StagingTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStaging_RunId_EntityKind_NaturalKey"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStaging_RunId_EntityKind_NaturalKey")
				.OnTable(StagingTable)
				.OnColumn(nameof(MigrationStaging.RunId)).Ascending()
				.OnColumn(nameof(MigrationStaging.EntityTypeId)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(StagingTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStaging_RunId_EntityKind_TargetEntityId"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStaging_RunId_EntityKind_TargetEntityId")
				.OnTable(StagingTable)
				.OnColumn(nameof(MigrationStaging.RunId)).Ascending()
				.OnColumn(nameof(MigrationStaging.EntityTypeId)).Ascending()
				.WithOptions().NonClustered();

		// Unique per StoreId and SourceKey: within a store each source key maps to one row, and
		// inserting a duplicate pair fails.
		if (!Exists(MapTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_SourceSystem_EntityKind_SourceNaturalKey"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_SourceSystem_EntityKind_SourceNaturalKey")
				.OnTable(MapTable)
				.OnColumn(nameof(MigrationMap.StoreId)).Ascending()
				.OnColumn(nameof(MigrationMap.SourceKey)).Ascending()
				.WithOptions().Unique()
				.WithOptions().NonClustered();

		// Finds map rows from the target side by NopEntityName and NopEntityId, with no store
		// column in the key.
		if (!Exists(MapTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_TargetEntityKind_TargetEntityId"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_TargetEntityKind_TargetEntityId")
				.OnTable(MapTable)
				.OnColumn(nameof(MigrationMap.NopEntityName)).Ascending()
				.OnColumn(nameof(MigrationMap.NopEntityId)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(MapTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_SourceSystem_TargetEntityKind_EntityKind"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_SourceSystem_TargetEntityKind_EntityKind")
				.OnTable(MapTable)
				.OnColumn(nameof(MigrationMap.StoreId)).Ascending()
				.OnColumn(nameof(MigrationMap.NopEntityName)).Ascending()
				.OnColumn(nameof(MigrationMap.EntityTypeId)).Ascending()
				.WithOptions().NonClustered();

		// Source paths are matched by SourcePathHash within a store rather than by the path text.
		if (!Exists(MapTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_SourceId"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_SourceId")
				.OnTable(MapTable)
				.OnColumn(nameof(MigrationMap.StoreId)).Ascending()
				.OnColumn(nameof(MigrationMap.SourcePathHash)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(MapTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_RunId"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_RunId")
				.OnTable(MapTable)
				.OnColumn(nameof(MigrationMap.RunId)).Ascending()
				.WithOptions().NonClustered();

		// Slug alone, not scoped by store, so a slug lookup spans every store's map rows.
		if (!Exists(MapTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_PrimarySlug"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_PrimarySlug")
				.OnTable(MapTable)
				.OnColumn(nameof(MigrationMap.Slug)).Ascending()
				.WithOptions().NonClustered();

		// Unique on SourcePathHash then StoreId: each hash value can have only one redirect row
		// per store.
		if (!Exists(RedirectTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRedirect_FromPath_FromMethod"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRedirect_FromPath_FromMethod")
				.OnTable(RedirectTable)
				.OnColumn(nameof(MigrationRedirect.SourcePathHash)).Ascending()
				.OnColumn(nameof(MigrationRedirect.StoreId)).Ascending()
				.WithOptions().Unique()
				.WithOptions().NonClustered();

		if (!Exists(RedirectTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRedirect_RunId"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRedirect_RunId")
				.OnTable(RedirectTable)
				.OnColumn(nameof(MigrationRedirect.RunId)).Ascending()
				.WithOptions().NonClustered();

		// RunId then CreatedOnUtc ascending returns one run's log entries in time order.
		if (!Exists(LogTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationLog_RunId_CreatedOnUtc"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationLog_RunId_CreatedOnUtc")
				.OnTable(LogTable)
				.OnColumn(nameof(MigrationLog.RunId)).Ascending()
				.OnColumn(nameof(MigrationLog.CreatedOnUtc)).Ascending()
				.WithOptions().NonClustered();

		// Keyed on CreatedOnUtc descending only, so it orders log entries newest-first across all
		// runs.
		if (!Exists(LogTable, "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationLog_RunId_Level"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationLog_RunId_Level")
				.OnTable(LogTable)
				.OnColumn(nameof(MigrationLog.CreatedOnUtc)).Descending()
				.WithOptions().NonClustered();
	}

	/// <summary>
	/// Drops only the tables and relies on their indexes going with them; nothing here removes an
	/// index by name.
	/// </summary>
	public override void Down()
	{
		// The Run table is listed last, so it is dropped after the tables that carry a RunId
		// column.
		var tables = new[]
		{
			MapTable,
			RedirectTable,
			LogTable,
			StagingTable,
			StepTable,
			RunTable
		};
		// Checking the literal "Id" column lets Down run again after a partial drop without
		// failing on tables already removed.
		foreach (var table in tables)
			if (Schema.Table(table).Column("Id").Exists()) Delete.Table(table);
	}
}
