/*
 * Downloads one image over HTTP with size limits, retries and content checks, and can retry once
 * with a format rendition. DownloadImageAsync calls DownloadAsync on the given URL and, for hosts
 * in SquarespaceImageHosts, again on the URL rebuilt by WithFormat. Each DownloadAsync attempt
 * first checks the Content-Type through GetImageMimeType and the extension table, then streams the
 * body under a byte limit. It then sniffs the leading bytes with DetectBitmapMimeType or falls
 * back to LooksLikeImage. Every failure is reported as an error string in the returned tuple
 * rather than thrown, except cancellation by the caller.
 */
using System.Net;
using System.Net.Http.Headers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Infrastructure;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;

/// <summary>
/// Downloads an image. The source URL is fetched first; when that yields no usable image
/// and the URL points to a Squarespace image CDN host, the download is retried with an explicit
/// <c>?format=…</c> rendition.
/// </summary>
public class SquarespaceFileDownloader
{
    #region Constants

    /// <summary>
    /// Default size limit for downloads (100 MB).
    /// </summary>
    public const long MaxDownloadBytes = 100L * 1024 * 1024;

    #endregion

    #region Fields

    /// <summary>
    /// Used for every attempt; the constructor changes its timeout and User-Agent, so a client
    /// shared elsewhere carries these changes too.
    /// </summary>
    protected readonly HttpClient _httpClient;

    #endregion

    #region Ctor

    public SquarespaceFileDownloader(HttpClient httpClient)
    {
        // The client-wide timeout is turned off because each attempt in DownloadAsync sets its own
        // 60-second limit through a linked token.
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(SquarespaceMigrationDefaults.UserAgent);

        _httpClient = httpClient;
    }

    #endregion

    #region Methods

    protected static string GetImageMimeType(MediaTypeHeaderValue contentType, string url)
    {
        var mime = contentType?.MediaType?.ToLowerInvariant();
        if (mime is "application/octet-stream" or "binary/octet-stream")
            mime = null;

        if (!string.IsNullOrEmpty(mime) && mime.StartsWith("image/", StringComparison.Ordinal))
            return mime;

        if (!string.IsNullOrEmpty(mime) && mime != "text/html" && mime != "text/plain" && mime != "application/xhtml+xml")
            return null;

        // Taking AbsolutePath drops the query string, so "?format=2500w" does not hide the
        // extension.
        var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url;
        if (path == null)
            path = string.Empty;

        var extension = System.IO.Path.GetExtension(path);
        return _imageExtensions.GetValueOrDefault(extension);
    }

