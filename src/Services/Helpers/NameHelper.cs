namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;

/// <summary>
/// Represents the name helper
/// </summary>
public static class NameHelper
{
    #region Methods

    /// <summary>
    /// Splits a full name into its first and last name
    /// </summary>
    /// <param name="fullName">Full name</param>
    /// <returns>First and last name</returns>
    public static (string FirstName, string LastName) Split(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
            return (null, null);
        var parts = fullName.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 2 ? (parts[0], parts[1]) : (parts[0], null);
    }

    /// <summary>
    /// Returns the first value with content
    /// </summary>
    /// <param name="values">Value set</param>
    /// <returns>First value with content; null when every value is empty</returns>
    public static string FirstNotEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }

    /// <summary>
    /// Returns the value unless it is empty, in which case a dash is returned
    /// </summary>
    /// <param name="value">Value</param>
    /// <returns>Value or dash</returns>
    public static string OrDash(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }

    #endregion
}
