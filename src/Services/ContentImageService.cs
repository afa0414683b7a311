using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using Nop.Core.Domain.Media;
using Nop.Services.Media;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

/// <summary>
/// Resolves Squarespace image URLs inside HTML (Content block body and Page block rawContent): downloads each
/// image, registers it as a media-library picture (the same passthrough the product-image path uses), records a
/// MigrationMap, and rewrites the <c>&lt;img src&gt;</c> to the stored media URL. Duplicate source URLs are de-duplicated
/// (downloaded once, one rewrite) and downloads run in parallel with a bounded degree of parallelism. Already-mapped
/// URLs (resume) reuse the prior picture without re-downloading.
/// </summary>
public class ContentImageService
{
    protected readonly IPictureService _pictureService;
    protected readonly MediaSettings _mediaSettings;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationMapService _mapService;
    protected readonly SquarespaceFileDownloader _fileDownloader;

    public ContentImageService(IPictureService pictureService, MediaSettings mediaSettings, MigrationLogService logService,
        MigrationMapService mapService, SquarespaceFileDownloader fileDownloader)
    {
        _pictureService = pictureService;
        _mediaSettings = mediaSettings;
        _logService = logService;
        _mapService = mapService;
        _fileDownloader = fileDownloader;
    }

    /// <summary>
    /// Resolves a possibly-relative or protocol-relative image URL to an absolute URI.
    /// </summary>
    protected static Uri Resolve(string url, string siteUrl)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        if (url.StartsWith("//", StringComparison.Ordinal))
            url = "https:" + url;

        if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) &&
            (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
            return absolute;

        return !string.IsNullOrEmpty(siteUrl) && Uri.TryCreate(siteUrl.TrimEnd('/') + "/", UriKind.Absolute, out var origin) &&
               Uri.TryCreate(origin, url, out var relative)
            ? relative
            : null;
    }

    /// <summary>
    /// <c>true</c> when the image lives on Squarespace's image CDN, or on the migrated site's own host (a
    /// Squarespace-hosted asset). Embedded/third-party images are left untouched.
    /// </summary>
    public static bool IsSquarespaceImage(Uri image, string siteUrl)
    {
        if (image is null)
            return false;

        if (SquarespaceMigrationDefaults.SquarespaceImageHosts.Any(host => string.Equals(image.Host, host, StringComparison.OrdinalIgnoreCase)))
            return true;

        var siteHost = SiteInfo.GetBareHost(siteUrl);
        return !string.IsNullOrEmpty(siteHost) && string.Equals(siteHost, SiteInfo.GetBareHost(image.ToString()), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Downloads each image referenced by <c>&lt;img src&gt;</c> in the given HTML, registers it as a media-library
    /// picture, and returns the HTML with those <c>src</c> values replaced by the stored media URLs. Duplicate
    /// source URLs share one picture (downloaded once, rewritten once); downloads run in parallel, capped by
    /// <see cref="SquarespaceMigrationSettings.ImageDownloadParallelism"/>. Images that can't be resolved or
    /// downloaded are flagged publish and left as-is (non-fatal).
    /// </summary>
    public virtual async Task<string> ProcessAsync(MigrationContext context, string html, string name)
    {
        if (string.IsNullOrEmpty(html) || context.Settings.ContentImagesMode != ContentImagesMode.Download)
            return html;

        var imgs = HtmlHelper.ExtractImageUrls(html);
        if (imgs.Count == 0)
            return html;

        var settings = context.Settings;
        var siteUrl = context.Site?.SiteUrl ?? settings.SiteUrl;

        // Known-but-undownloaded sizes (e.g. an editor/video thumbnail) are skipped silently — migrating them would
        // flag the import for publish for a file that isn't really there. We fetch everything else and let a 404
        // surface the normal "source image not found" report once. The URL path alone names the image across size variants.
        var skipped = await context.GetOrAddAsync("#missing-image-urls", () => Task.FromResult(new HashSet<string>(StringComparer.OrdinalIgnoreCase)));

        var replacements = new Dictionary<string, string>();
        var pending = new List<(string src, string url, string key)>();

        var resolved = imgs.Select(url => (url, uri: Resolve(url, siteUrl)))
            .Where(image => IsSquarespaceImage(image.uri, siteUrl))
            .ToList();

        foreach (var image in resolved)
        {
            var source = image.uri.ToString();
            var key = image.uri.GetLeftPart(UriPartial.Path);
            if (SquarespaceMigrationDefaults.NonImageAssetExtensions.Contains(Path.GetExtension(image.uri.AbsolutePath)))
                continue;

            if (skipped is { Count: > 0 } && skipped.Contains(key))
                continue;

            // an already-mapped URL reuses its picture without downloading it again
            var existing = await _mapService.GetAsync(context.StoreId, SquarespaceKey.ForContentImage(key));
            if (existing is not null)
            {
                var mapped = await _pictureService.GetPictureByIdAsync(existing.NopEntityId);
                if (mapped is not null)
                {
                    replacements[image.url] = await _pictureService.GetPictureUrlAsync(mapped.Id, 2048, false);
                    continue;
                }
            }

            pending.Add((image.url, source, key));
        }

        // De-dup by the URL path each one resolves to: a page often references the same asset once per responsive
        // size/format, but it's one media picture — download and register it once. Each img keeps its own src.
        var downloadable = pending
            .GroupBy(item => item.key)
            .ToList();

        // download identical source URLs in parallel (bounded degree), then register the picture + map serially
        var maxDegree = Math.Max(1, settings.ImageDownloadParallelism);
        using var gate = new SemaphoreSlim(maxDegree);
        long maxBytes = settings.SkipImagesLargerThanMb * 1024L * 1024L;
        var downloadTasks = downloadable.Select(async group =>
        {
            await gate.WaitAsync(context.CancellationToken);
            try
            {
                var source = group.First().url;
                var downloadUrl = SquarespaceFileDownloader.IsCdnUrl(source) ? source.Split('?')[0] : source;
                var result = await _fileDownloader.DownloadImageAsync(downloadUrl, null, maxBytes, context.CancellationToken);
                return (group, result);
            }
            finally
            {
                gate.Release();
            }
        });
        var downloaded = await Task.WhenAll(downloadTasks);

        foreach (var (group, (data, contentType, error)) in downloaded)
        {
            var key = group.Key;
            if (data == null)
            {
                skipped.Add(key);
                await _logService.LogAsync(settings, context.Run.Id, context.Step?.StepType, MigrationLogLevel.Warning, $"{name}: skipped unsuitable image from \"{key}\": {error}",
                    null, SquarespaceEntityType.ContentImage, key);
                continue;
            }

            var picture = await _pictureService.InsertPictureAsync(data, contentType, Path.GetFileNameWithoutExtension(key));

            if (picture is not null)
            {
                await _pictureService.SetSeoFilenameAsync(picture.Id, await _pictureService.GetPictureSeNameAsync(Path.GetFileNameWithoutExtension(key)));

                await _mapService.SaveAsync(context.StoreId, SquarespaceEntityType.ContentImage, SquarespaceKey.ForContentImage(key), nameof(Picture), picture.Id, context.Run.Id, true,
                    contentHash: Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)));
            }

            var replacementUrl = picture is null ? key : await _pictureService.GetPictureUrlAsync(picture.Id, 2048, false);
            foreach (var image in group)
                replacements[image.src] = replacementUrl; // every img tag for this URL points at the one stored picture
        }

        return HtmlHelper.ReplaceImageUrls(html, replacements);
    }
}
