namespace SQLParity.Core.Models;

/// <summary>
/// The master-detail model: ONE object on N servers, compared against a
/// reference server. Every readable server can act as the reference
/// (WithReference), not just the one a finding appeared on.
/// </summary>
public sealed record ObjectView
{
    /// <summary>
    /// OriginalReference is set only here. Copies made with "with" keep it, so it keeps naming the
    /// alignment-time reference after WithReference.
    /// </summary>
    public ObjectView(IReadOnlyList<string> Groups, string ObjectType, string Name,
        string Reference, IReadOnlyList<string> Servers,
        IReadOnlyList<DriftItem> Items, IReadOnlyDictionary<string, CellState> States,
        DateTime CheckedUtc)
    {
        this.Groups = Groups;
        this.ObjectType = ObjectType;
        this.Name = Name;
        this.Reference = Reference;
        this.Servers = Servers;
        this.Items = Items;
        this.States = States;
        this.CheckedUtc = CheckedUtc;
        OriginalReference = Reference;
    }

    public void Deconstruct(out IReadOnlyList<string> Groups, out string ObjectType, out string Name,
        out string Reference, out IReadOnlyList<string> Servers, out IReadOnlyList<DriftItem> Items,
        out IReadOnlyDictionary<string, CellState> States, out DateTime CheckedUtc)
    {
        Groups = this.Groups;
        ObjectType = this.ObjectType;
        Name = this.Name;
        Reference = this.Reference;
        Servers = this.Servers;
        Items = this.Items;
        States = this.States;
        CheckedUtc = this.CheckedUtc;
    }

    /// <summary>The pair-based alignment groups this object was checked in.
    /// In monitor mode one card serves multiple overlapping groups.</summary>
    public IReadOnlyList<string> Groups { get; init; }

    /// <summary>First of <see cref="Groups"/> — the label for pair-centric
    /// reports and group listings; NOT the lookup key (see Key).</summary>
    public string Group => Groups[0];
    public string ObjectType { get; init; }
    public string Name { get; init; }
    public string Reference { get; init; }
    public IReadOnlyList<string> Servers { get; init; }
    public IReadOnlyList<DriftItem> Items { get; init; }
    public IReadOnlyDictionary<string, CellState> States { get; init; }
    public DateTime CheckedUtc { get; init; }

    /// <summary>Servers present but without comparison basis in this pair:
    /// observed only, never diffed.</summary>
    public IReadOnlyList<string> CompareOnly { get; init; } = Array.Empty<string>();

    public bool IsCompareOnly(string server) =>
        CompareOnly.Any(c => c.Equals(server, StringComparison.OrdinalIgnoreCase));

    public bool InfoOnly => ObjectKinds.IsInfoOnly(ObjectType);

    /// <summary>Servers where the object is missing, or where it differs and
    /// its kind allows ignoring the difference.</summary>
    public IEnumerable<string> IgnorableServers => Servers.Where(s =>
        StateOf(s) == CellState.Absent
        || (ObjectKinds.CanIgnoreDifference(ObjectType) && StateOf(s) == CellState.Different));

    public static string FieldLabel(string field) =>
        field == "passwordHash" ? "password hash" : field;

    /// <summary>Reference at alignment time. Choosing another reference does NOT modify the object:
    /// item sources are fixed per pair — switching redraws the comparison only.</summary>
    public string OriginalReference { get; init; }
    // Identity: object type, name and the groups it was checked in.
    public string Key => $"O|{ObjectType}|{Name}|{string.Join("+", Groups)}".ToLowerInvariant();

    /// <summary>
    /// Servers missing from States read as NotRead, never as Absent.
    /// </summary>
    public CellState StateOf(string server) =>
        States.TryGetValue(server, out var s) ? s : CellState.NotRead;

    /// <summary>
    /// Conflict and Different both mean the object is there.
    /// </summary>
    public bool ExistsOn(string server) =>
        StateOf(server) is CellState.Present or CellState.Conflict or CellState.Different;

    /// <summary>
    /// This takes the first matching item whether or not it was applied.
    /// </summary>
    public DriftItem? OwnItem(string server) =>
        Items.FirstOrDefault(i => i.TargetReplica.Equals(server, StringComparison.OrdinalIgnoreCase));

