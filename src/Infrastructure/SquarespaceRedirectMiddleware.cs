using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.DependencyInjection;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Infrastructure;

/// <summary>
/// Answers requests for retired Squarespace paths with redirects to their imported Nop
/// equivalents. Runs in the middleware pipeline for GET/HEAD requests only.
/// </summary>
public class SquarespaceRedirectMiddleware
{
    /// <summary>
    /// URL path segments owned by the storefront / admin / API. Anything starting with these is
    /// passed through untouched even when an alias mentions them.
    /// </summary>
    private static readonly HashSet<string> StorefrontSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "admin","api","content","css","js","lib","images","m","favicon.ico",
        "customer","cart","cart2","checkout","checkout-started","compare-products","wishlist",
        "category","categories","brands","brand","manufacturer","search","blog","news",
        "pagenotfound","changepassword","passwordrecovery","login",
    };

    private readonly RequestDelegate _next;

    public SquarespaceRedirectMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// Cheap synchronous screen run for every storefront request before any settings/database
    /// work: only GET/HEAD, bounded length, no dot in the final segment (files), and the first
    /// segment must not be a storefront-owned path.
    /// </summary>
    protected static bool IsCandidate(HttpRequest request)
    {
        if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method))
            return false;

        var path = request.Path.Value;
        if (string.IsNullOrEmpty(path) || path == "/" || path.Length > SquarespaceMigrationDefaults.PathMaxLength)
            return false;

        var firstSegment = path.TrimStart('/').Split('/')[0];
        if (StorefrontSegments.Contains(firstSegment))
            return false;

        var lastSegment = path.TrimEnd('/').Split('/')[^1];
        return !lastSegment.Contains('.');
    }

    /// <summary>
    /// Resolves the redirect target for the current request, or null when none applies. The
    /// returned redirect (when any) also lets the caller count the hit afterwards.
    /// </summary>
    protected static async Task<(string Url, int StatusCode, RedirectMatch Match, MigrationRedirectService Service)> FindRedirectAsync(HttpContext context)
    {
        var services = context.RequestServices;
        var storeContext = services.GetRequiredService<IStoreContext>();
        var store = await storeContext.GetCurrentStoreAsync();
        var storeId = store?.Id ?? 0;

        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<SquarespaceMigrationSettings>(storeId);
        if (!settings.RedirectsEnabled)
            return (null, 0, null, null);

        var redirectService = services.GetRequiredService<MigrationRedirectService>();

        // Split a language-prefixed path ('/en/blog/x') into the prefix and its unprefixed form
        // first, so the lookup runs on the unprefixed path.
        var (languagePrefix, path) = await redirectService.SplitLanguagePrefixAsync(context.Request.Path.Value, storeId);

        var match = await redirectService.FindAsync(storeId, path, context.Request.Query);
        if (match == null || string.IsNullOrWhiteSpace(match.TargetUrl))
            return (null, 0, null, null);

        var url = MigrationRedirectService.BuildTargetUrl(match, languagePrefix, context.Request.QueryString, settings.RedirectPreserveQueryString);

        // A redirect onto the very page already being served would just loop.
        var targetPath = url.Split('?')[0];
        if ((!Uri.TryCreate(url, UriKind.Absolute, out _) || url.StartsWith('/')) &&
            MigrationRedirectService.NormalizePath(targetPath).Equals(MigrationRedirectService.NormalizePath(context.Request.Path.Value), StringComparison.OrdinalIgnoreCase))
        {
            return (null, 0, null, null);
        }

        if (Uri.TryCreate(url, UriKind.Absolute, out _) && !url.StartsWith('/'))
        {
            // external targets pass through untouched
        }
        else if (context.Request.PathBase.HasValue)
        {
            // store is hosted under a sub-path (e.g. /shop) - keep it on internal targets
            url = context.Request.PathBase.Value.TrimEnd('/') + url;
        }

        // A match carrying 301 or 302 keeps its own code; anything else falls back to the
        // store setting (302 when configured so, otherwise 301).
        var statusCode = match.StatusCode is 301 or 302
            ? match.StatusCode
            : settings.RedirectStatusCode == 302 ? 302 : 301;

        return (url, statusCode, match, redirectService);
    }

    /// <summary>
    /// Encodes non ASCII characters as UTF-8 percent escapes. Redirect targets come from
    /// Squarespace paths (and urlrecord slugs), which may contain arbitrary Unicode - a raw
    /// non ASCII character in a Location header reaches the browser as its UTF-8 bytes
    /// (mojibaked glyphs), while the escaped form requests the intended page. Spaces and
    /// control characters are escaped as well. Already escaped characters, '#' fragments and
    /// reserved ASCII are untouched.
    /// </summary>
    protected static string ToAsciiUrl(string url)
    {
        if (url.All(c => c > ' ' && c < 127))
            return url;

        var builder = new StringBuilder(url.Length * 2);
        Span<byte> buffer = stackalloc byte[4];
        foreach (var rune in url.EnumerateRunes())
        {
            if (rune.Value > 32 && rune.Value < 127)
            {
                builder.Append((char)rune.Value);
                continue;
            }

            var count = rune.EncodeToUtf8(buffer);
            for (var i = 0; i < count; i++)
                builder.Append('%').Append(buffer[i].ToString("X2"));
        }

        return builder.ToString();
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (!DataSettingsManager.IsDatabaseInstalled() || !IsCandidate(context.Request))
        {
            await _next(context);
            return;
        }

        // Every failure below must degrade to the normal pipeline - a broken redirect lookup
        // must never take a storefront page down with it.
        string url = null;
        var statusCode = StatusCodes.Status301MovedPermanently;
        try
        {
            MigrationRedirectService redirectService = null;
            RedirectMatch match;
            (url, statusCode, match, redirectService) = await FindRedirectAsync(context);
            if (url != null)
            {
                try
                {
                    await redirectService.IncrementHitAsync(match);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // the hit counter is bookkeeping only; a counting failure never blocks the redirect
                }
            }
        }
        catch (Exception ex)
        {
            url = null;

            try
            {
                var logger = context.RequestServices.GetService<Nop.Services.Logging.ILogger>();
                await (logger?.ErrorAsync($"{SquarespaceMigrationDefaults.SystemName}: redirect lookup failed for {context.Request.Path} - {ex.Message}", ex) ?? Task.CompletedTask);
            }
            catch
            {
                // logging is best effort as well - never the reason a request fails
            }
        }

        if (url == null || context.Response.HasStarted)
        {
            await _next(context);
            return;
        }

        context.Response.StatusCode = statusCode;
        context.Response.Headers.Location = ToAsciiUrl(url);

        // 301s are permanent by definition (and cacheable); any other code must never be
        // cached stale by a browser.
        context.Response.Headers.CacheControl = statusCode == StatusCodes.Status301MovedPermanently
            ? "public, max-age=31536000"
            : "no-store, max-age=0";
    }
}
