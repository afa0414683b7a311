namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads;

/// <summary>
/// Output of the url-mappings parser: importable rules plus the lines that could not
/// be expressed as nopCommerce redirects.
/// </summary>
public class UrlMappingResult
{
    #region Properties

    /// <summary>
    /// Gets importable redirect rules
    /// </summary>
    public IList<UrlMappingRule> Rules { get; } = new List<UrlMappingRule>();

    /// <summary>
    /// Gets lines that were not imported, with the reason
    /// </summary>
    public IList<UrlMappingIgnoredLine> Ignored { get; } = new List<UrlMappingIgnoredLine>();

    #endregion
}

/// <summary>
/// Normalized redirect rule produced from one url-mappings line
/// </summary>
public class UrlMappingRule
{
    #region Properties

    /// <summary>
    /// Gets or sets the line number within the source file (1-based)
    /// </summary>
    public int LineNumber { get; set; }

    /// <summary>
    /// Gets or sets the original line text
    /// </summary>
    public string Line { get; set; }

    /// <summary>
    /// Gets or sets the source path as written in the file
    /// </summary>
    public string From { get; set; }

    /// <summary>
    /// Gets or sets the target path or URL as written in the file
    /// </summary>
    public string To { get; set; }

    /// <summary>
    /// Gets or sets the normalized source pattern with wildcard segments replaced
    /// </summary>
    public string SourcePattern { get; set; }

    /// <summary>
    /// Gets or sets the normalized target pattern with wildcard placeholders
    /// </summary>
    public string TargetPattern { get; set; }

    /// <summary>
    /// Gets or sets the redirect status code (301 or 302)
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// Gets or sets whether the source path contains wildcard segments
    /// </summary>
    public bool IsWildcard { get; set; }

    /// <summary>
    /// Gets or sets whether the target is an external URL
    /// </summary>
    public bool IsExternal { get; set; }

    /// <summary>
    /// Gets or sets the canonical display line preserved in history
    /// </summary>
    public string NormalizedLine { get; set; }

    #endregion
}

/// <summary>
/// A url-mappings line that could not be imported, with the reason it was ignored
/// </summary>
/// <param name="LineNumber">Line number within the source file (1-based)</param>
/// <param name="Line">The original line text</param>
/// <param name="Reason">Why the line was ignored</param>
public record UrlMappingIgnoredLine(int LineNumber, string Line, string Reason);
