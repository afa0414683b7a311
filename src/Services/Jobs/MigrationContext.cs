/*
 * Holds the state that migration steps share during one run: the run and current step, settings,
 * store, language and currency lookups, the CSV catalog, and a string-keyed cache bag.
 * GetOrAddAsync memoizes the results of async factories in Bag, and GetCount reads a step's count
 * row. StoreId and IsDryRun both read Run, so Run must be set before either is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;

public class MigrationContext
{
    public MigrationRun Run { get; set; } = null!;
    public MigrationStep Step { get; set; } = null!;
    public SquarespaceMigrationSettings Settings { get; set; } = null!;
    public IDictionary<MigrationStepType, MigrationStep> Steps { get; set; } = new Dictionary<MigrationStepType, MigrationStep>();
    public IList<ConnectionCountModel> Counts { get; set; } = new List<ConnectionCountModel>();
    public Store? TargetStore { get; set; }
    public IList<Language> Languages { get; set; } = new List<Language>();
    public Language? DefaultLanguage { get; set; }
    public SiteInfo? Site { get; set; }
    public Currency? PrimaryCurrency { get; set; }
    public Currency? SiteCurrency { get; set; }
    public int StoreId => Run.StoreId;
    public CsvCatalog? Csv { get; set; }
    public bool CsvRead { get; set; }
    public Dictionary<string, object> Bag { get; } = new(StringComparer.Ordinal);
    public HashSet<string> WarnedOnce { get; } = new(StringComparer.Ordinal);
    public string? BlogSlug { get; set; }
    public bool IsDryRun => Run.Mode == MigrationRunMode.Preview;
    public CancellationToken CancellationToken { get; set; }
    public DateTime LastRequestCheckUtc { get; set; } = DateTime.MinValue;
    public DateTime LastHeartbeatUtc { get; set; } = DateTime.MinValue;

    public async Task<T?> GetOrAddAsync<T>(string key, Func<Task<T>> factory)
    {
        // A cached entry is reused only when it is a T. A stored null, or a value of another type
        // under the same key, makes the factory run again and overwrite the entry.
        if (Bag.TryGetValue(key, out var cached) && cached is T typed) return typed;
        var value = await factory();
        Bag[key] = value!;
        return value;
    }

    public (int? count, bool atLeast) GetCount(MigrationStepType stepType)
    {
        var row = Counts.FirstOrDefault(item => item.StepType == stepType);
        // With no matching row this yields (null, false). If several rows share a step type, the
        // first one wins.
        return (row?.Count, row?.AtLeast ?? false);
    }
}