    /// <summary>
    /// Matches fixed leading signature bytes for the bitmap formats named in the returns; fewer
    /// than 4 bytes, or no match, gives null.
    /// </summary>
    protected static string DetectBitmapMimeType(byte[] bytes)
    {
        if (bytes == null || bytes.Length < 4)
            return null;

        if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            return "image/jpeg";

        if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            return "image/png";

        if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
            return "image/gif";

        if (bytes.Length >= 12
            && bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46
            && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
            return "image/webp";

        if (bytes[0] == 0x42 && bytes[1] == 0x4D)
            return "image/bmp";

        return null;
    }

    /// <summary>
    /// Fallback for bodies with no recognised bitmap signature. Text and JSON types fail outright,
    /// and SVG must start with an svg or XML prolog. Any other type passes unless the first 512
    /// bytes, after BOM and whitespace are trimmed, start like markup or JSON.
    /// </summary>
    protected static bool LooksLikeImage(byte[] bytes, string mimeType)
    {
        if (bytes == null || bytes.Length < 4)
            return false;

        if (mimeType is "text/html" or "text/plain" or "application/xhtml+xml" or "application/xml" or "application/json")
            return false;

        var head = System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 512))
            .TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        if (mimeType == "image/svg+xml")
        {
            return head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
                || head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase)
                || (head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) && head.Contains("<svg", StringComparison.OrdinalIgnoreCase));
        }

        return !head.StartsWith('<') && !head.StartsWith('{') && !head.StartsWith('[');
    }

    /// <summary>
    /// Host matching is case-insensitive and exact, so subdomains of a listed host do not match.
    /// </summary>
    public static bool IsCdnUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && SquarespaceMigrationDefaults.SquarespaceImageHosts.Any(host => string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Replaces any existing format= parameter and appends the new one last. For example,
    /// "/i.jpg?format=100w&amp;v=2" with "2500w" becomes "/i.jpg?v=2&amp;format=2500w", and a URL
    /// without a query gains "?format=2500w".
    /// </summary>
    public static string WithFormat(string url, string format)
    {
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(format))
            return url;

        var index = url.IndexOf('?');
        var basePath = index >= 0 ? url.Substring(0, index) : url;
        var query = index >= 0 ? url.Substring(index + 1).Split('&', StringSplitOptions.RemoveEmptyEntries).Where(item => !item.StartsWith("format=", StringComparison.OrdinalIgnoreCase)).ToList()
                 : new List<string>();

        query.Add("format=" + Uri.EscapeDataString(format));

        return basePath + "?" + string.Join("&", query);
    }

    /// <summary>
    /// Downloads one image. Returns <c>(null, null, errorMessage)</c> when the URL is invalid, the response is
    /// not a usable image, or all attempts are exhausted.
    /// </summary>
    public virtual async Task<(byte[] Bytes, string MimeType, string Error)> DownloadAsync(
        string url,
        long maxBytes,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(url))
            return (null, null, "No URL");

        // Protocol-relative URLs are given https so that Uri.TryCreate accepts them as absolute.
        url = url.Trim();
        if (url.StartsWith("//", StringComparison.Ordinal))
            url = "https:" + url;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return (null, null, "URL is not a valid http(s) URL");

        // A non-positive maxBytes selects the 100 MB default.
        var limit = maxBytes > 0 ? maxBytes : MaxDownloadBytes;
        string lastError = null;

        // Up to three attempts; only HTTP errors, 5xx statuses, 408, 429 and per-attempt timeouts
        // lead to another attempt.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            // A fresh linked source per attempt gives each attempt its own 60-second budget while
            // still honouring the caller's token.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            linked.CancelAfter(TimeSpan.FromSeconds(60));

            try
            {
                // Reading only the headers first lets the status, length and type checks run
                // before any of the body is downloaded.
                using var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, linked.Token);

                if (!response.IsSuccessStatusCode)
                {
                    lastError = $"HTTP {(int)response.StatusCode}";
                    // Client errors other than 408 and 429 will not change on retry, so they end
                    // the download at once.
                    if ((response.StatusCode >= HttpStatusCode.BadRequest && response.StatusCode < HttpStatusCode.InternalServerError && response.StatusCode != HttpStatusCode.RequestTimeout && response.StatusCode != HttpStatusCode.TooManyRequests))
                        return (null, null, lastError);
                }
                else if (response.Content.Headers.ContentLength > limit)
                {
                    return (null, null, $"Too large (>{limit / 1024 / 1024} MB)");
                }
                else
                {
                    var mime = GetImageMimeType(response.Content.Headers.ContentType, url);
                    if (string.IsNullOrEmpty(mime))
                        return (null, null, "Not an image (Content-Type: " + response.Content.Headers.ContentType?.MediaType + ")");

                    await using var stream = await response.Content.ReadAsStreamAsync(linked.Token);
                    using var ms = new MemoryStream();
                    var buffer = new byte[81920];
                    int read;
                    // Counts bytes while copying, so an oversized body without a declared length
                    // is stopped as soon as it passes the limit.
                    while ((read = await stream.ReadAsync(buffer, linked.Token)) > 0)
                    {
                        ms.Write(buffer, 0, read);
                        if (ms.Length > limit)
                            return (null, null, $"Too large (>{limit / 1024 / 1024} MB)");
                    }

                    var bytes = ms.ToArray();
                    if (bytes.Length == 0)
                        return (null, null, "Empty body");

                    // A recognised signature overrides the header-derived type, for example a PNG
                    // body served as image/jpeg is returned as image/png.
                    var sniffed = DetectBitmapMimeType(bytes);
                    if (sniffed != null)
                        mime = sniffed;
                    else if (!LooksLikeImage(bytes, mime))
                        return (null, null, "Body is not an image (Content-Type: " + (response.Content.Headers.ContentType?.MediaType ?? "unknown") + ")");

                    return (bytes, mime, null);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                lastError = "Timed out";
            }
            catch (HttpRequestException ex)
            {
                lastError = ex.Message;
            }

            // Waits 2 seconds after the first attempt and 4 after the second; the caller's token
            // can cancel the wait by throwing.
            if (attempt < 3)
                await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), cancellationToken);
        }

        return (null, null, lastError);
    }

    /// <summary>
    /// Downloads an image from the given URL. When that yields no image and the URL is a Squarespace image CDN
    /// URL, the download is retried with a <c>?format=</c> rendition (<c>2500w</c> unless a format is given).
    /// A "Too large" failure is returned without a retry.
    /// </summary>
    public virtual async Task<(byte[] Bytes, string MimeType, string Error)> DownloadImageAsync(
        string url,
        string largestFormat,
        long maxBytes,
        CancellationToken cancellationToken)
    {
        var result = await DownloadAsync(url, maxBytes, cancellationToken);
        // A successful download, a host outside the CDN list, or a size failure is returned
        // without a second request, since a larger rendition would not help the last case.
        if (result.Bytes != null || !IsCdnUrl(url) || (result.Error != null && result.Error.StartsWith("Too large", StringComparison.Ordinal)))
            return result;

        var cdnUrl = WithFormat(url, string.IsNullOrWhiteSpace(largestFormat) ? "2500w" : largestFormat.Trim());
        // If the rebuilt URL is unchanged, the same request would be repeated, so the first result
        // is returned.
        if (string.Equals(cdnUrl, url, StringComparison.Ordinal))
            return result;

        var cdn = await DownloadAsync(cdnUrl, maxBytes, cancellationToken);
        // When both requests fail, both errors are joined so the caller sees why each failed.
        return cdn.Bytes is not null ? cdn : (null, null, result.Error + " / then " + cdn.Error);
    }

    #endregion

    #region Fields

    /// <summary>
    /// Case-insensitive extension lookup used by GetImageMimeType; an unknown or missing extension
    /// yields null, which rejects the response.
    /// </summary>
    private static readonly Dictionary<string, string> _imageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".svg"] = "image/svg+xml",
        [".bmp"] = "image/bmp",
        [".tif"] = "image/tiff",
        [".tiff"] = "image/tiff",
        [".ico"] = "image/x-icon"
    };

    #endregion
}
