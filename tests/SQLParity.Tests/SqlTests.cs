/*
 * Tests server-name matching, wildcard filters, T-SQL quoting and secret redaction, and
 * LoginActivityHistory. The history records the latest sighting of each login per server from
 * snapshots, saves and reloads it, and describes a login across a group's servers.
 */
using SQLParity.Core.Models;
using SQLParity.Core.Sql;
using SQLParity.Core.Util;
using Xunit;
using static SQLParity.Tests.Build;

namespace SQLParity.Tests;

public class SqlTests : TempRoot
{
    /// <summary>
    /// Trimming, case, a "tcp:" prefix, the default port and a domain suffix against a short name
    /// are all ignored. Differing domains, instances or ports count as different servers, IP
    /// addresses are never shortened at their dots, and null matches nothing. Both argument orders
    /// are checked.
    /// </summary>
    [Theory]
    [InlineData("SQL01", " sql01 ", true)]
    [InlineData("tcp:sql01,1433", "sql01", true)]
    [InlineData("sql01", "sql01.corp.example", true)]
    [InlineData("sql01.a.example", "sql01.b.example", false)]
    [InlineData(@"sql01\A", @"SQL01.corp.example\a", true)]
    [InlineData(@"sql01\A", @"sql01\B", false)]
    [InlineData("sql01,1434", "sql01", false)]
    [InlineData("10.0.0.1", "10.0.0.2", false)]
    [InlineData("10.0.0.1", "10", false)]
    [InlineData(null, "sql01", false)]
    public void SameServerIgnoresSpellingButNotInstanceOrPort(string? a, string? b, bool same)
    {
        Assert.Equal(same, GroupServers.SameServer(a, b));
        Assert.Equal(same, GroupServers.SameServer(b, a));
    }

    /// <summary>
    /// A blank pattern is always in the list and never matches, not even an empty name. "*" and "?"
    /// are the only wildcards, so "." is literal. The pattern is trimmed, the whole name must match
    /// regardless of case, and null never matches.
    /// </summary>
    [Theory]
    [InlineData("tmp*", "TMP_load", true)]
    [InlineData("a?c", "abc", true)]
    [InlineData("a?c", "abbc", false)]
    [InlineData("a.c", "abc", false)]
    [InlineData(" x ", "x", true)]
    [InlineData("", "", false)]
    [InlineData("*", null, false)]
    public void WildcardMatchesWholeNamesWithoutCase(string pattern, string? value, bool match)
        => Assert.Equal(match, Wildcard.IsMatchAny(["  ", pattern], value));

    [Fact]
    public void SqlTextQuotesAndRedacts()
    {
        Assert.Equal("[a]]b]", SqlText.Id("a]b"));
        Assert.Equal("N'it''s'", SqlText.Lit("it's"));
        Assert.Equal("NULL", SqlText.Lit(null));
        Assert.Equal("0x00FF", SqlText.Hex([0, 255]));
        Assert.Equal("CREATE LOGIN [x] WITH PASSWORD = (hidden) HASHED, SID = 0x01",
            SqlText.RedactSecrets("CREATE LOGIN [x] WITH PASSWORD = 0x0200AB HASHED, SID = 0x01"));
        Assert.Equal("EXEC sp_addlinkedsrvlogin @rmtpassword = (hidden), @x = N'a'",
            SqlText.RedactSecrets("EXEC sp_addlinkedsrvlogin @rmtpassword = N'p''w', @x = N'a'"));
    }

    /// <summary>
    /// A fixed UTC base, so every time below is T0 plus a whole number of hours.
    /// </summary>
    static readonly DateTime T0 = new(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Each session tuple gives a login's last login hour, or null for none, and its open session
    /// count, in a snapshot captured at T0 plus hour.
    /// </summary>
    static ServerSnapshot Seen(string replica, int hour, params (string Login, int? Hour, int Open)[] sessions)
    {
        var s = Snap(replica);
        s.CapturedUtc = T0.AddHours(hour);
        s.Activity = sessions.ToDictionary(x => x.Login, x => new SessionActivity(x.Hour is { } h ? T0.AddHours(h) : null, x.Open));
        return s;
    }

    [Fact]
    public void HistoryKeepsTheLatestSightingAndSurvivesAReload()
    {
        // Server keys ignore case, so "A" and "a" share one record. app keeps hour 3 over 1. web,
        // which had open sessions but no time, is stamped with the capture hour 5, and a later
        // hour 1 does not replace it. The watch starts at the first capture, and C, which has no
        // activity, is not recorded.
        var h = new LoginActivityHistory();
        h.Record(Seen("A", 5, ("app", 1, 0), ("web", null, 2)));
        h.Record(Seen("a", 6, ("APP", 3, 0), ("web", 1, 0)));
        h.Record(Seen("B", 7, ("app", 4, 0)));
        h.Record(Snap("C"));
        h.Save(null);
        h = LoginActivityHistory.Load(null);
        Assert.Equal(T0.AddHours(3), h.Servers["A"].LastSeenUtc["app"]);
        Assert.Equal(T0.AddHours(5), h.Servers["a"].LastSeenUtc["WEB"]);
        Assert.Equal(T0.AddHours(5), h.Servers["A"].WatchingSinceUtc);
        Assert.False(h.Servers.ContainsKey("C"));

        // The last use is the latest in history, hour 4 on B, while the open session count comes
        // from the current snapshots. The watch start is the earliest, hour 5. Only servers with
        // activity now are readable, so C is not.
        var now = new List<ServerSnapshot> { Seen("A", 8, ("app", null, 1)), Seen("B", 8), Snap("C") };
        var app = h.Describe("app", 'S', ["a", "B", "C"], now)!;
        Assert.Equal((T0.AddHours(4), "B", 1), (app.LastUsedUtc, app.LastUsedOn, app.OpenSessions));
        Assert.Equal(T0.AddHours(5), app.WatchingSinceUtc);
        Assert.Equal(new[] { true, true, false }, app.Servers.Select(s => s.Readable));
        Assert.Null(app.Unavailable);
    }

    [Fact]
    public void HistoryCannotDescribeGroupsOrUnreadServers()
    {
        var h = new LoginActivityHistory();
        // A Windows group cannot be described at all, and a server without activity data points to
        // the VIEW SERVER STATE permission.
        Assert.StartsWith("This is a Windows group", h.Describe("DOM\\g", 'G', ["A"], [Seen("A", 1)])!.Unavailable);
        Assert.Contains("VIEW SERVER STATE", h.Describe("x", 'S', ["A", "B"], [Snap("A")])!.Unavailable);
        File.WriteAllText(Path.Combine(Root, "h.json"), "{ broken");
        // A broken history file loads as empty instead of throwing.
        Assert.Empty(LoginActivityHistory.Load(Path.Combine(Root, "h.json")).Servers);
    }
}