    /// <summary>Union of field names over all items (types share one row set).</summary>
    public IReadOnlyList<string> Fields =>
        Items.SelectMany(i => i.Diffs).Select(d => d.Field).Distinct().ToList();

    /// <summary>Field value on the given server, or null where the object does
    /// not exist there. The reference row takes the diffs' source values.</summary>
    public string? ValueOf(string server, string field) =>
        ExistsOn(server) ? Val(server, field).Value : null;

    // Also reports which server the value belongs to: a row without its own
    // diff takes the source value.
    private (string? Value, string? Server) Val(string server, string field)
    {
        // Diffs are stored as original-reference-to-target pairs, so the original reference's
        // value is any diff's Source for that field.
        if (server.Equals(OriginalReference, StringComparison.OrdinalIgnoreCase))
            return (Items.SelectMany(i => i.Diffs).FirstOrDefault(d => d.Field == field)?.Source, "ref");
        // Successfully applied items are skipped, so that server falls back to the source value,
        // as if it now matches.
        var d = Items.FirstOrDefault(i => i.TargetReplica.Equals(server, StringComparison.OrdinalIgnoreCase)
                && i.Applied != ApplyStatus.Succeeded)?.Diffs.FirstOrDefault(d => d.Field == field);
        // The tag is "ref" for any fallback value. Two servers that both fall back share a tag and
        // compare as equal.
        return d == null ? (Items.SelectMany(i => i.Diffs).FirstOrDefault(d => d.Field == field)?.Source, "ref") : (d.Target, server);
    }

