using System.Globalization;
using System.Text.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;

/// <summary>
/// Base class for migrators: step bookkeeping, cancellation, guest customers, currencies,
/// images — everything one migrator needs that several use.
/// </summary>
public abstract class EntityMigratorBase : IEntityMigrator
{
    protected readonly MigrationServices _services;

    protected EntityMigratorBase(MigrationServices services)
    {
        _services = services;
    }

    public abstract MigrationStepType StepType { get; }

    public virtual IEnumerable<StepRequirement> RequiredRequirements => MigrationSteps.GetRequirements(StepType);

    public virtual Task<int?> CountAsync(MigrationContext context)
    {
        return Task.FromResult(context.GetCount(StepType).count);
    }

    public virtual async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        await EndExtractAsync(context);
    }

    public virtual Task LoadAsync(MigrationContext context)
    {
        return Task.CompletedTask;
    }

    public virtual Task PostLoadAsync(MigrationContext context)
    {
        return Task.CompletedTask;
    }

    #region Step bookkeeping

    /// <summary>Saves step progress and refreshes the run heartbeat (the UI reads it via a separate connection).</summary>
    protected async Task SaveStepAsync(MigrationContext context)
    {
        await _services.RunService.UpdateStepAsync(context.Step);
        await HeartbeatAsync(context);
    }

    /// <summary>
    /// Refreshes the cross-process heartbeat and the flags the UI can raise: cancel and pause.
    /// A run without a recent heartbeat is an orphan regardless of what its status column says.
    /// </summary>
    protected async Task HeartbeatAsync(MigrationContext context)
    {
        var (cancelRequested, pauseRequested) = await _services.RunService.GetRequestsAsync(context.Run.Id);
        context.Run.CancelRequested = cancelRequested;
        context.Run.PauseRequested = pauseRequested;
        context.Run.HeartbeatUtc = DateTime.UtcNow;
        context.LastHeartbeatUtc = DateTime.UtcNow;

        if (context.Step != null)
            context.Run.CurrentStepTypeId = context.Step.StepTypeId;

        await _services.RunService.UpdateRunAsync(context.Run);
    }

    /// <summary>
    /// Checks whether the run was cancelled or paused. Throws when it was, so the job stops at
    /// the next safe point. Cancel takes precedence over pause.
    /// </summary>
    protected async Task CheckRequestsAsync(MigrationContext context, bool force = false)
    {
        context.CancellationToken.ThrowIfCancellationRequested();

        // Callers check once per record, so without a throttle every record would cost a query.
        // Hence the throttle.
        if (!force && DateTime.UtcNow - context.LastRequestCheckUtc < TimeSpan.FromSeconds(5))
            return;

        context.LastRequestCheckUtc = DateTime.UtcNow;

        var (cancelRequested, pauseRequested) = await _services.RunService.GetRequestsAsync(context.Run.Id);

        if (cancelRequested)
            throw new MigrationCancelledException();

        if (pauseRequested)
            throw new MigrationPausedException();
    }

    #endregion

    #region Failure threshold

    /// <summary>
    /// Aborts the step when the failed/processed ratio exceeds the run's configured threshold.
    /// </summary>
    protected static void CheckErrorThreshold(MigrationContext context)
    {
        var step = context.Step;
        var thresholdPercent = context.Settings.FailOnErrorThresholdPercent;

        if (thresholdPercent >= 100 || step.Processed < SquarespaceMigrationDefaults.ErrorThresholdMinimumProcessed)
            return;

        if ((decimal)step.Failed * 100 / step.Processed <= thresholdPercent)
            return;

        throw new MigrationStepAbortedException(
            $"{step.Failed} из {step.Processed} объектов с ошибкой — это больше порога в {thresholdPercent}%.");
    }

    #endregion

    #region Log

    protected Task LogAsync(MigrationContext context, MigrationLogLevel level, string message,
        string details = null, SquarespaceEntityType? entityType = null, string sourceKey = null, int nopEntityId = 0)
    {
        return _services.LogService.LogAsync(context.Settings, context.Run.Id, context.Step?.StepType,
            level, message, details, entityType, sourceKey, nopEntityId);
    }

    protected Task WarnAsync(MigrationContext context, string message,
        SquarespaceEntityType? entityType = null, string sourceKey = null, int nopEntityId = 0)
    {
        return LogAsync(context, MigrationLogLevel.Warning, message, entityType: entityType, sourceKey: sourceKey, nopEntityId: nopEntityId);
    }

    /// <summary>
    /// Writes a warning once per run. Used for conditions that repeat on every record — an unknown
    /// country code, say — so that a thousand identical warnings do not bury the useful one.
    /// </summary>
    protected async Task WarnOnceAsync(MigrationContext context, string key, string message)
    {
        if (context.WarnedOnce.Add(key))
            await WarnAsync(context, message);
    }

    #endregion

    #region Extract: shared scaffolding

    /// <summary>
    /// Marks a pending step as extracting and resets its extract progress.
    /// </summary>
    protected async Task BeginExtractAsync(MigrationContext context)
    {
        var step = context.Step;

        if (step.Status != MigrationStepStatus.Pending)
            return;

        step.Status = MigrationStepStatus.Extracting;
        step.StartedOnUtc ??= DateTime.UtcNow;
        step.Extracted = 0;
        step.ExtractCursor = null;
        step.Message = null;

        await SaveStepAsync(context);
    }

    protected async Task EndExtractAsync(MigrationContext context, int? extracted = null)
    {
        var step = context.Step;

        if (extracted.HasValue)
            step.Extracted = extracted.Value;

        step.Status = MigrationStepStatus.Extracted;
        step.Message = null;

        await SaveStepAsync(context);
    }

    /// <summary>
    /// Runs an extract between <see cref="BeginExtractAsync"/> and <see cref="EndExtractAsync"/>;
    /// the action keeps the step's extract counters itself.
    /// </summary>
    protected async Task ExecuteStepAsync(MigrationContext context, Func<MigrationStep, Task> action)
    {
        await BeginExtractAsync(context);
        await action(context.Step);
        await EndExtractAsync(context);
    }

    /// <summary>
    /// Builds one staging row. The parent key is normalized the same way as the row's own key,
    /// so a child can be matched to its parent.
    /// </summary>
    protected static MigrationStaging NewRow(MigrationContext context, SquarespaceEntityType entityType,
        string key, string parentKey, int sortOrder, string json)
    {
        return new MigrationStaging
        {
            RunId = context.Run.Id,
            StepType = context.Step.StepType,
            EntityType = entityType,
            SourceKey = SquarespaceKey.StagingKey(key),
            ParentKey = SquarespaceKey.StagingKey(parentKey),
            SortOrder = sortOrder,
            Json = json ?? "{}",
            Status = StagingStatus.Pending,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Writes rows to staging, first removing earlier copies of the same root rows when asked.
    /// Inserts go in chunks.
    /// </summary>
    protected async Task StoreRowsAsync(MigrationContext context, IList<MigrationStaging> rows, bool replace)
    {
        if (replace)
        {
            // Only the rows of root objects are cleared before they are written again.
            var rootKeys = rows.Where(row => string.IsNullOrEmpty(row.ParentKey)).Select(row => row.SourceKey).ToList();

            var removed = await _services.StagingService.DeleteByKeysAsync(context.Run.Id,
                new[] { context.Step.StepType }, rootKeys);

            if (removed > 0)
                await LogAsync(context, MigrationLogLevel.Warning,
                    $"{removed} строк выгрузки заменены свежими: предыдущий extract был прерван посреди записи страницы.");
        }

        foreach (var chunk in rows.Chunk(SquarespaceMigrationDefaults.StagingInsertBatch))
            await _services.StagingService.InsertBatchAsync(chunk);
    }

    #endregion

    #region Extract: paged API

    /// <summary>
    /// Pages through a list endpoint and flattens each page into staging rows.
    /// <para>
    /// The cursor makes this resumable: it is saved with each page, and on a restart the listing
    /// carries on from the saved cursor rather than going back to page one.
    /// </para>
    /// <para>
    /// The running position is kept in the context bag as well, because a single extract step can
    /// make several passes, each checkpointed under its own cursor prefix.
    /// </para>
    /// </summary>
    protected async Task<int> ExtractPagedAsync(MigrationContext context, string path,
        IDictionary<string, string> firstPageQuery, string listProperty,
        Func<JsonElement, int, Task<IList<MigrationStaging>>> flatten,
        string cursorPrefix = null, SquarespaceEntityType[] phaseTypes = null,
        Func<IList<JsonElement>, Task<IList<JsonElement>>> preparePage = null)
    {
        var step = context.Step;

        // Phases share one checkpoint; the prefix tells their cursors apart.
        var prefix = cursorPrefix ?? string.Empty;
        var restarted = false;

        while (true)
        {
            // The position a phase resumes from lives in the bag for as long as the plan runs;
            // a fresh plan seeds it from the checkpoint.
            var positionKey = $"#pos:{step.StepType}:{prefix}";
            var resumeFrom = step.ExtractCursor?.StartsWith(prefix, StringComparison.Ordinal) == true
                && step.ExtractCursor.Length > prefix.Length
                    ? step.ExtractCursor[prefix.Length..]
                    : null;

            var roots = context.Bag.TryGetValue(positionKey, out var cached) && cached is int counted
                ? counted
                : resumeFrom == null ? 0 : step.Extracted;

            // A resumed run must replace the rows of the interrupted page; a fresh run on an empty
            // step has nothing to clear.
            var replaceFirstPage = !string.IsNullOrEmpty(resumeFrom) || step.Extracted > 0;

            try
            {
                await foreach (var page in _services.PagedReader.ReadPagesAsync(context.Settings, path, firstPageQuery, listProperty, resumeFrom, context.CancellationToken))
                {
                    var items = page.Items;

                    // Lets the caller enrich or filter a page before it is flattened.
                    if (preparePage != null)
                        items = await preparePage(items);

                    var rows = new List<MigrationStaging>();

                    foreach (var item in items)
                    {
                        rows.AddRange(await flatten(item, roots));
                        roots++;
                    }

                    await StoreRowsAsync(context, rows, replaceFirstPage);
                    replaceFirstPage = false;

                    context.Bag[positionKey] = roots;
                    step.Extracted = Math.Max(step.Extracted, roots);
                    step.ExtractCursor = prefix + (page.Cursor ?? string.Empty);
                    step.Message = $"Выгружено записей: {roots.ToString(SquarespaceMigrationDefaults.Culture)}.";

                    await SaveStepAsync(context);
                    await CheckRequestsAsync(context);
                }

                return roots;
            }
            catch (SquarespaceApiException ex) when (ex.IsBadRequest && !string.IsNullOrEmpty(resumeFrom) && !restarted)
            {
                // A saved cursor can go stale between runs and be rejected by the API. Rather than
                // fail the step, discard it along with this phase's staging rows and restart the
                // phase from the first page.
                restarted = true;

                await WarnAsync(context,
                    $"Сохранённый курсор пагинации устарел и был отвергнут API ({ex.Message}). Список этого шага загружен заново с первой страницы.");

                if (phaseTypes == null)
                    await _services.StagingService.DeleteStepAsync(context.Run.Id, step.StepType);
                else
                    await _services.StagingService.DeleteStepAsync(context.Run.Id, step.StepType, phaseTypes);

                context.Bag.Remove(positionKey);
                step.ExtractCursor = prefix;

                if (phaseTypes == null)
                    step.Extracted = 0;

                await SaveStepAsync(context);

                // The outer loop re-enters with the cursor now cleared.
            }
        }
    }

    /// <summary>Same as <see cref="ExtractPagedAsync"/> but for offset pagination.</summary>
    protected async Task<int> ExtractOffsetPagedAsync(MigrationContext context, string path,
        IDictionary<string, string> query, string listProperty, int pageSize,
        Func<JsonElement, int, Task<IList<MigrationStaging>>> flatten)
    {
        var step = context.Step;
        var roots = int.TryParse(step.ExtractCursor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var offset) ? offset : 0;
        var replaceFirstPage = offset > 0;

        await foreach (var page in _services.PagedReader.ReadOffsetPagesAsync(context.Settings, path, query, listProperty, offset, pageSize, context.CancellationToken))
        {
            var rows = new List<MigrationStaging>();

            foreach (var item in page.Items)
            {
                rows.AddRange(await flatten(item, roots));
                roots++;
            }

            await StoreRowsAsync(context, rows, replaceFirstPage);
            replaceFirstPage = false;

            step.Extracted = roots;
            step.ExtractCursor = page.Cursor;
            step.Message = $"Выгружено записей: {roots.ToString(SquarespaceMigrationDefaults.Culture)}.";

            await SaveStepAsync(context);
            await CheckRequestsAsync(context);
        }

        return roots;
    }

    #endregion

    #region Extract: direct site export

    /// <summary>
    /// Reads the uploaded site export (a WordPress export file) and writes its items to staging in
    /// batches, resuming after the last item written.
    /// </summary>
    protected async Task<int> ExtractFromSiteExportAsync(MigrationContext context,
        Func<System.Text.Json.Nodes.JsonObject, int, IList<MigrationStaging>> flatten)
    {
        var step = context.Step;

        if (!_services.UploadedFileService.Exists(context.StoreId, UploadKind.SiteExport))
            throw new MigrationStepSkippedException(
                $"Выгрузка сайта не подключена. Загрузите её на вкладке «Подключения» к ноде «{Environment.MachineName}», поле «Выгрузка сайта (.xml)».");

        var skip = int.TryParse(step.ExtractCursor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var resumedAt) ? resumedAt : 0;
        var roots = skip > 0 ? step.Extracted : 0;
        var replaceFirstBatch = skip > 0;
        var index = 0;
        var batch = new List<MigrationStaging>();

        async Task FlushAsync()
        {
            await StoreRowsAsync(context, batch, replaceFirstBatch);
            replaceFirstBatch = false;
            batch.Clear();

            step.Extracted = roots;
            step.ExtractCursor = index.ToString(CultureInfo.InvariantCulture);
            step.Message = $"Выгружено записей: {roots.ToString(SquarespaceMigrationDefaults.Culture)}.";

            await SaveStepAsync(context);
            await CheckRequestsAsync(context);
        }

        await using var stream = _services.UploadedFileService.OpenRead(context.StoreId, UploadKind.SiteExport);
        var reader = new WordPressExportReader();

        foreach (var node in reader.Read(stream))
        {
            index++;

            if (index <= skip)
                continue;

            var rows = flatten(node, roots);

            if (rows != null && rows.Any())
            {
                batch.AddRange(rows);
                roots++;
            }

            if (batch.Count >= 100)
                await FlushAsync();
        }

        // Remembered for resolving links back to the site later in the run.
        context.Bag["#channel-link"] = reader.ChannelLink ?? reader.BaseSiteUrl;

        await FlushAsync();

        return roots;
    }

    #endregion

    #region Load: shared

    /// <summary>
    /// The load loop shared by the migrators: pages through the pending staging rows of the given
    /// types in id order, lets <paramref name="prepare"/> look at each batch first, loads every row
    /// with <paramref name="load"/> and records the row's state, the step counters and the
    /// nopCommerce id. After each batch the error threshold is checked and the progress saved;
    /// pause and cancel are honoured between rows.
    /// </summary>
    protected async Task LoadRootsAsync(MigrationContext context, SquarespaceEntityType[] entityTypes, int batchSize,
        Func<IList<MigrationStaging>, Task> prepare, Func<MigrationStaging, JsonElement, Task<LoadResult>> load)
    {
        var step = context.Step;

        if (step.Status != MigrationStepStatus.Loading)
        {
            step.Status = MigrationStepStatus.Loading;
            step.LastStagingId = 0;
            await SaveStepAsync(context);
        }

        while (true)
        {
            var batch = await _services.StagingService.GetPendingBatchAsync(context.Run.Id, step.StepType, entityTypes,
                step.LastStagingId, batchSize);

            if (!batch.Any())
                break;

            if (prepare != null)
                await prepare(batch);

            var done = new List<MigrationStaging>();

            try
            {
                foreach (var row in batch)
                {
                    await CheckRequestsAsync(context);

                    try
                    {
                        var result = await load(row, SquarespaceJson.Parse(row.Json));

                        row.NopEntityId = result.NopEntityId;
                        row.Error = result.Message;

                        switch (result.Outcome)
                        {
                            case LoadOutcome.Inserted:
                                row.Status = StagingStatus.Loaded;
                                step.Succeeded++;
                                break;
                            case LoadOutcome.Updated:
                                row.Status = StagingStatus.Loaded;
                                step.Updated++;
                                break;
                            default:
                                row.Status = StagingStatus.Skipped;
                                step.Skipped++;

                                if (!string.IsNullOrEmpty(result.Message))
                                    await LogAsync(context, MigrationLogLevel.Info, $"Пропущено: {result.Message}",
                                        entityType: row.EntityType, sourceKey: row.SourceKey, nopEntityId: result.NopEntityId);
                                break;
                        }
                    }
                    catch (Exception exception) when (exception is not (OperationCanceledException or MigrationPausedException
                        or MigrationStepAbortedException or MigrationStepSkippedException))
                    {
                        row.Status = StagingStatus.Failed;
                        row.Error = exception.Message;
                        step.Failed++;

                        await LogAsync(context, MigrationLogLevel.Error, exception.Message, exception.ToString(),
                            row.EntityType, row.SourceKey);
                    }

                    step.Processed++;
                    step.LastStagingId = row.Id;
                    done.Add(row);
                }
            }
            finally
            {
                // Rows and counters are saved together, so a paused or cancelled step resumes where it stopped.
                await _services.StagingService.UpdateAsync(done);
                step.Message = $"Обработано записей: {step.Processed.ToString(SquarespaceMigrationDefaults.Culture)}.";
                await SaveStepAsync(context);
            }

            CheckErrorThreshold(context);
            await CheckRequestsAsync(context);
        }
    }

    protected static bool ShouldUpdate(MigrationContext context, MigrationMap map, DateTime? modifiedOnUtc, string contentHash)
    {
        if (map == null)
            return true;

        if (string.IsNullOrEmpty(map.ContentHash))
            return true;

        if (!context.Settings.OverwriteExisting)
            return false;

        if (context.Settings.UpdateOnlyChanged
            && !string.IsNullOrEmpty(contentHash)
            && string.Equals(map.ContentHash, contentHash, StringComparison.OrdinalIgnoreCase))
        {
            // The content is unchanged: skip it unless the source reports a newer modification.
            if (!modifiedOnUtc.HasValue || map.SourceModifiedUtc.HasValue && modifiedOnUtc.Value <= map.SourceModifiedUtc.Value)
                return false;
        }

        return true;
    }

    /// <summary>Links a freshly created entity to the target store when mapping is on.</summary>
    protected async Task SaveStoreMappingAsync<TEntity>(MigrationContext context, TEntity entity)
        where TEntity : BaseEntity, IStoreMappingSupported
    {
        if (!context.Settings.LimitToTargetStore || !entity.LimitedToStores)
            return;

        var storeIds = await _services.StoreMappingService.GetStoresIdsWithAccessAsync(entity);

        if (!storeIds.Contains(context.StoreId))
            await _services.StoreMappingService.InsertStoreMappingAsync(entity, context.StoreId);
    }

    #endregion

    #region Load: customers

    protected async Task<Customer> GetCustomerByEmailAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return null;

        var customer = await _services.CustomerService.GetCustomerByEmailAsync(email);

        // A deleted account may share its email with a live one; prefer the live one.
        if (customer?.Deleted == true)
            return (await _services.CustomerService.GetAllCustomersAsync(email: email))
                .FirstOrDefault(item => string.Equals(item.Email, email, StringComparison.OrdinalIgnoreCase) && !item.Deleted) ?? customer;

        return customer;
    }

    /// <summary>
    /// Resolves a Squarespace buyer to a nopCommerce customer: an existing registered account with
    /// the same email, or a guest customer created for it.
    /// <para>Guests are remembered in the migration map: one per email address.</para>
    /// </summary>
    protected async Task<Customer> GetOrCreateGuestByEmailAsync(MigrationContext context, string email,
        string firstName, string lastName, string phone, DateTime? createdOnUtc, string adminComment)
    {
        email = email?.Trim().ToLowerInvariant();

        var hasEmail = !string.IsNullOrEmpty(email) && CommonHelper.IsValidEmail(email);
        var key = hasEmail
            ? SquarespaceKey.ForGuest(email)
            : SquarespaceKey.For(SquarespaceEntityType.OrderCustomer,
                SquarespaceKey.Hash((firstName + " " + lastName).Trim()).Substring(0, 32).ToLowerInvariant());

        var mapped = await _services.MapService.GetAsync(context.StoreId, key);
        var existing = mapped == null ? null : await _services.CustomerService.GetCustomerByIdAsync(mapped.NopEntityId);

        if (existing != null && !existing.Deleted)
            return existing;

        // Reuse an existing account for this email rather than creating a second pile of orders,
        // and record that this was never ours: rolling back must leave the real account standing.
        var createdByPlugin = true;

        var customer = hasEmail ? await GetCustomerByEmailAsync(email) : null;

        if (customer != null && !customer.Deleted && await _services.CustomerService.IsRegisteredAsync(customer))
        {
            createdByPlugin = false;
        }
        else
        {
            customer = await _services.CustomerService.InsertGuestCustomerAsync();

            customer.Email = null; // the address is kept in the admin comment only
            customer.FirstName = CommonHelper.EnsureMaximumLength(firstName, 1000);
            customer.LastName = CommonHelper.EnsureMaximumLength(lastName, 1000);
            customer.Phone = CommonHelper.EnsureMaximumLength(phone, 1000);
            customer.RegisteredInStoreId = context.StoreId;
            customer.CreatedOnUtc = createdOnUtc ?? DateTime.UtcNow;
            customer.LastActivityDateUtc = customer.CreatedOnUtc;
            customer.AdminComment = hasEmail ? adminComment + $" Email: {email}." : adminComment;

            await _services.CustomerService.UpdateCustomerAsync(customer);
        }

        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.OrderCustomer, key, null, customer.Id, context.Run.Id, createdByPlugin, slug: hasEmail ? email : null);

        return customer;
    }

    #endregion

    #region Load: HTML and images

    /// <summary>Runs body HTML through the configured cleaning options and returns it ready to store.</summary>
    protected async Task<string> CleanHtmlAsync(MigrationContext context, string html, string name)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        if (context.Settings.UnwrapSquarespaceBlocks)
            html = HtmlHelper.UnwrapSquarespaceBlocks(html);

        html = await _services.ContentImageService.ProcessAsync(context, html, name);
        html = HtmlHelper.Sanitize(html, context.Settings.SanitizeHtml);

        return html?.Trim() ?? string.Empty;
    }

    protected static string GetSourcePath(MigrationContext context, string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        // A site-relative path is matched as it stands; only protocol-relative URLs are treated
        // as absolute.
        if (url.StartsWith('/') && !url.StartsWith("//", StringComparison.Ordinal))
        {
            var local = MigrationRedirectService.NormalizePath(url);
            return local == "/" ? null : local;
        }

        if (!Uri.TryCreate(url.StartsWith("//", StringComparison.Ordinal) ? "https:" + url : url, UriKind.Absolute, out var uri))
            return null;

        var host = SiteInfo.GetBareHost(uri.ToString());

        // Only links back into this site belong to it. Some feeds carry other links too, and
        // treating them as part of the site would misfile every external reference.
        var ourHosts = new[] { context.Site?.SiteUrl, context.Settings.SiteUrl, context.Bag.GetValueOrDefault("#channel-link") as string }
            .Select(SiteInfo.GetBareHost)
            .Where(item => !string.IsNullOrEmpty(item))
            .ToList();

        if (ourHosts.Any()
            && !ourHosts.Contains(host, StringComparer.OrdinalIgnoreCase)
            && !host.EndsWith(".squarespace.com", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var localPath = MigrationRedirectService.NormalizePath(uri.AbsolutePath);
        return localPath == "/" ? null : localPath;
    }

    #endregion

    #region Currency

    /// <summary>
    /// Converts an amount from the Squarespace store's currency into the target store's primary
    /// currency, using the rate configured in nopCommerce. When there is nothing to convert — no
    /// recorded currency, or it already is the primary one — the amount passes through unchanged.
    /// </summary>
    protected async Task<decimal> ToPrimaryAsync(MigrationContext context, decimal amount)
    {
        var rate = await context.GetOrAddAsync("#currency-rate", async () =>
        {
            if (context.SiteCurrency == null
                || context.PrimaryCurrency == null
                || context.SiteCurrency.Id == context.PrimaryCurrency.Id)
                return 1M;

            return await _services.CurrencyService.ConvertToPrimaryStoreCurrencyAsync(1M, context.SiteCurrency);
        });

        return MoneyHelper.Round(amount * rate);
    }

    /// <summary>
    /// True when the per-product currency mode must stop the step before writing a price that
    /// would be stored as if it were primary-currency.
    /// </summary>
    protected static bool IsCurrencyBlocked(MigrationContext context)
    {
        if (context.SiteCurrency != null)
            return false;

        if (context.Settings.UnknownCurrencyMode != UnknownCurrencyMode.FailStep)
            return false;

        if (string.IsNullOrEmpty(context.Site?.CurrencyCode))
            return false;

        return !string.Equals(context.Site.CurrencyCode, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region Load: images

    /// <summary>
    /// Downloads every image in the set, once per source URL. A failed download comes back with
    /// a warning instead of bytes.
    /// <para>
    /// Downloads run in parallel, at most
    /// <see cref="SquarespaceMigrationSettings.ImageDownloadParallelism"/> (1 to 16) at a time.
    /// </para>
    /// </summary>
    protected async Task<IDictionary<string, (byte[] Bytes, string MimeType, string Warning)>> DownloadImagesAsync(
        MigrationContext context, IEnumerable<(string Source, string FileName)> images)
    {
        var settings = context.Settings;
        var maxBytes = settings.SkipImagesLargerThanMb > 0 ? settings.SkipImagesLargerThanMb * 1024L * 1024L : 0;

        using var gate = new SemaphoreSlim(Math.Clamp(settings.ImageDownloadParallelism, 1, 16));

        var tasks = images
            .Where(image => !string.IsNullOrWhiteSpace(image.Source))
            .DistinctBy(image => image.Source)
            .Select(async image =>
            {
                await gate.WaitAsync(context.CancellationToken);

                try
                {
                    var download = await _services.FileDownloader.DownloadImageAsync(image.Source, image.FileName, maxBytes, context.CancellationToken);
                    return (Source: image.Source, Download: download);
                }
                finally
                {
                    gate.Release();
                }
            })
            .ToList();

        var results = await Task.WhenAll(tasks);

        return results.ToDictionary(item => item.Source, item => RejectSvgWhenNotAllowed(item.Download));
    }

    protected static bool IsSvg(string mimeType) => string.Equals(mimeType, MimeTypes.ImageSvg, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An SVG has to be declared before it is uploaded. It is the one image format here that can
    /// carry script, and nopCommerce refuses to store one unless the administrator has opted in,
    /// so this degrades the file into the same kind of warning as any other download miss — the
    /// product keeps its other images rather than failing over one of them.
    /// </summary>
    protected (byte[] Bytes, string MimeType, string Warning) RejectSvgWhenNotAllowed((byte[] Bytes, string MimeType, string Warning) download)
    {
        if (download.Bytes == null || !IsSvg(download.MimeType) || _services.MediaSettings.AllowSvgUploads)
            return download;

        return (null, null, "В магазине запрещены SVG-файлы: картинка пропущена. Разрешите SVG-изображения в Каталог → Изображения.");
    }

    protected async Task<Picture> InsertPictureAsync(byte[] bytes, string mimeType, string name, string alt)
    {
        var seName = await _services.PictureService.GetPictureSeNameAsync(CommonHelper.EnsureMaximumLength(name ?? "image", 100));

        alt = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(alt), 500);

        return await _services.PictureService.InsertPictureAsync(bytes, mimeType, seName, alt, alt,
            isNew: true, validateBinary: !IsSvg(mimeType));
    }

    /// <inheritdoc cref="InsertPictureAsync"/>
    protected async Task<Picture> UpdatePictureAsync(Picture picture, byte[] bytes, string mimeType, string name, string alt)
    {
        var seName = await _services.PictureService.GetPictureSeNameAsync(CommonHelper.EnsureMaximumLength(name ?? "image", 100));

        alt = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(alt), 500);

        return await _services.PictureService.UpdatePictureAsync(picture.Id, bytes, mimeType, seName, alt, alt,
            isNew: true, validateBinary: !IsSvg(mimeType));
    }

    #endregion
}
