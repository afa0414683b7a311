/*
 * Sends authenticated GET requests to the Squarespace Commerce API and returns each outcome as a
 * SquarespaceResponse. SendAsync builds the URL and looks up the shared RateWindow for the hashed
 * key. It waits in AcquireAsync for a free slot, sends with a Bearer header and a per-attempt
 * timeout, then classifies the body through ParseResponse. Responses with status 429 or 5xx,
 * timeouts and network errors are retried up to a maximum, with pauses from GetRetryDelay. A 429
 * also sets BlockedUntilUtc, so every later AcquireAsync on that key waits. GetJsonAsync wraps
 * SendAsync and throws on failure, and all debug output passes through MaskSecrets.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Logger;
using Nop.Core;
using Nop.Services;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace
{
    // Low-level, rate-limited, retrying client for the read-only Squarespace Commerce API.
    public class SquarespaceClient
    {
        // One shared rate window per API key (hashed, never the raw key).
        private static readonly ConcurrentDictionary<string, RateWindow> _windows = new(StringComparer.Ordinal);

        protected readonly ZENDATRALogger _zendatraLogger;
        protected readonly HttpClient _httpClient;

        /// <summary>
        /// The client's own timeout is switched off because SendAsync gives each attempt its own
        /// cancellation-based timeout, which is what lets a timeout be told apart from caller
        /// cancellation.
        /// </summary>
        public SquarespaceClient(ZENDATRALogger zendatraLogger, HttpClient httpClient)
        {
            httpClient.Timeout = Timeout.InfiniteTimeSpan;
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(SquarespaceMigrationDefaults.UserAgent);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            _zendatraLogger = zendatraLogger;
            _httpClient = httpClient;
        }

        /// <summary>
        /// Holds the timestamps of requests sent in the last minute, the time of the latest send
        /// for burst spacing, and a block time set after a 429. Callers lock the instance itself
        /// before touching any of these.
        /// </summary>
        protected class RateWindow
        {
            public Queue<DateTime> Sent { get; } = new();
            public DateTime LastSentUtc { get; set; } = DateTime.MinValue;
            public DateTime BlockedUntilUtc { get; set; } = DateTime.MinValue;
        }

        protected static RateWindow GetWindow(string apiKey)
        {
            var hashedKey = SquarespaceKey.Hash(apiKey ?? string.Empty);
            return _windows.GetOrAdd(hashedKey, _ => new RateWindow());
        }

        // Enforces both the per-minute cap and a maximum burst by spacing requests.
        protected static async Task AcquireAsync(RateWindow window, SquarespaceMigrationSettings settings, CancellationToken cancellationToken)
        {
            // With a clamped limit of 120 per minute, spacing is 60000 / 120 = 500 ms between
            // consecutive requests.
            var limit = Math.Clamp(settings.RequestsPerMinute, SquarespaceMigrationDefaults.MinRateLimitPerMinute, SquarespaceMigrationDefaults.HardRateLimitPerMinute);
            var spacing = TimeSpan.FromMilliseconds(60000.0 / limit);

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                TimeSpan wait;
                lock (window)
                {
                    var now = DateTime.UtcNow;

                    // Sliding one-minute window: timestamps a minute old or older are dropped
                    // before the cap is checked.
                    while (window.Sent.Count > 0 && now - window.Sent.Peek() >= TimeSpan.FromMinutes(1))
                        window.Sent.Dequeue();

                    // The checks run in order: an active block, then the per-minute cap, then
                    // spacing. A slot is recorded only when all three pass, and inside the lock,
                    // so two callers cannot claim the same slot.
                    if (window.BlockedUntilUtc > now)
                    {
                        wait = window.BlockedUntilUtc - now;
                    }
                    else if (window.Sent.Count >= limit)
                    {
                        // Waits until the oldest recorded request leaves the window; if it was
                        // sent 40 s ago, the wait is 20 s.
                        wait = window.Sent.Peek().AddMinutes(1) - now;
                    }
                    else if (now - window.LastSentUtc < spacing)
                    {
                        wait = window.LastSentUtc.Add(spacing) - now;
                    }
                    else
                    {
                        window.Sent.Enqueue(now);
                        window.LastSentUtc = now;
                        break;
                    }
                }

                // A floor of 50 ms keeps the loop from spinning. After the delay every check runs
                // again, because another caller may have taken the slot meanwhile.
                await Task.Delay(wait > TimeSpan.FromMilliseconds(50) ? wait : TimeSpan.FromMilliseconds(50), cancellationToken);
            }
        }

        /// <summary>
        /// Priority is a positive Retry-After delta, then a future Retry-After date, both capped at
        /// two minutes. Next comes a fixed cooldown for 429 without the header, and last an
        /// exponential backoff.
        /// </summary>
        protected static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
        {
            var retryAfter = response?.Headers.RetryAfter;

            if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
                return delta > TimeSpan.FromMinutes(2) ? TimeSpan.FromMinutes(2) : delta;

            if (retryAfter?.Date is { } date && date > DateTimeOffset.UtcNow)
            {
                var fromDate = date - DateTimeOffset.UtcNow;
                return fromDate > TimeSpan.FromMinutes(2) ? TimeSpan.FromMinutes(2) : fromDate;
            }

            if (response != null && response.StatusCode == HttpStatusCode.TooManyRequests)
                return TimeSpan.FromSeconds(SquarespaceMigrationDefaults.RateLimitCooldownSeconds);

            // Exponential backoff for transient failures.
            return TimeSpan.FromSeconds(Math.Pow(2, Math.Clamp(attempt, 1, 5)));
        }

        /// <summary>
        /// Pairs with an empty key or a null value are dropped and the rest are escaped, so a query
        /// of ("cursor", "a b") and ("x", null) yields "?cursor=a%20b". An "&amp;" is used instead
        /// when the path already carries a query.
        /// </summary>
        public static string BuildUrl(string relativePath, IEnumerable<KeyValuePair<string, string>> query)
        {
            var url = SquarespaceMigrationDefaults.ApiBaseUrl + relativePath.TrimStart('/');
            var parts = query?.Where(pair => !string.IsNullOrEmpty(pair.Key) && pair.Value != null)
                .Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}")
                .ToList();

            if (parts == null || !parts.Any())
                return url;

            return url + (url.Contains('?') ? "&" : "?") + string.Join("&", parts);
        }

        /// <summary>
        /// The JSON parse is tried only when the trimmed body starts with "{" or "[". A parse
        /// failure is swallowed and leaves Json at its default Undefined kind, which SendAsync
        /// reads as "not valid JSON".
        /// </summary>
        protected static void ParseResponse(SquarespaceResponse result)
        {
            var body = result.Body?.TrimStart('\uFEFF', ' ', '\r', '\n', '\t') ?? string.Empty;

            if (body.Length == 0 || (body[0] != '{' && body[0] != '['))
                return;

            try
            {
                using var doc = JsonDocument.Parse(body);
                // The root is cloned because the JsonDocument that owns it is disposed at the end
                // of this block.
                result.Json = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
            }

            if (result.StatusCode >= 200 && result.StatusCode < 300)
                return;

            if (result.Json.ValueKind != JsonValueKind.Object)
                return;

            result.ErrorType = SquarespaceJson.Str(result.Json, "type");
            var message = SquarespaceJson.Str(result.Json, "message");
            var documentationUrl = SquarespaceJson.Str(result.Json, "documentation_url");
            var request = SquarespaceJson.Str(result.Json, "request");

            // Builds an error such as "message — [type @ request] — Docs: url", leaving out any
            // piece that is empty. This happens only for non-2xx responses whose body is a JSON
            // object.
            result.Error = string.Join(" — ", new[]
            {
                message,
                string.IsNullOrEmpty(result.ErrorType) ? null : "[" + result.ErrorType + (string.IsNullOrEmpty(request) ? string.Empty : " @ " + request) + "]",
                string.IsNullOrEmpty(documentationUrl) ? null : "Docs: " + documentationUrl
            }.Where(part => !string.IsNullOrEmpty(part)));
        }

        protected static string DescribeError(SquarespaceResponse result)
        {
            // When the API gave no structured error, the first 300 characters of the raw body are
            // used instead, giving for example "HTTP 401 — hint — body".
            var raw = string.IsNullOrEmpty(result.Error) ? Truncate(result.Body, 300) : result.Error;

            var hint = result.StatusCode switch
            {
                (int)HttpStatusCode.Unauthorized => "API key was rejected — re-copy the key from Settings → Store → Developer API Keys.",
                (int)HttpStatusCode.Forbidden => "The key is valid but forbidden — ensure this is a CLASSIC site and the key has store/product read access.",
                (int)HttpStatusCode.NotFound => "This Squarespace site does not expose this API endpoint (commerce may be disabled or not a Classic commerce site).",
                (int)HttpStatusCode.TooManyRequests => "Squarespace rate limit hit — request backed off and will retry.",
                (int)HttpStatusCode.BadRequest => "Squarespace rejected the parameters of this request.",
                _ => null
            };

            return $"HTTP {result.StatusCode}" + (hint == null ? string.Empty : " — " + hint) + (string.IsNullOrWhiteSpace(raw) ? string.Empty : " — " + raw);
        }

        public static string Truncate(string text, int maxLength)
        {
            // Null, empty and short strings come back unchanged; longer ones are cut and tagged
            // with their full length.
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
                return text;

            return text[..maxLength] + Environment.NewLine + $"… [truncated, {text.Length} characters total]";
        }

        public static string MaskSecrets(string text, string apiKey)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(apiKey))
                return text;

            var key = apiKey.Trim();
            // Keys of 12 characters or fewer are fully hidden. A 20-character key keeps its first
            // 6 and last 4 characters around "****". Only exact ordinal matches of the trimmed key
            // are replaced.
            var masked = key.Length <= 12 ? "****" : string.Concat(key.AsSpan(0, 6), "****", key.AsSpan(key.Length - 4, 4));

            return text.Replace(key, masked, StringComparison.Ordinal);
        }

        public virtual async Task<SquarespaceResponse> SendAsync(SquarespaceMigrationSettings settings, string relativePath, IEnumerable<KeyValuePair<string, string>> query, CancellationToken cancellationToken)
        {
            var apiKey = settings.ApiKey?.Trim();
            var url = BuildUrl(relativePath, query);

            // No request is sent and no rate slot is used; the result has IsSuccess false and
            // carries only the URL and the error.
            if (string.IsNullOrEmpty(apiKey))
            {
                return new SquarespaceResponse
                {
                    Url = url,
                    Error = "Squarespace API key is not configured."
                };
            }

            var window = GetWindow(apiKey);
            // Counts failures across every pass of the loop, so the attempt cap covers timeouts,
            // network errors and transient HTTP errors together.
            var failedAttempts = 0;

            while (true)
            {
                // Every attempt, retries included, takes its own rate slot.
                await AcquireAsync(window, settings, cancellationToken);

                var result = new SquarespaceResponse { Url = url };
                HttpResponseMessage response = null;
                var canRetry = false;
                var delay = TimeSpan.Zero;
                var stopwatch = Stopwatch.StartNew();

                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

                    // The linked source cancels on either the caller's token or the timeout, and
                    // the timeout also covers reading the body.
                    using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    requestTimeout.CancelAfter(TimeSpan.FromSeconds(SquarespaceMigrationDefaults.RequestTimeoutSeconds));

                    response = await _httpClient.SendAsync(request, requestTimeout.Token);

                    result.Body = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                    result.StatusCode = (int)response.StatusCode;

                    ParseResponse(result);

                    // Success needs both a 2xx status and a body that parsed as JSON.
                    if (response.IsSuccessStatusCode && result.Json.ValueKind != JsonValueKind.Undefined)
                    {
                        result.IsSuccess = true;
                    }
                    else
                    {
                        if (response.IsSuccessStatusCode)
                            result.Error = "The API returned a response that was not valid JSON.";
                        else
                            result.Error = DescribeError(result);

                        // Only 429 and 5xx count as transient, so other 4xx errors and 2xx bodies
                        // that are not JSON return at once without a retry.
                        var transient = result.StatusCode == (int)HttpStatusCode.TooManyRequests || result.StatusCode >= 500;
                        if (transient)
                        {
                            failedAttempts++;
                            canRetry = failedAttempts < SquarespaceMigrationDefaults.MaxAttemptsPerRequest;
                            delay = GetRetryDelay(response, failedAttempts);

                            if (result.StatusCode == (int)HttpStatusCode.TooManyRequests)
                            {
                                // Block the whole key until the backoff elapses so concurrent workers don't hammer it.
                                lock (window)
                                    window.BlockedUntilUtc = DateTime.UtcNow.Add(delay);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Reached only when the timeout fired and the caller's token was not
                    // cancelled; real caller cancellation propagates as an exception.
                    result.IsTimeout = true;
                    result.Error = $"Request timed out after {SquarespaceMigrationDefaults.RequestTimeoutSeconds}s.";
                    failedAttempts++;
                    canRetry = failedAttempts < SquarespaceMigrationDefaults.MaxAttemptsPerRequest;
                    delay = GetRetryDelay(null, failedAttempts);
                }
                catch (HttpRequestException ex)
                {
                    // Timeouts and network errors have no response, so their retry delay is always
                    // the exponential backoff.
                    result.Error = "Network error: " + ex.Message;
                    failedAttempts++;
                    canRetry = failedAttempts < SquarespaceMigrationDefaults.MaxAttemptsPerRequest;
                    delay = GetRetryDelay(null, failedAttempts);
                }
                finally
                {
                    stopwatch.Stop();
                    response?.Dispose();
                }

                // The duration covers the send and the body read of this attempt only, not rate
                // waits or retry delays.
                result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                
                // Logs every attempt, with the body cut to 20000 characters and the key masked.
                if (settings.showDebugInfo)
                    await _zendatraLogger.LogMessageAsync(MaskSecrets($"Squarespace GET {result.Url} → {result.StatusCode} in {result.DurationMs}ms{Environment.NewLine}{Truncate(result.Body, 20000)}" + (string.IsNullOrEmpty(result.Error) ? string.Empty : Environment.NewLine + "ERROR: " + result.Error), apiKey));

                // When attempts run out, the result of the last failed attempt is returned, not an
                // exception.
                if (!canRetry)
                    return result;

                await LogDebugAsync(settings, $"Retrying Squarespace request after transient failure ({result.Error}) — waiting {delay.TotalSeconds:0.#}s.");
                // The retry pause honours caller cancellation; after a 429 the next AcquireAsync
                // may still wait longer for the key-wide block.
                await Task.Delay(delay, cancellationToken);
            }
        }

        public virtual async Task<JsonElement> GetJsonAsync(SquarespaceMigrationSettings settings, string relativePath, IEnumerable<KeyValuePair<string, string>> query, CancellationToken cancellationToken)
        {
            var response = await SendAsync(settings, relativePath, query, cancellationToken);

            // The exception message uses the path without any query string, and carries the full
            // response for callers to inspect.
            if (!response.IsSuccess)
                throw new SquarespaceApiException(relativePath.Split('?')[0] + ": " + (response.Error ?? "Unknown error."), response, null);

            return response.Json;
        }

        public virtual async Task LogDebugAsync(SquarespaceMigrationSettings settings, string message)
        {
            // Nothing is logged unless debug info is turned on in settings.
            if (settings.showDebugInfo)
                await _zendatraLogger.LogMessageAsync(MaskSecrets(message, settings.ApiKey));
        }
    }
}
