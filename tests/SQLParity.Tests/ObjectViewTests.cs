/*
 * Tests how ObjectView turns a group's drift items into one row of per-server cell states with a
 * problems text, how identical views from several groups merge, and how choosing another reference
 * recomputes the states. RowPlannerTests builds rows directly and checks the actions, effects,
 * summaries and bar text that RowPlanner derives from a RowPlan.
 */
using SQLParity.Core.Models;
using Xunit;
using static SQLParity.Tests.Build;

namespace SQLParity.Tests;

public class ObjectViewTests
{
    /// <summary>
    /// Applied items ("!") count as fixed, so that row is Present everywhere. With seven changed
    /// fields the text names five and adds "and 2 more".
    /// </summary>
    [Theory]
    [InlineData("B:Missing", "", "A:Present B:Absent C:Present", "Missing on B (exists on A)")]
    [InlineData("B:Extra", "", "A:Absent B:Present C:Absent", "Only on B (not on A)")]
    [InlineData("B:Different:a,b,c,d,e,f,passwordHash C:Conflict", "", "A:Present B:Different C:Conflict",
        "Different on B (compared with A): a, b, c, d, e and 2 more; Conflict on C with A")]
    [InlineData("B:Missing! C:Different!", "", "A:Present B:Present C:Present", "Same on every server (compared with A)")]
    [InlineData("C:Missing", "C", "A:Present B:Present C:NotRead", "C could not be read")]
    public void BuildGivesEachServerItsState(string items, string unread, string states, string problems)
    {
        // A is the reference, and any server named in unread becomes NotRead.
        var v = View(unread, items);
        Assert.Equal((states, problems), (States(v), v.Problems()));
    }

    [Fact]
    public void IdenticalViewsOfTwoGroupsMerge()
    {
        // g and h hold the same item and i a different one, so only g and h merge, into the view
        // "G+H".
        var (g, h, i) = (Group("", "B:Missing"), Group("", "B:Missing"), Group("", "C:Missing"));
        (h.Name, h.CheckedUtc, i.Name) = ("H", new DateTime(2030, 1, 1), "I");
        var views = ObjectView.Build(new() { Groups = { g, h, i } });
        Assert.Equal(["G+H", "I"], views.Select(v => string.Join("+", v.Groups)));
        // The merged view carries h's check time.
        Assert.Equal(h.CheckedUtc, views[0].CheckedUtc);
    }

    /// <summary>
    /// With B as the reference, a Missing on B flips, so A and C hold what B lacks. Fields that
    /// differ the same way on B and C make C match B, while different fields leave C Different. "b"
    /// shows that the reference is found case-insensitively.
    /// </summary>
    [Theory]
    [InlineData("B:Missing", "B", "A:Present B:Absent C:Present", "Only on A (not on B); Only on C (not on B)")]
    [InlineData("B:Extra", "b", "A:Absent B:Present C:Absent", "Missing on A (exists on B); Missing on C (exists on B)")]
    [InlineData("B:Different:email C:Different:email", "B", "A:Different B:Present C:Present", "Different on A (compared with B)")]
    [InlineData("B:Different:email C:Different:pager", "B", "A:Different B:Present C:Different", null)]
    [InlineData("B:Different:passwordHash C:Different:passwordHash", "B", "A:Different B:Present C:Different", null)]
    [InlineData("B:Conflict", "C", "A:Present B:Conflict C:Present", "Conflict on B with C")]
    public void AnotherReferenceRedrawsTheStates(string items, string reference, string states, string? problems)
    {
        var v = View("", items).WithReference(reference);
        Assert.Equal((states, "A"), (States(v), v.OriginalReference));
        // Problems is checked only where the row gives it.
        if (problems != null) Assert.Equal(problems, v.Problems());
    }

    /// <summary>
    /// The view is returned unchanged when the reference is already A, is unknown (Z), or is the
    /// unread C.
    /// </summary>
    [Theory]
    [InlineData("A")]
    [InlineData("Z")]
    [InlineData("C")]
    public void CurrentUnknownOrUnreadReferenceChangesNothing(string reference)
    {
        var v = View("C", "B:Missing");
        Assert.Same(v, v.WithReference(reference));
    }
}

