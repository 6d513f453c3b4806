/*
 * Tests how a plan action becomes an apply target, a removal or a set of exceptions, and how apply
 * targets and check requests are parsed from text. Every action built here is for the login "x" in
 * group "G" and carries the group list G and H, so the fan-out over groups can be seen.
 */
using SQLParity.Core.Models;
using Xunit;

namespace SQLParity.Tests;

public class PlanTests
{
    /// <summary>
    /// The null-forgiving `from!` lets a null source reach the constructor, so the missing-source
    /// case can be tested.
    /// </summary>
    static PlanAction Action(PlanActionKind kind, string? from, params string[] servers) => new(kind, "G", "Login", "x", from!, servers, ["G", "H"]);

    [Fact]
    public void OnlyACopyWithASourceAndServersBecomesAnApplyTarget()
    {
        // The first listed server, B, becomes the target replica, while every listed server stays
        // in OnlyTo.
        var t = Action(PlanActionKind.CopyFrom, "A", "B", "C").ToApply();
        Assert.Equal(new ApplyTarget("G", "Login", "x", "B", OnlyTo: t.OnlyTo, CopyFrom: "A"), t);
        Assert.Equal(["B", "C"], t.OnlyTo);
        // No apply target results when the source is missing, when no server is listed, or when
        // the kind is not CopyFrom.
        Assert.Null(Action(PlanActionKind.CopyFrom, null, "B").ToApply());
        Assert.Null(Action(PlanActionKind.CopyFrom, "A").ToApply());
        Assert.Null(Action(PlanActionKind.Remove, "A", "B").ToApply());
    }

    [Fact]
    public void RemovalWithoutServersMeansEveryServer()
    {
        // A null Servers list on the removal stands for every server.
        Assert.Null(Action(PlanActionKind.Remove, null).ToRemoval()!.Servers);
        Assert.Equal(["B"], Action(PlanActionKind.Remove, null, "B").ToRemoval()!.Servers);
        Assert.Null(Action(PlanActionKind.NeverReport, null, "B").ToRemoval());
    }

    [Fact]
    public void NeverReportGivesOneExceptionPerGroupAndServer()
    {
        // The exceptions fan out as groups times servers: 2 groups by 2 servers gives 4, grouped
        // by group first.
        var e = Action(PlanActionKind.NeverReport, null, "B", "C").ToExceptions().Select(x => $"{x.Group}/{x.Server}/{x.ObjectType}/{x.Name}");
        Assert.Equal(["G/B/Login/x", "G/C/Login/x", "H/B/Login/x", "H/C/Login/x"], e);
        // Without the group list, only the action's own group is used.
        Assert.Equal(["G"], new PlanAction(PlanActionKind.NeverReport, "G", "Login", "x", null!, ["B"]).ToExceptions().Select(x => x.Group));
        Assert.Empty(Action(PlanActionKind.Remove, null, "B").ToExceptions());
    }

    /// <summary>
    /// A complete target that includes TargetReplica, used as the valid case in both parse tests.
    /// </summary>
    const string Full = """{"Group":"G","ObjectType":"Login","Name":"x","TargetReplica":"B"}""";

    /// <summary>
    /// Null, a timestamp and the JSON literal null all count as valid text with no target. A target
    /// lacking TargetReplica, or JSON that is cut off, counts as invalid.
    /// </summary>
    [Theory]
    [InlineData(null, true, false)]
    [InlineData("2024-01-01T00:00:00Z", true, false)]
    [InlineData("null", true, false)]
    [InlineData(Full, true, true)]
    [InlineData("""{"Group":"G","ObjectType":"Login","Name":"x"}""", false, false)]
    [InlineData("""{"Group":"G",""", false, false)]
    public void ParseTellsNoTargetFromABrokenOne(string? text, bool valid, bool target)
    {
        var (ok, t) = ApplyTarget.Parse(text);
        Assert.Equal((valid, target), (ok, t is not null));
    }

    /// <summary>
    /// A bare object, even after a leading space, is read as a list of one. Empty text is valid but
    /// gives no list. An empty array, a null element, one incomplete element or a cut-off array
    /// fails the whole parse.
    /// </summary>
    [Theory]
    [InlineData("[" + Full + "," + Full + "]", true, 2)]
    [InlineData(" " + Full, true, 1)]
    [InlineData("", true, -1)]
    [InlineData("[]", false, -1)]
    [InlineData("[null]", false, -1)]
    [InlineData("[" + Full + ",{\"Group\":\"G\"}]", false, -1)]
    [InlineData("[" + Full, false, -1)]
    public void ParseManyIsAllOrNothing(string text, bool valid, int count)
    {
        var (ok, list) = ApplyTarget.ParseMany(text);
        Assert.Equal((valid, count), (ok, list?.Count ?? -1));
    }

    /// <summary>
    /// A non-empty "Groups" array wins over "Group", and an empty one falls back to "Group". A
    /// wrong value type, cut-off JSON, null or a timestamp selects nothing and does not throw.
    /// </summary>
    [Theory]
    [InlineData(null, "")]
    [InlineData("2024-01-01T00:00:00.0000000Z", "")]
    [InlineData("""{"Group":"g1"}""", "g1")]
    [InlineData("""{"Group":"g1","Groups":["a","b"]}""", "a,b")]
    [InlineData("""{"Group":"g1","Groups":[]}""", "g1")]
    [InlineData("""{"Group":5}""", "")]
    [InlineData("""{"Groups":""", "")]
    public void CheckRequestParseNeverThrows(string? text, string selected)
        => Assert.Equal(selected, string.Join(",", CheckRequest.Parse(text).Selected));

    [Fact]
    public void CheckRequestWithoutGroupsIsATimestamp()
    {
        // Choosing no groups serializes as a round-trip timestamp rather than JSON, and a list of
        // groups survives a serialize-then-parse round trip.
        var none = CheckRequest.For([]).Serialize();
        Assert.True(DateTime.TryParse(none, null, System.Globalization.DateTimeStyles.RoundtripKind, out _));
        Assert.Empty(CheckRequest.For(null).Selected);
        Assert.Equal(["a", "b"], CheckRequest.Parse(CheckRequest.For(["a", "b"]).Serialize()).Selected);
    }
}
