/*
 * Compares a source and a target server snapshot and turns each difference into a sealed DriftItem
 * that carries field diffs, correction statements from ScriptBuilder, manual actions or an
 * explanatory note. Compare runs the per-category comparers chosen by the scope flags, and all of
 * them append to one shared list. Most comparers follow the same shape. They filter out excluded
 * names by wildcard and index the target by name, ignoring case. They then walk the source in name
 * order to emit Missing, Different or Conflict rows, and walk target-only objects to emit Extra
 * rows that get a note but no statements. Diff is the shared field comparer behind every row.
 */
using SQLParity.Core.Config;
using SQLParity.Core.Models;
using SQLParity.Core.Util;

namespace SQLParity.Core.Engine;

/// <summary>
/// Diffs two snapshots and produces drift items. Pure logic — no database access —
/// so it is directly unit-testable.
/// </summary>
public static class DriftEngine
{
    /// <summary>
    /// Attached to every row that CompareFacts emits, either as the whole note or after the
    /// drive-specific text.
    /// </summary>
    private const string FactsNote =
        "SQLParity only reports this: it cannot change hardware or what is installed. If the difference is intended, choose 'Never report' for it.";

    /// <summary>
    /// The order of the returned list follows the order of the calls below, so operators come first
    /// and database permissions last. A scope with every flag off returns an empty list. Only the
    /// job comparer uses ctx.
    /// </summary>
    public static List<DriftItem> Compare(ServerSnapshot source, ServerSnapshot target,
        SyncScope scope, ComparisonContext ctx)
    {
        // The single accumulator that every comparer appends to; none of them returns its own
        // list.
        var items = new List<DriftItem>();
        if (scope.Operators)
            CompareOperators(source, target, scope, items);
        if (scope.Logins)
            CompareLogins(source, target, scope, items);
        if (scope.LinkedServers)
            CompareLinkedServers(source, target, scope, items);
        if (scope.Jobs)
            CompareJobs(source, target, scope, ctx, items);
        if (scope.ServerFacts)
            CompareFacts(source, target, items);
        if (scope.ServerConfiguration)
            CompareConfig(source, target, scope, items);
        if (scope.DatabasePermissions)
            CompareDatabases(source, target, scope, items);
        return items;
    }

    /// <summary>Apply order group: dependencies (operators, logins) come before jobs.</summary>
    public static string ObjectOrder(string type) => type switch
    {
        "Operator" => "1",
        "Login" => "2",
        "LinkedServer" => "3",
        "DbRole" => "5",
        "DbUser" => "6",
        _ => "4",
    };

    /// <summary>Property diff of two ordered key→value maps: Source is the fix side (source → target).</summary>
    public static List<FieldDiff> Diff(IReadOnlyDictionary<string, string> source,
        IReadOnlyDictionary<string, string> target, ISet<string>? sensitive = null)
    {
        // Only differing keys produce an entry, so an empty result means the two maps agree on
        // every non-blank field.
        var diffs = new List<FieldDiff>();
        // Keys are the union of both sides in ordinal order. Example: source {a:1, b:2, c:""} and
        // target {a:1, b:3, d:4} give a skipped, b Changed 2→3, c skipped as a blank one-sided
        // value, d ExtraOnTarget with Source null.
        foreach (var key in source.Keys.Union(target.Keys).OrderBy(k => k, StringComparer.Ordinal))
        {
            // When a key is absent, TryGetValue leaves the out value null, which is why the blank
            // check below treats absent and empty alike.
            var hasSrc = source.TryGetValue(key, out var srcVal);
            var hasTgt = target.TryGetValue(key, out var tgtVal);
            // Comparison is ordinal and case-sensitive, so "ON" against "on" counts as a
            // difference.
            if (hasSrc && hasTgt && string.Equals(srcVal, tgtVal, StringComparison.Ordinal))
                continue;
            // One side says "not set": a blank value (e.g. a login with no default database) is
            // not a drift.
            if (hasSrc != hasTgt && string.IsNullOrEmpty(hasSrc ? srcVal : tgtVal))
                continue;
            // For sensitive keys the real values never reach the diff. When both sides have the
            // key, the target shows "(hidden, different)", because equal pairs were already
            // skipped above.
            var hide = sensitive?.Contains(key) == true;
            // A key present on both sides can only reach this point when the values differ, so
            // (true, true) falls to Changed. (false, false) cannot occur, since every key comes
            // from the union.
            diffs.Add(new FieldDiff
            {
                Field = key,
                Source = hasSrc ? (hide ? "(hidden)" : srcVal) : null,
                Target = hasTgt ? (hide ? (hasSrc ? "(hidden, different)" : "(hidden)") : tgtVal) : null,
                Direction = (hasSrc, hasTgt) switch
                {
                    (true, false) => DiffDirection.MissingOnTarget,
                    (false, true) => DiffDirection.ExtraOnTarget,
                    _ => DiffDirection.Changed,
                },
            });
        }
        return diffs;
    }