public class RowPlannerTests
{
    /// <summary>A row of servers A..E; <paramref name="row"/> is its type, then "/" and its compare-only servers.</summary>
    static ObjectView V(string row)
    {
        // A is Present, B Absent, C Different, D NotRead and E Conflict, with A as the reference;
        // the case-insensitive keys let "a" find A.
        var states = new Dictionary<string, CellState>(StringComparer.OrdinalIgnoreCase)
        { ["A"] = CellState.Present, ["B"] = CellState.Absent, ["C"] = CellState.Different, ["D"] = CellState.NotRead, ["E"] = CellState.Conflict };
        var p = row.Split('/');
        // Servers listed after "/" are compare-only.
        return new([ "G" ], p[0], "x", "A", states.Keys.ToList(), [], states, default) { CompareOnly = p.Skip(1).ToList() };
    }

    /// <summary>"Like A B=Never,C=Skip": the mode, the winner, then how servers are left.</summary>
    static RowPlan P(string spec)
    {
        // For "Like A B=Never,C=Skip" the mode is Like, the winner is A, and B and C each get a
        // LeaveKind.
        var p = spec.Split(' ');
        var plan = new RowPlan((PlanMode)Enum.Parse(typeof(PlanMode), p[0]), p.ElementAtOrDefault(1));
        foreach (var l in p.Skip(2).SelectMany(x => x.Split(',')).Select(x => x.Split('=')))
            plan = plan.WithLeave(l[0], (LeaveKind)Enum.Parse(typeof(LeaveKind), l[1]));
        return plan;
    }

    /// <summary>
    /// Like a present server copies it to the absent and differing servers, and Like an absent
    /// server removes it from the others; compare-only servers drop out. An unread or unknown
    /// winner, Like B on a DbUser, and Hardware or ServerConfig rows give no actions.
    /// </summary>
    [Theory]
    [InlineData("Login", "Like A", "CopyFrom:A>B,C")]
    [InlineData("Login", "Like a b=Never,C=Skip", "NeverReport:>B")]
    [InlineData("Login", "Like C", "CopyFrom:C>A,B")]
    [InlineData("Login", "Like B", "Remove:>A,C")]
    [InlineData("Login/C", "Like A", "CopyFrom:A>B")]
    [InlineData("DbUser", "Like B", "")]
    [InlineData("Login", "Like D", "")]
    [InlineData("Login", "Like Z", "")]
    [InlineData("Hardware", "Like A", "")]
    [InlineData("Login", "RemoveAll", "Remove:>")]
    [InlineData("Login/C", "RemoveAll", "Remove:>A,E")]
    [InlineData("ServerConfig", "RemoveAll", "")]
    [InlineData("Login", "NeverReport", "NeverReport:>B")]
    [InlineData("DbUser", "NeverReport", "NeverReport:>B,C")]
    [InlineData("Login", "None", "")]
    public void ActionsFollowThePlan(string row, string plan, string expected)
    {
        var actions = RowPlanner.Actions(V(row), P(plan));
        Assert.Equal(expected, string.Join("; ", actions.Select(a => $"{a.Kind}:{a.From}>{string.Join(",", a.Servers)}")));
    }

    /// <summary>
    /// Effect gives DELETE for a server a removal touches, and null where no action touches that
    /// server.
    /// </summary>
    [Theory]
    [InlineData("Login", "Like B", "A", "DELETE")]
    [InlineData("DbUser", "Like B", "A", null)]
    [InlineData("Login", "Like D", "A", null)]
    [InlineData("Login", "Like D B=Never", "B", null)]
    public void EffectShowsOnlyWhatTheActionsDo(string row, string plan, string server, string? expected)
        => Assert.Equal(expected, RowPlanner.Effect(V(row), P(plan), server));

    [Fact]
    public void SummaryAndBarTextCountPlansAndActions()
    {
        // Summary adds how many servers are left out, and None gives an empty text.
        Assert.Equal(["Like A (leaving 2 out)", "Like A", "Remove from all", ""], new[] { "Like A B=Never,C=Skip", "Like A", "RemoveAll", "None" }.Select(p => RowPlanner.Summary(P(p))));
        Assert.StartsWith("Plan: nothing chosen yet.", RowPlanner.BarText([]));
        var actions = RowPlanner.Actions(V("Login"), P("Like A B=Never")).Concat(RowPlanner.Actions(V("Login"), P("Like C")));
        // Counts actions, not servers: each plan adds one copy action, giving 2, and B=Never adds
        // the one never-report action.
        Assert.Equal("Plan: 2 add or change, 1 never report", RowPlanner.BarText(actions));
    }
}
