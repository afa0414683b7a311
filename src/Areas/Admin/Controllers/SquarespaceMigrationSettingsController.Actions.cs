/*
 * Handles the post-backs of the plugin's admin configuration page: saving settings, probing the
 * remote connection, uploading or deleting import files, and clearing or downloading the log. Save
 * and connection check share one action name and are told apart by the submit button's form value.
 * Both store the debug flag before model validation and the remaining settings only after it.
 * Actions that rebuild the page call the parameterless Configure overload, so their notifications
 * appear on the redrawn form. Delete and the log actions redirect to it instead.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Represents the plugin configuration controller
/// </summary>
public partial class SquarespaceMigrationSettingsController : BaseAdminController
{
    #region Methods

    /// <summary>
    /// Runs when the posted form carries a "save" value. It shares the action name Configure with
    /// CheckConnection, and the FormValueRequired attribute decides which handler runs.
    /// </summary>
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("save")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        // Persist the debug settings before validation, so they are stored even when the rest of the form is invalid.
        await SaveDebugSettingsAsync(model);

        // With invalid input only the debug flag has been stored. The page is rebuilt without
        // writing any other setting, and the parameterless Configure does not receive the posted
        // model.
        if (!ModelState.IsValid)
        {
            return await Configure();
        }

        await SaveSettingsAsync(model);

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync(LocaleKey + "Settings.Save.SuccessMessage"));

        return await Configure();
    }

    /// <summary>
    /// Check connection clicked
    /// </summary>
    /// <param name="model">The configuration model</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("check-connection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> CheckConnection(ConfigurationModel model)
    {
        // Persisted up front: the connection probe below reads the saved debug flag, so the form's current
        // toggle has to reach the database before it runs.
        await SaveDebugSettingsAsync(model);

        if (!ModelState.IsValid)
        {
            return await Configure();
        }

        await SaveSettingsAsync(model);

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The settings are reloaded from storage instead of read from the model, so the probe sees
        // the persisted form of the values, such as the normalized site URL and the trimmed API
        // key.
        var settings = await _migrationSettingsService.LoadAsync(storeScope);

        // The probe must be valid for the store it's issued against.
        _checkedConnection = await _migrationSettingsService.CheckConnectionAsync(
            settings, storeId: await _migrationSettingsService.GetTargetStoreIdAsync(storeScope), HttpContext.RequestAborted);

        // The result is kept in a field rather than a local, so the Configure call that rebuilds
        // the page can still reach it.
        if (_checkedConnection.Success)
        {
            // Placeholder 0 takes the remote site title and placeholder 1 its URL.
            _notificationService.SuccessNotification(string.Format(await ResourceAsync(LocaleKey + "Settings.MigrationSource.Connection.Success"),
                _checkedConnection.SiteTitle, _checkedConnection.SiteUrl));
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(await ResourceAsync(LocaleKey + "Settings.MigrationSource.Connection.Failure"),
                _checkedConnection.Error));
        }

        return await Configure();
    }

    /// <summary>
    /// Hands the file to SaveUploadAsync as the site export kind with the .xml extension. The
    /// raised request and multipart limits apply to this action only.
    /// </summary>
    [HttpPost]
    [RequestSizeLimit(210763776L)]
    [RequestFormLimits(MultipartBodyLengthLimit = 210763776L)]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> UploadSiteExport(ConfigurationModel model, IFormFile siteExportFile)
    {
        await SaveUploadAsync(model, UploadKind.SiteExport, siteExportFile, ".xml");

        return await Configure();
    }

    [HttpPost]
    [RequestSizeLimit(210763776L)]
    [RequestFormLimits(MultipartBodyLengthLimit = 210763776L)]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> UploadProductsCsv(ConfigurationModel model, IFormFile productsCsvFile)
    {
        await SaveUploadAsync(model, UploadKind.ProductsCsv, productsCsvFile, ".csv");

        return await Configure();
    }

    [HttpPost]
    [RequestSizeLimit(210763776L)]
    [RequestFormLimits(MultipartBodyLengthLimit = 210763776L)]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteUpload(int kind)
    {
        // kind arrives as a raw integer. A value outside UploadKind leads straight back to the
        // page, with no notification and nothing deleted.
        if (!Enum.IsDefined(typeof(UploadKind), kind))
        {
            return RedirectToAction(nameof(Configure), "SquarespaceMigrationSettings", new { area = AreaNames.ADMIN });
        }

        // Deletion is addressed by the target store, resolved from the active scope, together with
        // the upload kind.
        var storeId = await _migrationSettingsService.GetTargetStoreIdAsync(await _storeContext.GetActiveStoreScopeConfigurationAsync());

        try
        {
            await _uploadedFileService.DeleteAsync(storeId, (UploadKind)kind);

            // The cached connection is now stale (it was validated against the removed package).
            await _migrationSettingsService.ClearConnectionCacheAsync();

            _notificationService.SuccessNotification(await ResourceAsync(LocaleKey + "Settings.UploadedFiles.Deleted"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only file-system and access errors are turned into an error notification; any other
            // exception propagates out of the action.
            _notificationService.ErrorNotification(exception.Message);
        }

        return RedirectToAction(nameof(Configure), "SquarespaceMigrationSettings", new { area = AreaNames.ADMIN });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearLogFile()
    {
        // An empty or null return means the log was cleared. Otherwise the returned text describes
        // the failure and is placed into the message.
        var error = await _zendatraLogger.ClearLogFileAsync();

        if (string.IsNullOrEmpty(error))
        {
            _notificationService.SuccessNotification(await ResourceAsync(LocaleKey + "Standard.LogFile.Cleared"));
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(await ResourceAsync(LocaleKey + "Standard.LogFile.ClearFailed"), error));
        }

        return RedirectToAction(nameof(Configure), "SquarespaceMigrationSettings", new { area = AreaNames.ADMIN });
    }

    /// <summary>
    /// Streams the migration log as a plain-text download.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> GetLogFile()
    {
        var (content, error) = await _zendatraLogger.ReadAllBytesAsync();

        // A non-null buffer is returned as a download even when it holds zero bytes. The
        // notifications below apply only when no buffer came back.
        if (content != null)
        {
            return File(content, "text/plain", _zendatraLogger.GetFileName());
        }

        // No buffer and no error text is treated as an empty log, which gets a warning rather than
        // an error.
        if (string.IsNullOrEmpty(error))
        {
            _notificationService.WarningNotification(await ResourceAsync(LocaleKey + "Standard.LogFile.View.Empty"));
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(await ResourceAsync(LocaleKey + "Standard.LogFile.View.Failed"), error));
        }

        return RedirectToAction(nameof(Configure), "SquarespaceMigrationSettings", new { area = AreaNames.ADMIN });
    }

    #endregion
}