    /// <summary>
    /// Fills only the identity of a row. Callers then set Diffs, Statements, Note or ManualActions
    /// and call Seal before adding the item to the list.
    /// </summary>
    private static DriftItem NewItem(string type, string name, ServerSnapshot source, ServerSnapshot target, DriftKind kind) => new()
    {
        ObjectType = type,
        Name = name,
        SourceReplica = source.Replica,
        TargetReplica = target.Replica,
        Kind = kind,
    };

    /// <summary>
    /// Checks run in a fixed order for each source login: a name match, then a SID clash for
    /// unmatched names, then a type mismatch, then a SID mismatch for SQL logins, then a field
    /// diff. The first check that applies decides the row.
    /// </summary>
    private static void CompareLogins(ServerSnapshot source, ServerSnapshot target, SyncScope scope, List<DriftItem> items)
    {
        // Exclusion patterns apply to both sides by name, so an excluded login produces no row in
        // either direction.
        bool Excluded(string n) => Wildcard.IsMatchAny(scope.ExcludeLogins, n);
        // ToDictionary requires target login names to be unique ignoring case, or it throws.
        var tgt = target.Logins.Where(l => !Excluded(l.Name)).ToDictionary(l => l.Name, StringComparer.OrdinalIgnoreCase);
        // A SQL login's identity, in its server's own terms, is its SID.
        var tgtBySid = target.Logins.GroupBy(l => Convert.ToHexString(l.Sid)).ToDictionary(g => g.Key, g => g.First());
        // The password hash is still compared, but it is shown only as "(hidden)" or "(hidden,
        // different)".
        var sensitive = new HashSet<string> { "passwordHash" };

        foreach (var s in source.Logins.Where(l => !Excluded(l.Name)).OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
        {
            // A name miss falls back to the SID index. That index is built from every target
            // login, excluded ones included, so a SID held by an excluded login still blocks
            // creation.
            if (!tgt.TryGetValue(s.Name, out var t))
            {
                // Not the same login under another name — the same SID already exists on the
                // target (typically under a different name, or as a Windows account). Creating
                // it would make two logins believing they are one and the same account.
                if (tgtBySid.TryGetValue(Convert.ToHexString(s.Sid), out var clash))
                {
                    // A Conflict row carries only a note and no statements, so nothing is scripted
                    // for it.
                    var conflict = NewItem("Login", s.Name, source, target, DriftKind.Conflict);
                    conflict.Note = $"The SID of {s.Name} is already used on {target.Replica} by login '{clash.Name}'. " +
                        $"Rename or recreate that login so both replicas agree.";
                    items.Add(conflict.Seal());
                    continue;
                }

                var create = NewItem("Login", s.Name, source, target, DriftKind.Missing);
                // Diffing against an empty map lists every non-blank field as MissingOnTarget. The
                // scope's role and permission flags go to both Fields and CreateLogin, so the
                // shown fields and the script follow the same scope.
                create.Diffs = Diff(s.Fields(scope.ServerRoles, scope.ServerPermissions),
                    new SortedDictionary<string, string>(), sensitive);
                create.Statements = ScriptBuilder.CreateLogin(s, target, create, scope.ServerRoles, scope.ServerPermissions);
                items.Add(create.Seal());
                continue;
            }
            // Checked before the SID, so a SQL-versus-Windows mismatch is reported as such even
            // when the SIDs also differ.
            if (s.Type != t.Type)
            {
                // The same name cannot be both a SQL and a Windows login: nothing to script,
                // only drop-and-recreate on the target would fix it, which could remove grants.
                var clash = NewItem("Login", s.Name, source, target, DriftKind.Conflict);
                clash.Note = $"{s.Name} is a different kind of login on {target.Replica} ({t.Type} vs {s.Type}); drop and recreate it there.";
                items.Add(clash.Seal());
                continue;
            }
            // SIDs are compared byte by byte only when the source login is a SQL login.
            if (s.IsSql && !s.Sid.AsSpan().SequenceEqual(t.Sid))
            {
                // Same name, different identity: every database that maps this login by SID
                // would be orphaned (or silently re-mapped) after a failover.
                var clash = NewItem("Login", s.Name, source, target, DriftKind.Conflict);
                clash.Note = $"{s.Name} has a different SID on {target.Replica}. Database users mapped to it become orphaned after a failover. " +
                    $"Drop the login on {target.Replica} and let SQLParity recreate it with the source SID (check that nothing owns objects through it first).";
                items.Add(clash.Seal());
                continue;
            }

            // Same name, type and SID: the remaining differences are ordinary fields that
            // AlterLogin can script.
            var diffs = Diff(s.Fields(scope.ServerRoles, scope.ServerPermissions),
                t.Fields(scope.ServerRoles, scope.ServerPermissions), sensitive);
            // A login that matches on every field produces no row.
            if (diffs.Count == 0)
                continue;
            var drift = NewItem("Login", s.Name, source, target, DriftKind.Different);
            drift.Diffs = diffs;
            drift.Statements = ScriptBuilder.AlterLogin(s, diffs, target, drift);
            items.Add(drift.Seal());
        }

        // Never auto-deleted: just highlighted.
        var sourceNames = source.Logins.Where(l => !Excluded(l.Name)).Select(l => l.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // tgt is already filtered, and sourceNames uses the same filter, so only non-excluded
        // target logins absent from the source become Extra rows.
        foreach (var t in tgt.Values
            .Where(t => !sourceNames.Contains(t.Name))
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            var extra = NewItem("Login", t.Name, source, target, DriftKind.Extra);
            // The diff runs from empty to target, so every field shows as ExtraOnTarget with the
            // password hash masked.
            extra.Diffs = Diff(new SortedDictionary<string, string>(), t.Fields(scope.ServerRoles, scope.ServerPermissions), sensitive);
            extra.Note = $"Exists on {target.Replica} but not on {source.Replica}. SQLParity never deletes on its own: " +
                $"use Add to other servers or Remove THIS from all servers.";
            items.Add(extra.Seal());
        }
    }

    /// <summary>
    /// Works like the login comparer but has no SID or type checks and no sensitive fields.
    /// </summary>
    private static void CompareOperators(ServerSnapshot source, ServerSnapshot target, SyncScope scope, List<DriftItem> items)
    {
        bool Excluded(string n) => Wildcard.IsMatchAny(scope.ExcludeOperators, n);
        // Operator names must be unique ignoring case on the target, or ToDictionary throws.
        var tgt = target.Operators.Where(o => !Excluded(o.Name)).ToDictionary(o => o.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var s in source.Operators.Where(o => !Excluded(o.Name)).OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (!tgt.TryGetValue(s.Name, out var t))
            {
                var create = NewItem("Operator", s.Name, source, target, DriftKind.Missing);
                create.Diffs = Diff(s.Fields(), new SortedDictionary<string, string>());
                // The same builder serves both cases. The existing flag says whether the operator
                // is already on the target.
                create.Statements = ScriptBuilder.UpsertOperator(s, existing: false);
                items.Add(create.Seal());
                continue;
            }

            var diffs = Diff(s.Fields(), t.Fields());
            if (diffs.Count == 0)
                continue;
            var drift = NewItem("Operator", s.Name, source, target, DriftKind.Different);
            drift.Diffs = diffs;
            // A Different operator is rewritten from the full source definition, not only from the
            // changed fields.
            drift.Statements = ScriptBuilder.UpsertOperator(s, existing: true);
            items.Add(drift.Seal());
        }

        var sourceNames = source.Operators.Where(o => !Excluded(o.Name)).Select(o => o.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var t in tgt.Values
            .Where(t => !sourceNames.Contains(t.Name))
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Target-only operators are reported with their fields and a note; no statements are
            // added.
            var extra = NewItem("Operator", t.Name, source, target, DriftKind.Extra);
            extra.Diffs = Diff(new SortedDictionary<string, string>(), t.Fields());
            extra.Note = $"Exists on {target.Replica} but not on {source.Replica}. SQLParity never deletes on its own: " +
                $"use Add to other servers or Remove THIS from all servers.";
            items.Add(extra.Seal());
        }
    }

    /// <summary>
    /// Linked servers are split into definition, option and mapping fields. Options and missing
    /// mappings are scripted, while definition changes and changed mappings become manual actions.
    /// </summary>
    private static void CompareLinkedServers(ServerSnapshot source, ServerSnapshot target, SyncScope scope, List<DriftItem> items)
    {
        bool Excluded(string n) => Wildcard.IsMatchAny(scope.ExcludeLinkedServers, n);
        var tgt = target.LinkedServers.Where(l => !Excluded(l.Name)).ToDictionary(l => l.Name, StringComparer.OrdinalIgnoreCase);
        // Only the provider string is masked. It is passed only to the merged view and to the
        // definition diff.
        var sensitive = new HashSet<string> { "providerString" };

        foreach (var s in source.LinkedServers.Where(l => !Excluded(l.Name)).OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (!tgt.TryGetValue(s.Name, out var t))
            {
                var create = NewItem("LinkedServer", s.Name, source, target, DriftKind.Missing);
                // A new linked server shows definition and mapping fields merged into one map.
                // Option fields are not listed on a Missing row.
                create.Diffs = Diff(Merge(s.DefinitionFields(), s.MappingFields()),
                    new SortedDictionary<string, string>(), sensitive);
                create.Statements = ScriptBuilder.CreateLinkedServer(s, target, create);
                items.Add(create.Seal());
                continue;
            }

            // The three diffs are kept apart because each part is corrected differently below.
            // Only the definition diff masks sensitive values.
            var definition = Diff(s.DefinitionFields(), t.DefinitionFields(), sensitive);
            var options = Diff(s.OptionFields(), t.OptionFields());
            var mappings = Diff(s.MappingFields(), t.MappingFields());
            // A row is emitted only if at least one of the three parts differs.
            if (definition.Count + options.Count + mappings.Count == 0)
                continue;

            var drift = NewItem("LinkedServer", s.Name, source, target, DriftKind.Different);
            // Diffs are listed in the order definition, options, mappings.
            drift.Diffs = definition.Concat(options).Concat(mappings).ToList();

            // ALTERable parts.
            drift.Statements.AddRange(ScriptBuilder.OptionStatements(s, options.Where(o => o.Direction != DiffDirection.ExtraOnTarget).Select(o => o.Field)));
            // Mapping field keys start with "mapping:". The null local login is represented as
            // "(all other logins)" when matching the source mapping back.
            foreach (var m in mappings)
            {
                // Strips the prefix to recover the login. Example: "mapping:app_reader" gives
                // "app_reader".
                var login = m.Field["mapping:".Length..];
                var mapping = s.Mappings.FirstOrDefault(x => (x.LocalLogin ?? "(all other logins)") == login);
                // Only mappings missing on the target are scripted. Changed mappings become manual
                // actions, and target-only mappings are listed but get no action.
                if (m.Direction == DiffDirection.MissingOnTarget && mapping is not null)
                    drift.Statements.AddRange(ScriptBuilder.MappingStatements(s, mapping, target, drift));
                else if (m.Direction == DiffDirection.Changed)
                    drift.ManualActions.Add($"Linked server {s.Name}: the mapping for '{login}' differs ({m.Source} vs {m.Target}); " +
                        $"fix it by hand since stored remote credentials can't be compared.");
            }

            // Definition isn't ALTERable in place and DROP SERVER would delete any stored
            // remote login credentials, so surface it for a human instead of scripting it.
            if (definition.Count > 0)
                drift.ManualActions.Add($"Linked server {s.Name}: its definition differs " +
                    $"({string.Join(", ", definition.Select(x => x.Field))}). " +
                    $"SQLParity won't drop and recreate it because that would delete stored remote credentials. " +
                    $"Change it manually if the difference is not intentional.");

            // The row is added even when only the definition differs, in which case it holds
            // manual actions and no statements.
            items.Add(drift.Seal());
        }

        var sourceNames = source.LinkedServers.Where(l => !Excluded(l.Name)).Select(l => l.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var t in tgt.Values
            .Where(t => !sourceNames.Contains(t.Name))
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Target-only linked servers show definition and mapping fields, with the provider
            // string masked.
            var extra = NewItem("LinkedServer", t.Name, source, target, DriftKind.Extra);
            extra.Diffs = Diff(new SortedDictionary<string, string>(),
                Merge(t.DefinitionFields(), t.MappingFields()), sensitive);
            extra.Note = $"Exists on {target.Replica} but not on {source.Replica}. SQLParity never deletes on its own: " +
                $"use Add to other servers or Remove THIS from all servers.";
            items.Add(extra.Seal());
        }
    }

    /// <summary>
    /// Every row here is InfoOnly and carries FactsNote. Hardware and instance maps produce at most
    /// one row each. Drives are matched by mount point, ignoring case.
    /// </summary>
    private static void CompareFacts(ServerSnapshot source, ServerSnapshot target, List<DriftItem> items)
    {
        // Read-only row: only for review, explicitly says SQLParity can't act.
        void One(string type, string name,
            SortedDictionary<string, string> s, SortedDictionary<string, string> t)
        {
            // An empty map means that side could not be read. Comparing it would report every
            // field as drift, so the pair is skipped.
            if (s.Count == 0 || t.Count == 0) return; // one side wasn't readable: no decision
            // Diff is called without a sensitive set, so every hardware and instance value is
            // shown as read.
            var diffs = Diff(s, t);
            if (diffs.Count == 0) return;
            var item = NewItem(type, name, source, target, DriftKind.Different);
            item.Diffs = diffs;
            // InfoOnly rows get no statements here; the note explains that nothing can be applied.
            item.InfoOnly = true;
            item.Note = FactsNote;
            items.Add(item.Seal());
        }

        // The fixed type and name strings below become the row identity for these two singleton
        // rows.
        One("Hardware", "CPU and memory", source.Hardware, target.Hardware);
        // The instance row follows the same skip rules as the hardware row.
        One("Instance", "SQL Server instance", source.Instance, target.Instance);

        // Drives: one row per volume SQL Server keeps files on, compared across both
        // servers. Volumes that don't exist on the target are the headline here, but a
        // changed size or free space is reported too. Read-only by design.
        if (source.Drives.Count == 0 && target.Drives.Count == 0) return;
        // Mount points must be unique ignoring case on the target, or ToDictionary throws.
        var tgtVolumes = target.Drives.ToDictionary(v => v.MountPoint, StringComparer.OrdinalIgnoreCase);
        foreach (var s in source.Drives.OrderBy(v => v.MountPoint, StringComparer.OrdinalIgnoreCase))
        {
            // A source volume with no target match becomes a Missing row whose note includes the
            // source's free-space text.
            if (!tgtVolumes.TryGetValue(s.MountPoint, out var t))
            {
                var item = NewItem("Drive", s.MountPoint, source, target, DriftKind.Missing);
                item.Diffs = Diff(s.Fields(), new SortedDictionary<string, string>());
                item.InfoOnly = true;
                item.Note = $"{target.Replica} has no volume {s.MountPoint} holding database files ({source.Replica}: {s.FreeText()}). {FactsNote}";
                items.Add(item.Seal());
                continue;
            }
            // Any field change, including free space, yields a Different row that shows both
            // sides' free-space text.
            var diffs = Diff(s.Fields(), t.Fields());
            if (diffs.Count == 0) continue;
            var drift = NewItem("Drive", s.MountPoint, source, target, DriftKind.Different);
            drift.Diffs = diffs;
            drift.InfoOnly = true;
            drift.Note = $"{source.Replica}: {s.FreeText()}; {target.Replica}: {t.FreeText()}. {FactsNote}";
            items.Add(drift.Seal());
        }
        // Target volumes absent from the source are reported last, sorted by mount point.
        var sourceDrives = source.Drives.Select(v => v.MountPoint).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var t in target.Drives
            .Where(v => !sourceDrives.Contains(v.MountPoint))
            .OrderBy(v => v.MountPoint, StringComparer.OrdinalIgnoreCase))
        {
            var item = NewItem("Drive", t.MountPoint, source, target, DriftKind.Extra);
            item.Diffs = Diff(new SortedDictionary<string, string>(), t.Fields());
            item.InfoOnly = true;
            item.Note = $"{target.Replica} has a volume {t.MountPoint} holding database files ({t.FreeText()}) that {source.Replica} does not have. {FactsNote}";
            items.Add(item.Seal());
        }
    }

    /// <summary>
    /// Database principals are grouped per database present on both sides. Rows are named
    /// "database: principal" and typed DbRole or DbUser.
    /// </summary>
    private static void CompareDatabases(ServerSnapshot source, ServerSnapshot target, SyncScope scope, List<DriftItem> items)
    {
        // Only databases present on both sides: missing databases are the Databases view's territory.
        foreach (var db in source.DatabaseSecurity.Keys.Where(target.DatabaseSecurity.ContainsKey).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            // Source principals are walked in snapshot order, not sorted by name as in the other
            // comparers.
            var srcMembers = source.DatabaseSecurity[db];
            // Principal names within a database must be unique ignoring case on the target, or
            // ToDictionary throws.
            var tgtMembers = target.DatabaseSecurity[db].ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);

            foreach (var s in srcMembers)
            {
                // Example: principal app_user in database Sales gives the row name "Sales:
                // app_user".
                var name = $"{db}: {s.Name}";
                if (!tgtMembers.TryGetValue(s.Name, out var t))
                {
                    // The row type depends on IsRole, which lets ObjectOrder place roles ahead of
                    // users.
                    var create = NewItem(Type(s), name, source, target, DriftKind.Missing);
                    create.Diffs = Diff(s.Fields(), new SortedDictionary<string, string>());
                    // CREATE USER needs the login to resolve on this server; CREATE ROLE doesn't (roles can own roles).
                    create.Statements = ScriptBuilder.CreateDbPrincipal(db, s, target, create);
                    items.Add(create.Seal());
                    continue;
                }
                // Matched principals are diffed field by field. AlterDbPrincipal receives the
                // diffs and decides what to script.
                var diffs = Diff(s.Fields(), t.Fields());
                // A principal that matches on every field produces no row.
                if (diffs.Count == 0)
                    continue;
                var drift = NewItem(Type(s), name, source, target, DriftKind.Different);
                drift.Diffs = diffs;
                drift.Statements = ScriptBuilder.AlterDbPrincipal(db, s, diffs, target, drift);
                // The note is set only when the builder produced no statements and no manual
                // actions and every difference exists only on the target. A row still gets no
                // explanation if any source-side difference exists.
                if (drift.Statements.Count == 0 && drift.ManualActions.Count == 0 &&
                    diffs.All(x => x.Direction == DiffDirection.ExtraOnTarget))
                {
                    // The target legitimately may have grants the source doesn't: explain why nothing is scripted.
                    drift.Note = $"{target.Replica} has more than {source.Replica} here (extra role membership or permissions). " +
                        $"SQLParity never removes those: revoke them by hand if they are not meant to be there.";
                }
                // The row is kept even when it holds only the note, so target-only grants stay
                // visible.
                items.Add(drift.Seal());
            }

            // Extras: membership and permissions are never removed automatically.
            var sourceNames = srcMembers.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Target-only principals are sorted by name and reported with their fields; no
            // statements are added.
            foreach (var t in tgtMembers.Values.Where(t => !sourceNames.Contains(t.Name)).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
            {
                var extra = NewItem(Type(t), $"{db}: {t.Name}", source, target, DriftKind.Extra);
                extra.Diffs = Diff(new SortedDictionary<string, string>(), t.Fields());
                extra.Note = $"Exists in {db} on {target.Replica} but not on {source.Replica}. " +
                    $"SQLParity never deletes it: use Copy from the server that has it, or drop it by hand.";
                items.Add(extra.Seal());
            }
        }

        // Shared by the Missing, Different and Extra paths, so one principal always gets the same
        // type string.
        static string Type(DbPrincipalInfo p) => p.IsRole ? "DbRole" : "DbUser";
    }

    /// <summary>
    /// sp_configure compare-and-set. "show advanced options" is never compared itself;
    /// the target's value of it is only passed along to the correction script.
    /// </summary>
    private static void CompareConfig(ServerSnapshot source, ServerSnapshot target, SyncScope scope, List<DriftItem> items)
    {
        // "show advanced options" is always excluded here, whatever the scope patterns say.
        bool Excluded(string n) => n.Equals("show advanced options", StringComparison.OrdinalIgnoreCase) ||
            Wildcard.IsMatchAny(scope.ExcludeConfigOptions, n);
        // Built from all target options, unfiltered, so the advanced flag can be read even though
        // it is excluded from comparison.
        var tgt = target.Configs.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        // Advanced options can exist on the target but be invisible (not in its
        // sys.configurations) until this flag is on, so the correction has to
        // carry the flag along.
        var targetShowsAdvanced = tgt.TryGetValue("show advanced options", out var showAdv) && showAdv.ValueInUse == 1;

        // Exclusions apply to source names. A target option is looked up only if the source has
        // it.
        foreach (var s in source.Configs.Where(c => !Excluded(c.Name)).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Options the target does not expose are skipped with no row. Only the value in use is
            // compared.
            if (!tgt.TryGetValue(s.Name, out var t) || s.ValueInUse == t.ValueInUse)
                continue;
            var item = NewItem("ServerConfig", s.Name, source, target, DriftKind.Different);
            // The single diff is built by hand. Invariant culture keeps the text the same on any
            // machine locale.
            item.Diffs = [new FieldDiff
            {
                Field = "value in use",
                Source = s.ValueInUse.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Target = t.ValueInUse.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Direction = DiffDirection.Changed,
            }];
            // Every configuration row is explicit-only, whichever branch below applies.
            item.ExplicitOnly = true; // a server setting: never applied by Apply ALL
            // 'dynamic' and 'advanced' are independent metadata flags of the option.
            if (t.IsDynamic)
            {
                // 'Dynamic' settings take effect on reconfigure, so the correction
                // is live without touching the service.
                item.Statements = ScriptBuilder.SetConfig(s.Name, s.ValueInUse, t.IsAdvanced, targetShowsAdvanced);
                // Statements are set only on this branch. The non-dynamic branch leaves them
                // empty, so nothing runs automatically.
                item.Note = "A server setting: it is changed only when you choose it for this row, never by Apply ALL. It takes effect at once, without a restart.";
            }
            else
            {
                // Non-dynamic settings need a service restart, which a sync tool
                // must never trigger silently: hand the operator the exact commands.
                var script = string.Join(" ", ScriptBuilder.SetConfig(s.Name, s.ValueInUse, t.IsAdvanced, targetShowsAdvanced));
                // The generated statements are joined with spaces into one line for a person to
                // run; they are not added to Statements.
                item.Note = "A server setting that only takes effect after the SQL Server service on " +
                    $"{target.Replica} is restarted, so SQLParity does not change it.";
                // The restart is left to the operator; only the text of the commands is given.
                item.ManualActions.Add($"On {target.Replica} run: {script} then restart the SQL Server service (when it suits you).");
            }
            items.Add(item.Seal());
        }
    }

    // Later parts win on key collision — used to fold linked server mappings into the definition view.
    private static SortedDictionary<string, string> Merge(params IDictionary<string, string>[] parts)
    {
        // Keys are ordinal-sorted and a later part overwrites an earlier one. Example:
        // Merge({a:1}, {a:2}) gives {a:2}.
        var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in parts)
            foreach (var kv in part)
                result[kv.Key] = kv.Value;
        return result;
    }

