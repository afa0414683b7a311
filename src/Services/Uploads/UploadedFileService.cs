/*
 * Keeps one products CSV and one site export per store scope in its own folder, and builds a
 * summary of what an uploaded file holds. SaveAsync writes the upload to a temporary file, parses
 * it with Describe, and only then copies it over the stored file and writes a JSON sidecar with
 * the browser's file name and upload time. GetInfoAsync caches that summary per store and kind.
 * Every method that adds or removes files clears the shared upload cache prefix, so the next
 * GetInfoAsync reads from disk again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using Microsoft.AspNetCore.Http;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;

/// <summary>
///     Stores and describes the export files an administrator uploads.
/// </summary>
public class UploadedFileService
{
    #region Ctor

    public UploadedFileService(INopFileProvider fileProvider, IStaticCacheManager staticCacheManager)
    {
        _fileProvider = fileProvider;
        _staticCacheManager = staticCacheManager;
    }

    #endregion

    #region Fields

    protected readonly INopFileProvider _fileProvider;
    protected readonly IStaticCacheManager _staticCacheManager;

    #endregion

    /// <summary>
    /// Creates the store's folder on every call, so GetPath, Exists and OpenRead also create an
    /// empty folder for a store that has never uploaded anything.
    /// </summary>
    protected string GetFolder(int storeId)
    {
        var folder = _fileProvider.Combine(
            _fileProvider.MapPath(SquarespaceMigrationDefaults.UploadFolder),
            storeId.ToString(CultureInfo.InvariantCulture));
        _fileProvider.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Places the sidecar beside the stored file by appending ".json" to the full name, so
    /// "export.xml" gets "export.xml.json".
    /// </summary>
    protected static string GetMetaPath(string path)
    {
        return path + ".json";
    }

    /// <summary>
    ///     Parses the file to show an administrator what it holds.
    /// </summary>
    /// <remarks>
    ///     Only metadata is gathered here -- nothing is written to the catalog, so a bad file
    ///     can never clear or rewrite existing data.
    /// </remarks>
    protected static void Describe(UploadKind kind, string path, UploadInfoModel info)
    {
        // Works on any path; SaveAsync passes the temporary file and GetInfoAsync passes the
        // stored one.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);

        if (kind == UploadKind.SiteExport)
        {
            var export = new WordPressExportReader();

            (int Posts, int Pages, int Comments, int Attachments) summary;
            try
            {
                // XML parse errors are turned into InvalidDataException, which GetInfoAsync
                // catches and shows as the panel's error.
                summary = export.Count(stream);
            }
            catch (XmlException ex)
            {
                throw new InvalidDataException(
                    $"The file is not well-formed XML ({ex.Message}). " +
                    "The most common cause is a UTF-16 byte-order mark on a file that declares another encoding, or a document cut off mid-transfer.",
                    ex);
            }

            // Checked after counting because IsRss is only known once the reader has gone through
            // the stream.
            if (!export.IsRss)
                throw new InvalidDataException("This file is XML, but not a WXR export.");

            // The order of ItemCounts depends on the kind: posts, pages, comments and attachments
            // here, but products, variants and categories for the CSV below. Readers of the model
            // must pick the order by KindId.
            info.ItemCounts = [summary.Posts, summary.Pages, summary.Comments, summary.Attachments];
            info.SiteTitle = export.ChannelTitle;
            // Uses the channel link when the export has one and falls back to the base site URL.
            info.SiteUrl = export.ChannelLink ?? export.BaseSiteUrl;

            // Comments and attachments don't count, so a file with only attachments still gets
            // this warning.
            if (summary.Posts + summary.Pages == 0)
                info.Warnings.Add("The file contains no products, pages, posts or attachments - Squarespace may have sent an export with no content.");

            return;
        }

        var catalog = new ProductCsvReader().Read(stream);

        info.ItemCounts = [catalog.Products.Count, catalog.VariantCount, catalog.Categories.Count];

        // At most ten of the reader's warnings are kept, and up to two more are added below, so
        // the list holds no more than twelve.
        foreach (var warning in catalog.Warnings.Take(10))
            info.Warnings.Add(warning);

        if (catalog.Products.Count == 0)
            info.Warnings.Add("No products were found - check how the file was exported.");

        // All() is true for an empty list, so a CSV with no products gets both this warning and
        // the one above it.
        if (catalog.Products.All(product => !product.Categories.Any()))
            info.Warnings.Add("None of the products has categories, so the structure has nothing to import from.");
    }

    #region Storefront files

    /// <summary>
    ///     The on-disk path of the file behind one upload kind, for a store scope.
    /// </summary>
    /// <param name="storeId">0 for files that apply to every store, or a specific store's id.</param>
    public virtual string GetPath(int storeId, UploadKind kind)
    {
        var fileName = kind == UploadKind.SiteExport
            ? SquarespaceMigrationDefaults.SiteExportFileName
            : SquarespaceMigrationDefaults.ProductsCsvFileName;

        // There is exactly one fixed file name per kind and store, so a new upload always replaces
        // the previous one.
        return _fileProvider.Combine(GetFolder(storeId), fileName);
    }

    public virtual bool Exists(int storeId, UploadKind kind)
    {
        return _fileProvider.FileExists(GetPath(storeId, kind));
    }

    public virtual Stream OpenRead(int storeId, UploadKind kind)
    {
        var path = GetPath(storeId, kind);

        // The exception carries the full path, while its message shows only the file name and the
        // server's machine name.
        if (!_fileProvider.FileExists(path))
            throw new FileNotFoundException(
                $"{_fileProvider.GetFileName(path)} has not been uploaded to this storefront yet - upload it on the main Squarespace Migration page, then try again. Server: {Environment.MachineName}",
                path);

        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    public virtual async Task<UploadInfoModel> SaveAsync(int storeId, UploadKind kind, IFormFile file)
    {
        if (file == null || file.Length == 0)
            throw new InvalidDataException("Choose a file to upload.");

        // Integer division rounds the shown limit down, so 10,485,760 bytes reads as 10 MB.
        if (file.Length > SquarespaceMigrationDefaults.MaxUploadBytes)
            throw new InvalidDataException(
                $"The file is larger than the {SquarespaceMigrationDefaults.MaxUploadBytes / (1024 * 1024)} MB upload limit.");

        var path = GetPath(storeId, kind);
        // The temporary file sits next to the target and has a 32-character hex GUID in its name,
        // so the copy below stays within one folder.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";

        try
        {
            //a GUID name makes concurrent uploads of the same kind distinct
            await using (var target = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                await file.CopyToAsync(target);

            //parsed before it replaces anything, so a file that is not what it claims to be is
            //refused without the previous export being touched
            var info = new UploadInfoModel { KindId = (int)kind };
            // If this throws, the finally block still removes the temporary file, and the stored
            // file and sidecar stay as they were.
            Describe(kind, temporaryPath, info);

            try
            {
                //only this storefront's own export is replaced -- siblings have their own
                _fileProvider.FileCopy(temporaryPath, path, true);
            }
            catch (IOException ex) when (ex.HResult is -2147024864 or -2147024863) //sharing / locked
            {
                throw new IOException(
                    "The file is being read by another request right now - try again in a moment.",
                    ex);
            }

            // Path.GetFileName drops any folder part the browser sent, and a null name becomes an
            // empty string. The time uses the round-trip "O" format so GetInfoAsync can parse it
            // back as UTC.
            var sidecar = new System.Text.Json.Nodes.JsonObject
            {
                ["originalName"] = Path.GetFileName(file.FileName ?? string.Empty),
                ["uploadedOn"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
            };

            await _fileProvider.WriteAllTextAsync(GetMetaPath(path), sidecar.ToJsonString(), Encoding.UTF8);
        }
        finally
        {
            // Runs whether the save succeeds or fails, so no .tmp files are left in the store
            // folder.
            if (_fileProvider.FileExists(temporaryPath))
                _fileProvider.DeleteFile(temporaryPath);
        }

        //the new file -- or a freshly recorded sidecar name -- has to show immediately, not 10 minutes later
        await _staticCacheManager.RemoveByPrefixAsync(SquarespaceMigrationDefaults.UploadCachePrefix);

        // Reads through the cache after it was cleared, so the returned model comes from a second
        // parse of the stored file.
        return await GetInfoAsync(storeId, kind);
    }

    public virtual async Task DeleteAsync(int storeId, UploadKind kind)
    {
        var path = GetPath(storeId, kind);

        // The data file is removed before its sidecar; if the first delete is locked, the sidecar
        // is kept too.
        foreach (var file in new[] { path, GetMetaPath(path) })
        {
            try
            {
                if (_fileProvider.FileExists(file))
                    _fileProvider.DeleteFile(file);
            }
            catch (IOException ex) when (ex.HResult is -2147024864 or -2147024863) //sharing / locked
            {
                throw new IOException(
                    "The file is being read by another request right now - try again in a moment.",
                    ex);
            }
        }

        await _staticCacheManager.RemoveByPrefixAsync(SquarespaceMigrationDefaults.UploadCachePrefix);
    }

    /// <summary>
    ///     Removes the whole upload folder.
    /// </summary>
    public virtual async Task DeleteAllAsync()
    {
        // Deletes the whole upload root, which holds every store's folder, not just one store's
        // folder.
        var folder = _fileProvider.MapPath(SquarespaceMigrationDefaults.UploadFolder);

        if (_fileProvider.DirectoryExists(folder))
            _fileProvider.DeleteDirectory(folder);

        await _staticCacheManager.RemoveByPrefixAsync(SquarespaceMigrationDefaults.UploadCachePrefix);
    }

    public virtual async Task<UploadInfoModel> GetInfoAsync(int storeId, UploadKind kind)
    {
        // The key is built from both store id and kind, so each scope's panel is cached on its
        // own.
        var key = _staticCacheManager.PrepareKeyForDefaultCache(SquarespaceMigrationDefaults.UploadCacheKey, storeId, (int)kind);
        key.CacheTime = 10;

        return await _staticCacheManager.GetAsync(key, async () =>
        {
            var path = GetPath(storeId, kind);
            var info = new UploadInfoModel { KindId = (int)kind };

            // A missing file gives a model with only KindId set and Exists false, and that model
            // is cached too until the prefix is cleared.
            if (!_fileProvider.FileExists(path))
                return info;

            info.Exists = true;
            info.SizeBytes = _fileProvider.FileLength(path);
            info.UploadedOnUtc = _fileProvider.GetLastWriteTimeUtc(path);
            info.FileName = _fileProvider.GetFileName(path);

            var sidecarPath = GetMetaPath(path);

            // Without a sidecar, the stored file name and its last write time are shown instead of
            // the uploaded name.
            if (_fileProvider.FileExists(sidecarPath))
            {
                try
                {
                    var sidecar = System.Text.Json.Nodes.JsonNode.Parse(await _fileProvider.ReadAllTextAsync(sidecarPath, Encoding.UTF8));
                    // Any missing key or a null JSON root keeps the values already read from the
                    // file system.
                    info.FileName = sidecar?["originalName"]?.GetValue<string>() ?? info.FileName;

                    // RoundtripKind keeps the UTC kind written by SaveAsync, so ToUniversalTime
                    // leaves that value unchanged.
                    if (DateTime.TryParse(sidecar?["uploadedOn"]?.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var uploaded))
                        info.UploadedOnUtc = uploaded.ToUniversalTime();
                }
                catch (System.Text.Json.JsonException)
                {
                    //an unreadable sidecar costs only the recorded name, never the whole panel
                }
            }

            try
            {
                // Parse problems are stored on the model instead of thrown, so the panel still
                // shows size and date for a broken file. Other exception types still propagate.
                Describe(kind, path, info);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                info.Error = ex.Message;
            }

            return info;
        });
    }

    #endregion

    #region Reading content for the tools

    /// <summary>
    ///     Parses the stored products CSV, or returns null when none has been uploaded.
    /// </summary>
    public virtual CsvCatalog ReadProductsCsv(int storeId)
    {
        // Checked first so a missing file returns null instead of the FileNotFoundException that
        // OpenRead throws.
        if (!Exists(storeId, UploadKind.ProductsCsv))
            return null;

        // The stream is disposed once Read returns, so the stored file is not held open after
        // parsing.
        using var stream = OpenRead(storeId, UploadKind.ProductsCsv);

        return new ProductCsvReader().Read(stream);
    }

    #endregion

    #region Housekeeping

    /// <summary>
    /// Forces the next GetInfoAsync for every store and kind to read from disk again, without
    /// touching any files.
    /// </summary>
    public virtual async Task ClearCacheAsync()
    {
        await _staticCacheManager.RemoveByPrefixAsync(SquarespaceMigrationDefaults.UploadCachePrefix);
    }

    #endregion
}
