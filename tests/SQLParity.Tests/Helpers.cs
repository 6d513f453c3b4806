/*
 * Shared builders for the unit tests: small snapshots, drift items parsed from compact spec
 * strings, and one-group results and object views built from those items. TempRoot gives each test
 * that derives from it a fresh temporary root folder. The assembly attribute turns off parallel
 * test runs; TempRoot and the licensing tests change static paths shared by all tests, so they
 * must not overlap.
 */
using SQLParity.Core.Config;
using SQLParity.Core.Engine;
using SQLParity.Core.Models;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SQLParity.Tests;

/// <summary>Hand-built snapshots, runs and views shared by the tests.</summary>
static class Build
{
    public static ServerSnapshot Snap(string replica) => new() { Replica = replica };

    /// <summary>
    /// Only type 'S' gets a password hash. The sid is a single byte cast from the number, so values
    /// above 255 wrap.
    /// </summary>
    public static LoginInfo Login(string name, int sid, char type = 'S')
        => new() { Name = name, Sid = [(byte)sid], Type = type, PasswordHash = type == 'S' ? [0xAB, 0x01] : null };

    /// <summary>Source A and target B: of each kind, "a" only on A, "b" on both but different, "c" only on B.</summary>
    public static (ServerSnapshot A, ServerSnapshot B) Pair()
    {
        // A gets 1 with names a and b, and B gets 2 with names b and c, so b exists on both sides
        // but differs in every field derived from v.
        var a = Snap("A"); var b = Snap("B");
        Fill(a, 1, "a", "b"); Fill(b, 2, "b", "c");
        return (a, b);
    }

    /// <summary>
    /// Adds one object of each kind per name, with fields derived from v. The sid is the name's
    /// first character, so "b" has the same sid on both sides. With v = 2, logins are disabled,
    /// linked servers allow RPC out, and each drive is 2 GiB instead of 1.
    /// </summary>
    static void Fill(ServerSnapshot s, int v, params string[] names)
    {
        s.Hardware["cpus"] = v.ToString();
        s.DatabaseSecurity["db"] = new();
        foreach (var n in names)
        {
            s.Logins.Add(new() { Name = n, Sid = [(byte)n[0]], PasswordHash = [1], IsDisabled = v == 2 });
            s.Operators.Add(new() { Name = n, Email = n + v });
            s.LinkedServers.Add(new() { Name = n, Product = "SQL Server", RpcOut = v == 2 });
            s.Jobs.Add(new() { Name = n, Description = "d" + v, Category = "Cat " + n });
            s.Configs.Add(new() { Name = n, ValueInUse = v, IsDynamic = true });
            s.Drives.Add(new() { MountPoint = n, TotalBytes = v * (1L << 30) });
            s.DatabaseSecurity["db"].Add(new() { Name = n, LoginName = n, DefaultSchema = "s" + v });
        }
    }

    /// <summary>
    /// Defaults to a new SyncScope and a new ComparisonContext.
    /// </summary>
    public static List<DriftItem> Compare(ServerSnapshot a, ServerSnapshot b, SyncScope? scope = null, ComparisonContext? ctx = null)
        => DriftEngine.Compare(a, b, scope ?? new(), ctx ?? new());

    /// <summary>
    /// Renders each item as "name Kind", joined by "|", for short asserts.
    /// </summary>
    public static string Show(IEnumerable<DriftItem> items) => string.Join("|", items.Select(i => $"{i.Name} {i.Kind}"));

    /// <summary>Login items from "B:Missing C:Different:f1,f2"; a trailing "!" marks one applied.</summary>
    public static DriftItem[] Items(string spec) => spec.Split(' ').Select(t =>
    {
        // For "C:Different:f1,f2!" the "!" is dropped, p becomes C, Different and "f1,f2", and
        // Applied becomes Succeeded. A passwordHash field gets the same hidden markers that a real
        // comparison reports.
        var p = t.TrimEnd('!').Split(':');
        return new DriftItem
        {
            ObjectType = "Login", Name = "x", SourceReplica = "A", TargetReplica = p[0],
            Kind = (DriftKind)Enum.Parse(typeof(DriftKind), p[1]),
            Applied = t.EndsWith("!") ? ApplyStatus.Succeeded : ApplyStatus.NotApplied,
            Diffs = (p.Length > 2 ? p[2].Split(',') : []).Select(f => f == "passwordHash"
                ? new FieldDiff { Field = f, Source = "(hidden)", Target = "(hidden, different)" }
                : new FieldDiff { Field = f, Source = "s", Target = "t" }).ToList(),
        };
    }).ToArray();

    /// <summary>Group "G" of servers A (reference), B and C; those named in <paramref name="unread"/> were not reached.</summary>
    public static GroupResult Group(string unread, string items) => new()
    {
        Name = "G", SourceReplica = "A", Items = Items(items).ToList(),
        Replicas = new[] { "A", "B", "C" }.Select(n => new ReplicaStatus { Name = n, Reachable = !unread.Contains(n) }).ToList(),
    };

    /// <summary>
    /// Builds the views for a one-group result and expects exactly one.
    /// </summary>
    public static ObjectView View(string unread, string items) => ObjectView.Build(new() { Groups = { Group(unread, items) } }).Single();

    /// <summary>
    /// Prints each server with its cell state, for example "A:Present B:Absent".
    /// </summary>
    public static string States(ObjectView v) => string.Join(" ", v.Servers.Select(s => $"{s}:{v.StateOf(s)}"));
}

/// <summary>Points <see cref="Paths.RootOverride"/> at a fresh folder for the test, and restores it.</summary>
public abstract class TempRoot : IDisposable
{
    /// <summary>
    /// Captured when the field initializes, before the constructor replaces the override, so
    /// Dispose can restore it.
    /// </summary>
    private readonly string? _before = Paths.RootOverride;
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "sqlparity-tests-" + Guid.NewGuid().ToString("N"));

    protected TempRoot()
    {
        Directory.CreateDirectory(Root);
        Paths.RootOverride = Root;
    }

    public virtual void Dispose()
    {
        Paths.RootOverride = _before;
        // An IOException during deletion is swallowed so that cleanup does not fail the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
