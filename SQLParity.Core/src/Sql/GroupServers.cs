namespace SQLParity.Core.Sql;

/// <summary>Server names as people write them.</summary>
public static class GroupServers
{
    /// <summary>
    /// Whether two spellings name one server: case, spaces, a <c>tcp:</c> prefix and the default
    /// port 1433 do not matter, and a short host name matches its dotted full name.
    /// </summary>
    public static bool SameServer(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        var (hostA, restA) = Split(a!);
        var (hostB, restB) = Split(b!);
        if (restA != restB) return false;
        if (hostA == hostB) return true;
        // sql01 and sql01.corp.example are the same machine; addresses are never shortened.
        static bool IsAddress(string h) => h.All(c => char.IsDigit(c) || c == '.' || c == ':');
        if (IsAddress(hostA) || IsAddress(hostB)) return false;
        return hostA.Split('.')[0] == hostB.Split('.')[0] && (!hostA.Contains('.') || !hostB.Contains('.'));
    }

    /// <summary>The host, and the instance name and port that follow it.</summary>
    private static (string Host, string Tail) Split(string name)
    {
        var n = new string(name.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        if (n.StartsWith("tcp:", StringComparison.Ordinal)) n = n.Substring(4);
        if (n.EndsWith(",1433", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 5);
        var cut = n.IndexOfAny(['\\', ',']);
        return cut < 0 ? (n, "") : (n.Substring(0, cut), n.Substring(cut));
    }
}
