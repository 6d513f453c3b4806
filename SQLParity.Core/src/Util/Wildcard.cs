using System.Text.RegularExpressions;

namespace SQLParity.Core.Util;

/// <summary>Name patterns with * (any run of characters) and ? (one character), matched without case.</summary>
public static class Wildcard
{
    public static bool IsMatch(string pattern, string value)
        => Regex.IsMatch(value, "^" + Regex.Escape(pattern.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

    public static bool IsMatchAny(IEnumerable<string>? patterns, string? value)
        => value is not null && patterns is not null && patterns.Any(p => !string.IsNullOrWhiteSpace(p) && IsMatch(p, value));
}
