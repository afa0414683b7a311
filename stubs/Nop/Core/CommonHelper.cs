// Stand-in of nopCommerce's CommonHelper (Nop.Core): the string helpers the plug-in calls.
using System.Text.RegularExpressions;

namespace Nop.Core;

/// <summary>Common string helpers.</summary>
public static partial class CommonHelper
{
    [GeneratedRegex(@"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?$")]
    private static partial Regex EmailRegex();

    /// <summary>Whether the text is a well-formed e-mail address.</summary>
    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrEmpty(email))
            return false;

        email = email.Trim();

        return email.Length <= 254 && EmailRegex().IsMatch(email);
    }

    /// <summary>Cuts the text to the maximum length; a postfix, when given, ends the cut text within that length.</summary>
    public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
    {
        if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
            return str;

        var postfixLength = postfix?.Length ?? 0;
        var result = str[..Math.Max(0, maxLength - postfixLength)];

        if (!string.IsNullOrEmpty(postfix))
            result += postfix;

        return result.Length > maxLength ? result[..maxLength] : result;
    }
}