    /// <summary>
    /// Compares SQL Agent jobs. The enabled field is replaced on the source side by the policy's
    /// expected value, so a state that differs from the policy shows up as an ordinary "enabled"
    /// diff.
    /// </summary>
    private static void CompareJobs(ServerSnapshot source, ServerSnapshot target, SyncScope scope, ComparisonContext ctx, List<DriftItem> items)
    {
        // A job is excluded if its name or its category matches a pattern. The rule is applied the
        // same way to both sides.
        bool Excluded(JobInfo j) =>
            Wildcard.IsMatchAny(scope.ExcludeJobs, j.Name) || Wildcard.IsMatchAny(scope.ExcludeJobCategories, j.Category);
        // Job names must be unique ignoring case on the target, or ToDictionary throws.
        var tgt = target.Jobs.Where(j => !Excluded(j)).ToDictionary(j => j.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var s in source.Jobs.Where(j => !Excluded(j)).OrderBy(j => j.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Computed before the lookup because both the create path and the update path use it.
            var expectedEnabled = ExpectedEnabled(s, scope, ctx);
            if (!tgt.TryGetValue(s.Name, out var t))
            {
                var create = NewItem("Job", s.Name, source, target, DriftKind.Missing);
                // Header and child fields go into one map, so a child key equal to a header key
                // would make ToDictionary throw.
                var fields = WithEnabled(s.HeaderFields(includeOwner: true), expectedEnabled).Concat(s.ChildFields()).ToDictionary(k => k.Key, v => v.Value);
                // Diff sorts keys itself, so an unsorted Dictionary is fine here.
                create.Diffs = Diff(fields, new Dictionary<string, string>());
                // The created job starts in the policy's expected state, not necessarily the
                // source's own state.
                create.Statements.Add(ScriptBuilder.CreateJob(s, expectedEnabled, target));
                // Proxy checks run for every created job, since all of its steps are new on the
                // target.
                NoteMissingDependencies(s, target, create);
                items.Add(create.Seal());
                continue;
            }

            // The owner is compared only if it is null, "sa" or a login that exists on the target.
            // Otherwise the owner is left out on both sides and cannot show as drift.
            var canSetOwner = s.Owner is null || s.Owner.Equals("sa", StringComparison.OrdinalIgnoreCase) ||
                target.Logins.Any(l => l.Name.Equals(s.Owner, StringComparison.OrdinalIgnoreCase));
            // Source side uses the expected state and target side the actual one. Example:
            // PrimaryOnly with the target as secondary and t.Enabled true gives expected false, so
            // "enabled" shows Changed 1→0.
            var header = Diff(WithEnabled(s.HeaderFields(includeOwner: canSetOwner), expectedEnabled),
                WithEnabled(t.HeaderFields(includeOwner: canSetOwner), t.Enabled));
            var children = Diff(s.ChildFields(), t.ChildFields());
            if (header.Count + children.Count == 0)
                continue;

            var drift = NewItem("Job", s.Name, source, target, DriftKind.Different);
            drift.Diffs = header.Concat(children).ToList();
            // When only "enabled" differs, UpdateJob is told not to rewrite the header.
            var headerContent = header.Any(h => h.Field != "enabled"); // enabled is handled by its own statement
            // Steps are replaced only when child fields differ.
            drift.Statements.Add(ScriptBuilder.UpdateJob(s, t, expectedEnabled,
                updateHeader: headerContent, replaceSteps: children.Count > 0));
            // Proxies are checked only when steps will be replaced, because untouched steps
            // already exist.
            if (children.Count > 0)
                NoteMissingDependencies(s, target, drift);
            // The note appears only under PrimaryOnly and only when enabled differs, naming the
            // target's current role.
            if (scope.JobEnabledPolicy == JobEnabledPolicy.PrimaryOnly && header.Any(h => h.Field == "enabled"))
                drift.Note = $"PrimaryOnly policy: this job should be {(expectedEnabled ? "enabled" : "disabled")} on {target.Replica} ({(ctx.TargetIsPrimary ? "current primary" : "secondary")}).";
            items.Add(drift.Seal());
        }

        var sourceNames = source.Jobs.Where(j => !Excluded(j)).Select(j => j.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Target-only jobs use the same exclusions, are sorted by name and are listed with owner
        // and child fields.
        foreach (var t in tgt.Values.Where(t => !sourceNames.Contains(t.Name)).OrderBy(j => j.Name, StringComparer.OrdinalIgnoreCase))
        {
            var extra = NewItem("Job", t.Name, source, target, DriftKind.Extra);
            // As in the create path, header and child keys must not collide, or ToDictionary
            // throws.
            extra.Diffs = Diff(new Dictionary<string, string>(),
                t.HeaderFields(includeOwner: true).Concat(t.ChildFields()).ToDictionary(k => k.Key, v => v.Value));
            extra.Note = $"Exists on {target.Replica} but not on {source.Replica}. SQLParity never deletes on its own: " +
                $"use Add to other servers or Remove THIS from all servers.";
            items.Add(extra.Seal());
        }
    }

    /// <summary>
    /// MirrorSource copies the source job's enabled state. PrimaryOnly enables jobs only
    /// on the current primary, following the intended state where one is known.
    /// </summary>
    private static bool ExpectedEnabled(JobInfo source, SyncScope scope, ComparisonContext ctx)
    {
        // Any policy other than MirrorSource takes the PrimaryOnly path below.
        if (scope.JobEnabledPolicy == JobEnabledPolicy.MirrorSource)
            return source.Enabled;
        // PrimaryOnly: target intends jobs on only when it is the AG primary.
        if (!ctx.TargetIsPrimary)
            return false;
        // On a primary, an intended state recorded for the job name wins; without one, the
        // source's state is used. Example: intended false and source enabled gives false.
        return ctx.IntendedJobEnabled.TryGetValue(source.Name, out var intended) ? intended : source.Enabled;
    }

    private static SortedDictionary<string, string> WithEnabled(SortedDictionary<string, string> fields, bool enabled)
    {
        // Changes the map it is given and returns that same instance. Both sides use
        // FieldText.Bit, so their text forms compare equal.
        fields["enabled"] = FieldText.Bit(enabled);
        return fields;
    }

    private static void NoteMissingDependencies(JobInfo job, ServerSnapshot target, DriftItem item)
    {
        // Each distinct non-empty proxy named by a step is checked once. Every proxy missing on
        // the target adds a manual action, and the item keeps its statements.
        foreach (var proxy in job.Steps.Select(s => s.Proxy).Where(p => !string.IsNullOrEmpty(p)).Distinct())
        {
            if (!target.Proxies.Contains(proxy!))
                item.ManualActions.Add($"Job {job.Name} uses proxy '{proxy}', which doesn't exist on {target.Replica}. " +
                    $"Create the proxy (and its credential) first or the job step will fail to create.");
        }
    }
}
