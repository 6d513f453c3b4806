using System.Text.RegularExpressions;

namespace SQLParity.Core.Util;

/// <summary>T-SQL text pieces: quoted names and literals.</summary>
public static class SqlText
{
    /// <summary>A bracket-quoted identifier: <c>a]b</c> gives <c>[a]]b]</c>.</summary>
    public static string Id(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>An N'…' literal with quotes doubled; null gives NULL.</summary>
    public static string Lit(string? value) => value is null ? "NULL" : "N'" + value.Replace("'", "''") + "'";

    /// <summary>A binary literal, <c>0x…</c>.</summary>
    public static string Hex(byte[] bytes) => "0x" + Convert.ToHexString(bytes);

    public static string Bit(bool value) => value ? "1" : "0";

    private static readonly Regex Secrets = new(
        @"(?<key>\b(?:PASSWORD|SECRET)\s*=\s*|@rmtpassword\s*=\s*)(?<value>0x[0-9A-Fa-f]+|N?'(?:[^']|'')*')",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The statement with password hashes and passwords masked, for showing and storing.</summary>
    public static string RedactSecrets(string statement) => Secrets.Replace(statement, m => m.Groups["key"].Value + "(hidden)");
}
