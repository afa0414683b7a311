/*
 * Carries the outcome of one HTTP call: its status, raw body, parsed JSON, error text and timing.
 * FormatDetails renders these as multi-line text for logging.
 */
using System.Text.Json;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace
{
    public class SquarespaceResponse
    {
        public bool IsSuccess { get; set; }
        public int StatusCode { get; set; }
        public string Url { get; set; }
        public string Body { get; set; }
        public JsonElement Json { get; set; }
        public string Error { get; set; }
        public string ErrorType { get; set; }
        public int DurationMs { get; set; }
        public bool IsTimeout { get; set; }

        public string FormatDetails()
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine($"URL: {Url}");
            builder.AppendLine();
            // StatusCode 0 marks a call that got no HTTP response, so the duration is shown only
            // alongside a real status.
            builder.AppendLine(StatusCode > 0 ? $"HTTP {StatusCode} · {DurationMs} ms" : "No response");

            if (!string.IsNullOrEmpty(Body))
                builder.AppendLine(Body);

            if (!string.IsNullOrEmpty(Error))
            {
                builder.AppendLine();
                builder.AppendLine($"Error: {Error}");
            }

            // Trailing whitespace is trimmed before the text is cut to the logging length limit.
            return SquarespaceClient.Truncate(builder.ToString().TrimEnd(), SquarespaceMigrationDefaults.MaxLoggedBodyLength);
        }
    }
}
