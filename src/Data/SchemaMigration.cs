using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Data;

[NopMigration("2026/10/25 17:08:41:3926174", "MelveVo.SquarespaceMigrationToolkit base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
	private const string RunTable = "ZENDATRA_SquarespaceMigration_Run";
	private const string StepTable = "ZENDATRA_SquarespaceMigration_Step";
	private const string StagingTable = "ZENDATRA_SquarespaceMigration_Staging";
	private const string MapTable = "ZENDATRA_SquarespaceMigration_Map";
	private const string RedirectTable = "ZENDATRA_SquarespaceMigration_Redirect";
	private const string LogTable = "ZENDATRA_SquarespaceMigration_Log";

	// ---- helper: checks whether an index already exists ----------
	bool Exists(string table, string index) => Schema.Table(table).Index(index).Exists();

	public override void Up()
	{
		//tables
		if (!Schema.Table(nameof(MigrationRun)).Column(nameof(MigrationRun.Id)).Exists())
			this.TableFor<MigrationRun>();
		if (!Schema.Table(nameof(MigrationStep)).Column(nameof(MigrationStep.Id)).Exists())
			this.TableFor<MigrationStep>();
		if (!Schema.Table(nameof(MigrationStaging)).Column(nameof(MigrationStaging.Id)).Exists())
			this.TableFor<MigrationStaging>();
		if (!Schema.Table(nameof(MigrationMap)).Column(nameof(MigrationMap.Id)).Exists())
			this.TableFor<MigrationMap>();
		if (!Schema.Table(nameof(MigrationRedirect)).Column(nameof(MigrationRedirect.Id)).Exists())
			this.TableFor<MigrationRedirect>();
		if (!Schema.Table(nameof(MigrationLog)).Column(nameof(MigrationLog.Id)).Exists())
			this.TableFor<MigrationLog>();

		// Indexes
		if (!Exists(nameof(MigrationRun), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRun_ResourceType_State"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRun_ResourceType_State")
				.OnTable(nameof(MigrationRun))
				.OnColumn(nameof(MigrationRun.ResourceType)).Ascending()
				.OnColumn(nameof(MigrationRun.State)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationRun), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRun_CreatedOnUtc"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRun_CreatedOnUtc")
				.OnTable(nameof(MigrationRun))
				.OnColumn(nameof(MigrationRun.CreatedOnUtc)).Descending()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationStep), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStep_RunId_StepOrder"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStep_RunId_StepOrder")
				.OnTable(nameof(MigrationStep))
				.OnColumn(nameof(MigrationStep.MigrationRunId)).Ascending()
				.OnColumn(nameof(MigrationStep.StepOrder)).Ascending()
				.WithOptions().Unique()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationStaging), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStaging_RunId_ResourceType_State_BatchNumber"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStaging_RunId_ResourceType_State_BatchNumber")
				.OnTable(nameof(MigrationStaging))
				.OnColumn(nameof(MigrationStaging.MigrationRunId)).Ascending()
				.OnColumn(nameof(MigrationStaging.ResourceType)).Ascending()
				.OnColumn(nameof(MigrationStaging.State)).Ascending()
				.OnColumn(nameof(MigrationStaging.Id)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationStaging), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStaging_RunId_EntityKind_NaturalKey"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStaging_RunId_EntityKind_NaturalKey")
				.OnTable(nameof(MigrationStaging))
				.OnColumn(nameof(MigrationStaging.MigrationRunId)).Ascending()
				.OnColumn(nameof(MigrationStaging.EntityKind)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationStaging), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStaging_RunId_EntityKind_TargetEntityId"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationStaging_RunId_EntityKind_TargetEntityId")
				.OnTable(nameof(MigrationStaging))
				.OnColumn(nameof(MigrationStaging.MigrationRunId)).Ascending()
				.OnColumn(nameof(MigrationStaging.EntityKind)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationMap), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_SourceSystem_EntityKind_SourceNaturalKey"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_SourceSystem_EntityKind_SourceNaturalKey")
				.OnTable(nameof(MigrationMap))
				.OnColumn(nameof(MigrationMap.SourceSystem)).Ascending()
				.OnColumn(nameof(MigrationMap.SourceNaturalKey)).Ascending()
				.WithOptions().Unique()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationMap), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_TargetEntityKind_TargetEntityId"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_TargetEntityKind_TargetEntityId")
				.OnTable(nameof(MigrationMap))
				.OnColumn(nameof(MigrationMap.TargetEntityKind)).Ascending()
				.OnColumn(nameof(MigrationMap.TargetEntityId)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationMap), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_SourceSystem_TargetEntityKind_EntityKind"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_SourceSystem_TargetEntityKind_EntityKind")
				.OnTable(nameof(MigrationMap))
				.OnColumn(nameof(MigrationMap.SourceSystem)).Ascending()
				.OnColumn(nameof(MigrationMap.TargetEntityKind)).Ascending()
				.OnColumn(nameof(MigrationMap.EntityKind)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationMap), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_SourceId"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_SourceId")
				.OnTable(nameof(MigrationMap))
				.OnColumn(nameof(MigrationMap.SourceSystem)).Ascending()
				.OnColumn(nameof(MigrationMap.SourceId)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationMap), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_RunId"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_RunId")
				.OnTable(nameof(MigrationMap))
				.OnColumn(nameof(MigrationMap.MigrationRunId)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationMap), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_PrimarySlug"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationMap_PrimarySlug")
				.OnTable(nameof(MigrationMap))
				.OnColumn(nameof(MigrationMap.PrimarySlug)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationRedirect), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRedirect_FromPath_FromMethod"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRedirect_FromPath_FromMethod")
				.OnTable(nameof(MigrationRedirect))
				.OnColumn(nameof(MigrationRedirect.FromPath)).Ascending()
				.OnColumn(nameof(MigrationRedirect.FromMethod)).Ascending()
				.WithOptions().Unique()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationRedirect), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRedirect_RunId"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationRedirect_RunId")
				.OnTable(nameof(MigrationRedirect))
				.OnColumn(nameof(MigrationRedirect.MigrationRunId)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationLog), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationLog_RunId_CreatedOnUtc"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationLog_RunId_CreatedOnUtc")
				.OnTable(nameof(MigrationLog))
				.OnColumn(nameof(MigrationLog.MigrationRunId)).Ascending()
				.OnColumn(nameof(MigrationLog.CreatedOnUtc)).Ascending()
				.WithOptions().NonClustered();

		if (!Exists(nameof(MigrationLog), "IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationLog_RunId_Level"))
			Create.Index("IX_ZENDATRAMig_ZENDATRA_SquarespaceMigrationLog_RunId_Level")
				.OnTable(nameof(MigrationLog))
				.OnColumn(nameof(MigrationLog.CreatedOnUtc)).Descending()
				.WithOptions().NonClustered();
	}

	public override void Down()
	{
		var tables = new[]
		{
			nameof(MigrationMap),
			nameof(MigrationRedirect),
			nameof(MigrationLog),
			nameof(MigrationStaging),
			nameof(MigrationStep),
			nameof(MigrationRun)
		};
		foreach (var t in tables)
			if (Schema.Table(t).Column("Id").Exists()) Delete.Table(t);
	}
}