    /// <summary>
    /// Any readable server may become the reference. Cell states are
    /// recomputed against it; the items stay as they are.
    /// </summary>
    public ObjectView WithReference(string server)
    {
        var newReference = Servers.FirstOrDefault(s => s.Equals(server, StringComparison.OrdinalIgnoreCase));
        // An unknown server, the current reference, or an unread server returns the same instance
        // unchanged.
        if (newReference == null || newReference.Equals(Reference, StringComparison.OrdinalIgnoreCase)
            || StateOf(newReference) == CellState.NotRead) return this;
        var oldExists = ExistsOn(newReference);
        var oldConflict = StateOf(newReference) == CellState.Conflict;
        var fields = Fields;
        var st = new Dictionary<string, CellState>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in Servers)
        {
            var cs = StateOf(s);
            // The order matters. Unread stays unread. A server lacking the object is Absent. If
            // the new reference lacks it, every holder is Present, which Problems reports as "Only
            // on". Conflict on either side wins over a field comparison.
            st[s] = cs == CellState.NotRead ? CellState.NotRead
                : s.Equals(newReference, StringComparison.OrdinalIgnoreCase) ? (oldExists ? CellState.Present : CellState.Absent)
                : !ExistsOn(s) ? CellState.Absent
                : !oldExists ? CellState.Present
                : (oldConflict || cs == CellState.Conflict) ? CellState.Conflict
                : Differs(s, newReference, fields) ? CellState.Different : CellState.Present;
        }
        return this with { Reference = newReference, States = st };
    }

    /// <summary>
    /// Values with this prefix are masked. Equal masked text proves nothing, so two such values
    /// count as equal only when they come from the same server tag.
    /// </summary>
    private const string Hidden = "(hidden";

    private bool Differs(string a, string b, IReadOnlyList<string> fields) => fields.Any(f =>
    {
        var (va, sa) = Val(a, f); var (vb, sb) = Val(b, f);
        // The server tag from Val is never null, so the null-forgiving operator holds.
        return va != vb || ((va?.StartsWith(Hidden, StringComparison.Ordinal) ?? false)
                            && !sa!.Equals(sb, StringComparison.OrdinalIgnoreCase));
    });

    /// <summary>Banner text describing how each server compares with the reference.</summary>
    public string Problems()
    {
        // Only Absent counts as missing; an unread reference is treated as having the object.
        var exists = StateOf(Reference) != CellState.Absent;
        var parts = new List<string>();
        foreach (var s in Servers.Where(s => !s.Equals(Reference, StringComparison.OrdinalIgnoreCase)))
        {
            var st = StateOf(s);
            if (st == CellState.Absent && exists) parts.Add($"Missing on {s} (exists on {Reference})");
            else if (st == CellState.Different)
            {
                // Field names come from the stored diffs, which only hold for
                // the original reference.
                var labels = Reference.Equals(OriginalReference, StringComparison.OrdinalIgnoreCase)
                    ? OwnItem(s)?.Diffs.Select(d => FieldLabel(d.Field)).Distinct().ToList()
                    : null;
                // With 7 labels this lists the first 5 and appends " and 2 more".
                var names = labels is { Count: > 0 }
                    ? ": " + string.Join(", ", labels.Take(5))
                      + (labels.Count > 5 ? $" and {labels.Count - 5} more" : "")
                    : "";
                parts.Add($"Different on {s} (compared with {Reference}){names}");
            }
            else if (st == CellState.Conflict) parts.Add("Conflict on " + s + " with " + Reference);
            else if (st == CellState.Present && !exists) parts.Add($"Only on {s} (not on {Reference})");
            else if (st == CellState.NotRead) parts.Add(s + " could not be read");
        }
        // When the reference is the only server, the text still says "Same on every server".
        return parts.Count > 0 ? string.Join("; ", parts) : "Same on every server (compared with " + Reference + ")";
    }

    /// <summary>Group drift items by (type,name) → one card per object and group;
    /// servers without an item match the reference. Views that are identical across
    /// groups are merged, carrying the union of groups and the latest check time.</summary>
    public static List<ObjectView> Build(RunResult run)
    {
        var raw = new List<ObjectView>();
        foreach (var groupResult in run.Groups)
        {
            var reference = groupResult.SourceReplica;
            // Groups without a source replica produce no views.
            if (string.IsNullOrWhiteSpace(reference)) continue; // no single left-hand side
            var allServers = groupResult.Replicas.Select(r => r.Name).ToList();
            var unreachable = groupResult.Replicas.Where(r => !r.Reachable).Select(r => r.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Names are grouped case-insensitively, but the type must match exactly. The shown
            // name comes from the first item.
            foreach (var g in groupResult.Items.GroupBy(i => (i.ObjectType, Name: i.Name.ToLowerInvariant())))
            {
                var items = g.ToList();
                // A single Extra item means the reference lacks the object. The reference, and
                // every server without its own item, is then Absent.
                var referenceHasIt = !items.Any(i => i.Kind == DriftKind.Extra);
                var st = new Dictionary<string, CellState>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in allServers)
                {
                    // Unreachable servers are NotRead whatever items they have.
                    if (unreachable.Contains(s)) st[s] = CellState.NotRead;
                    else if (s.Equals(reference, StringComparison.OrdinalIgnoreCase)) st[s] = referenceHasIt ? CellState.Present : CellState.Absent;
                    else
                    {
                        var own = items.FirstOrDefault(i => i.TargetReplica.Equals(s, StringComparison.OrdinalIgnoreCase));
                        st[s] = own == null ? (referenceHasIt ? CellState.Present : CellState.Absent)
                            : own.Kind switch
                            {
                                DriftKind.Missing => own.Applied == ApplyStatus.Succeeded ? CellState.Present : CellState.Absent,
                                DriftKind.Different => own.Applied == ApplyStatus.Succeeded ? CellState.Present : CellState.Different,
                                DriftKind.Conflict => CellState.Conflict,
                                DriftKind.Extra => CellState.Present,
                                _ => CellState.Present
                            };
                    }
                }
                // Each raw view has exactly one group, so Group never indexes an empty list.
                raw.Add(new ObjectView(new[] { groupResult.Name }, items[0].ObjectType, items[0].Name, reference, allServers, items, st,
                    groupResult.CheckedUtc) { CompareOnly = groupResult.CompareOnly });
            }
        }
        // Views merge only when type, name, reference, servers, item keys and compare-only servers
        // all match. Order and case are ignored. The merged view keeps the first view's items and
        // states, with the union of groups and the latest check time.
        return raw.GroupBy(v => $"{v.ObjectType}|{v.Name}|{v.Reference}|{string.Join(",", v.Servers.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))}|{string.Join(",", v.Items.Select(i => i.InstanceKey).OrderBy(k => k, StringComparer.Ordinal))}|{string.Join(",", v.CompareOnly.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))}".ToLowerInvariant())
            .Select(same => same.Count() == 1 ? same.First() : same.First() with
            {
                Groups = same.SelectMany(v => v.Groups).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                CheckedUtc = same.Max(v => v.CheckedUtc)
            })
            .ToList();
    }
}
