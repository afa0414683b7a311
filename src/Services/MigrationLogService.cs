namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

using System.Linq.Expressions;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using Nop.Core;
using Nop.Data;
/// <summary>
/// Persistence for migration log rows. Logging is best-effort:
/// any failure to write a log row never throws back into migration flow.
/// </summary>
public class MigrationLogService
{
    protected readonly IRepository<MigrationLog> _logRepository;
    protected readonly ZENDATRALogger _zendatraLogger;

    public MigrationLogService(ZENDATRALogger zendatraLogger,
        IRepository<MigrationLog> logRepository)
    {
        _zendatraLogger = zendatraLogger;
        _logRepository = logRepository;
    }
    #region Get

    /// <summary>
    /// Appends a log row.
    /// </summary>
    public virtual async Task LogAsync(SquarespaceMigrationSettings settings, int runId,
        MigrationStepType? stepType, MigrationLogLevel logLevel, string message,
        string? details = null, SquarespaceEntityType? entityType = null,
        string? gid = null, int nopEntityId = 0)
    {

        if (settings.showDebugInfo)
            await _zendatraLogger.LogMessageAsync(
            @$"-- runId: {runId}|stepType: {stepType}|logLevel: {logLevel}|
                entityType: {entityType}|gid: {gid}|nopEntityId: {nopEntityId}|
                message: {message}"
            + (string.IsNullOrEmpty(details) ? string.Empty : Environment.NewLine + SquarespaceClient.Truncate(details, 20000)));

        if ((settings.LogMode == MigrationLogMode.ErrorsOnly && logLevel < MigrationLogLevel.Error) ||
            (settings.LogMode == MigrationLogMode.WarningsAndErrors && logLevel < MigrationLogLevel.Warning))
            return;

        try
        {
            var log = new MigrationLog
            {
                RunId = runId,
                StepTypeId = (int?)stepType ?? 0,
                LogLevel = logLevel,
                EntityTypeId = (int?)entityType ?? 0,
                SourceKey = CommonHelper.EnsureMaximumLength(gid, SquarespaceMigrationDefaults.KeyMaxLength),
                NopEntityId = nopEntityId,
                Message = CommonHelper.EnsureMaximumLength(message ?? string.Empty, 4000),
                Details = SquarespaceClient.Truncate(details, SquarespaceMigrationDefaults.MaxLoggedBodyLength),
                CreatedOnUtc = DateTime.UtcNow
            };

            await _logRepository.InsertAsync(log, false);
        }
        catch (Exception ex)
        {
            await _zendatraLogger.LogMessageAsync($"MigrationLogService.LogAsync: {ex.Message}");
        }
    }

    /// <summary>
    /// Searches migration logs with optional filters, paginated, newest first.
    /// </summary>
    public virtual async Task<IPagedList<MigrationLog>> SearchAsync(
        DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int? runId = null, int? stepTypeId = null, int? logLevelId = null,
        int? entityTypeId = null, string? searchText = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _logRepository.Table;

        if (createdFromUtc.HasValue)
            query = query.Where(l => l.CreatedOnUtc >= createdFromUtc.Value);

        if (createdToUtc.HasValue)
            query = query.Where(l => l.CreatedOnUtc <= createdToUtc.Value);

        if (runId.HasValue)
            query = query.Where(l => l.RunId == runId.Value);

        if (stepTypeId.HasValue)
            query = query.Where(l => l.StepTypeId == stepTypeId.Value);

        if (logLevelId.HasValue)
            query = query.Where(l => l.LogLevelId == logLevelId.Value);

        if (entityTypeId.HasValue)
            query = query.Where(l => l.EntityTypeId == entityTypeId.Value);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim();
            query = query.Where(l => l.SourceKey.Contains(text) || l.Message.Contains(text));
        }

        query = query.OrderByDescending(l => l.CreatedOnUtc).ThenByDescending(l => l.Id);

        return await query.ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Gets the most recent log rows of a run (newest first), bounded by count.
    /// </summary>
    public virtual async Task<IList<MigrationLog>> GetLastAsync(int runId, int count)
    {
        return await _logRepository.Table
            .Where(l => l.RunId == runId)
            .OrderByDescending(l => l.Id)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the number of error-level rows per distinct message for a run, the most frequent first.
    /// </summary>
    public virtual async Task<IList<(string Message, int Count)>> GetTopErrorsAsync(int runId, int count)
    {
        var errorLevel = (int)MigrationLogLevel.Error;

        var rows = await _logRepository.Table
            .Where(l => l.RunId == runId && l.LogLevelId == errorLevel)
            .GroupBy(l => l.Message)
            .Select(g => new { Message = g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count)
            .Take(count)
            .ToListAsync();

        return rows.Select(item => (item.Message, item.Count)).ToList();
    }

    /// <summary>
    /// Gets a log row by identifier.
    /// </summary>
    public virtual async Task<MigrationLog?> GetByIdAsync(int id)
    {
        return await _logRepository.GetByIdAsync(id);
    }
    #endregion

    #region Command

    /// <summary>
    /// Deletes a log row.
    /// </summary>
    public virtual async Task DeleteAsync(MigrationLog logItem)
    {
        await _logRepository.DeleteAsync(logItem, false);
    }

    /// <summary>
    /// Deletes the log rows with the given identifiers.
    /// </summary>
    public virtual async Task DeleteAsync(int[] ids)
    {
        foreach (var chunk in ids.Chunk(SquarespaceMigrationDefaults.SqlInChunk))
            await _logRepository.DeleteAsync(l => chunk.Contains(l.Id));
    }

    /// <summary>
    /// Deletes all log rows of a run.
    /// </summary>
    public virtual async Task<int> DeleteByRunAsync(int runId)
    {
        return await _logRepository.DeleteAsync(l => l.RunId == runId);
    }

    /// <summary>
    /// Deletes log rows older than a given date.
    /// </summary>
    public virtual async Task<int> DeleteOlderThanAsync(DateTime createdBeforeUtc)
    {
        return await _logRepository.DeleteAsync(l => l.CreatedOnUtc < createdBeforeUtc);
    }

    /// <summary>
    /// Deletes all log rows.
    /// </summary>
    public virtual async Task ClearAsync()
    {
        await _logRepository.TruncateAsync();
    }
    #endregion
}
