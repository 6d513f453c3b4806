using Microsoft.Data.SqlClient;
using SQLParity.Core.Config;
using SQLParity.Core.Models;
using SQLParity.Core.Sql;

namespace SQLParity.Core.Engine;

public sealed class SyncRunner
{
    private readonly SQLParitySettings _settings;
    private readonly string? _activityFile;
    /// <summary>
    /// Keyed by instance key, or by a derived key for copy-from and reverse, so one operation is
    /// done once per run across all groups. Cleared at the start of every run.
    /// </summary>
    private readonly Dictionary<string, (string Group, DriftItem Item)> _appliedThisRun = new(StringComparer.Ordinal);
    /// <summary>
    /// Reference equality: two targets with equal fields are still separate picks, and each must be
    /// marked as reached on its own.
    /// </summary>
    private readonly HashSet<ApplyTarget> _handled = new(ReferenceEqualityComparer.Instance);
    private LoginActivityHistory _history = new();

    public SyncRunner(SQLParitySettings settings, string? activityFile = null)
    {
        _settings = settings;
        _activityFile = activityFile;
    }

    /// <summary>Runs one fix only.</summary>
    public Task<RunResult> RunAsync(bool apply, CancellationToken ct, ApplyTarget only)
        => RunAsync(apply, ct, new List<ApplyTarget> { only });

    public async Task<RunResult> RunAsync(bool apply, CancellationToken ct,
        IReadOnlyList<ApplyTarget>? only = null, IReadOnlyCollection<string>? onlyGroups = null)
    {
        var result = new RunResult { StartedUtc = DateTime.UtcNow, ApplyRequested = apply };
        _appliedThisRun.Clear();
        _handled.Clear();
        // Activity history is reloaded for each run and saved at its end, so records from every
        // group in this run go into one file.
        _history = LoginActivityHistory.Load(_activityFile);

        // An apply only happens when it is both requested and allowed by ApplyMode; the returned
        // result says whether it happened.
        var canApply = apply && _settings.ApplyMode != ApplyMode.ReportOnly;
        if (apply && !canApply)
            result.Message = "Apply was requested but ApplyMode is ReportOnly in the config, so nothing was changed.";

        var groupsToRun = _settings.Groups
            .Where(g => onlyGroups == null || onlyGroups.Contains(g.Name, StringComparer.OrdinalIgnoreCase));

        foreach (var group in groupsToRun)
        {
            // Cancellation is checked between groups; a group that has started runs to its end or
            // its own cancellation.
            ct.ThrowIfCancellationRequested();
            var groupResult = await RunGroupAsync(group, canApply, ct, only);
            groupResult.CheckedUtc = DateTime.UtcNow;
            result.Groups.Add(groupResult);
        }

        if (canApply && only != null)
        {
            var unapplied = only.Where(t => t.CopyFrom switch
            {
                null => !result.Groups.Any(g => g.Items.Any(i => i.Applied != ApplyStatus.NotApplied && t.Matches(g.Name, i))),
                // A whole-object repair covers every member, so it only failed if nothing reached a member at all.
                _ => !_handled.Contains(t),
            }).ToList();
            // Every requested fix being unapplied gets a message naming the first and counting the
            // rest, e.g. three unapplied gives "... and 2 more are"; a partial miss lists them
            // all.
            if (unapplied.Count == only.Count)
                result.Message = "Nothing was applied: " + unapplied[0].Describe()
                    + (unapplied.Count > 1 ? $" and {unapplied.Count - 1} more are" : " is")
                    + " no longer a fixable difference (already in sync, or changed since the check).";
            else if (unapplied.Count > 0)
                result.Message = $"{unapplied.Count} of {only.Count} requested fixes were not applied because they are no longer a fixable difference: "
                    + string.Join("; ", unapplied.Select(t => t.Describe())) + ".";
        }

        // Saved only when the run finishes; a cancellation thrown above skips the save, so that
        // run's records are lost.
        _history.Save(_activityFile);
        result.ApplyPerformed = canApply;
        result.FinishedUtc = DateTime.UtcNow;
        return result;
    }

    private async Task<GroupResult> RunGroupAsync(SyncGroupSettings group, bool canApply, CancellationToken ct,
        IReadOnlyList<ApplyTarget>? only)
    {
        var groupResult = new GroupResult { Name = group.Name, CompareOnly = group.CompareOnly.Where(c => !string.IsNullOrWhiteSpace(c)).ToList() };
        var scope = _settings.ScopeFor(group);

        try
        {
            // A group with missing sign-in details is reported and skipped without any server
            // being contacted.
            var (credentials, missing) = ServerSignIn.ForGroup(_settings, group);
            if (missing != null)
            {
                groupResult.Errors.Add(missing);
                return groupResult;
            }

            // Names are trimmed so that the credential lookup and the name matching below use the
            // same form.
            var members = group.Members.Select(m => m.Trim()).ToList();

            // Read every server in the group independently. A server that is down only drops out of this check.
            var tasks = members.Select(async name =>
            {
                var status = new ReplicaStatus { Name = name, ConnectionTarget = name };
                try
                {
                    var snapshot = await SnapshotReader.ReadAsync(name, name, null, _settings, ct, credentials[name], scope);
                    status.Reachable = true;
                    status.Role = snapshot.Role;
                    status.Version = snapshot.Version;
                    status.Warnings = snapshot.Warnings;
                    return (status, (ServerSnapshot?)snapshot);
                }
                catch (Exception ex) when (ex is SqlException or InvalidOperationException or TimeoutException)
                {
                    status.Error = ex.Message;
                    Serilog.Log.Warning("Server {Server} could not be read: {Error}", name, ex.Message);
                    return (status, null);
                }
            }).ToList();

            var results = await Task.WhenAll(tasks);
            groupResult.Replicas = results.Select(r => r.status).ToList();
            foreach (var unreachable in groupResult.Replicas.Where(r => !r.Reachable))
                groupResult.Errors.Add($"Server {unreachable.Name} is unreachable: {unreachable.Error}");

            // Only servers that could be read are compared, recorded in the history or used as a
            // source.
            var snapshots = results.Select(r => r.Item2).Where(s => s != null).Cast<ServerSnapshot>().ToList();
            foreach (var snapshot in snapshots)
                _history.Record(snapshot);

            var source = ChooseSource(members, snapshots, groupResult, group.Reference);
            if (source == null) return groupResult;
            groupResult.SourceReplica = source.Replica;

            // What a "fix" on a job should produce, decided once before any copy begins. It is used both to
            // show what an apply would do and to do it, so the report cannot promise one thing and an apply
            // do another.
            var intendedByPrimary = ComputeIntendedJobState(snapshots, scope);

            // Compare each other server against the source.
            foreach (var other in snapshots.Where(s => !ReferenceEquals(s, source)))
            {
                var context = new ComparisonContext { TargetIsPrimary = other.Role == ReplicaRole.Primary, IntendedJobEnabled = intendedByPrimary };

                var diffs = DriftEngine.Compare(source, other, scope, context);
                foreach (var diff in diffs)
                {
                    // Anything the configuration has declared never exists on one server is, once accepted, neither
                    // drift nor something a later copy should change.
                    if (IsExcepted(_settings, diff, group.Name)) { groupResult.ExceptedCount++; continue; }

                    // A group may declare that one of its members is compare-only. Its differences are still shown,
                    // but they are informational: nothing is copied to it and no fix is offered for it.
                    if (group.IsCompareOnly(diff.TargetReplica))
                    {
                        diff.AutoFixable = false;
                        diff.Note = (diff.Note == null ? "" : diff.Note + " ")
                            + $"{diff.TargetReplica} is compare-only in this group, so it is not changed.";
                    }

                    groupResult.Items.Add(diff);
                }
            }

            // A login difference is shown with what the account is actually used for.
            foreach (var diff in groupResult.Items.Where(i => i.ObjectType.Equals("Login", StringComparison.OrdinalIgnoreCase)))
            {
                // When no read server lists the login, type 'S' is the default.
                var type = snapshots.SelectMany(s => s.Logins).FirstOrDefault(l => l.Name.Equals(diff.Name, StringComparison.OrdinalIgnoreCase))?.Type ?? 'S';
                diff.Activity = _history.Describe(diff.Name, type, members, snapshots);
            }

            if (canApply)
            {
                // ExplicitOnly items are applied only when the caller names targets; in a bulk
                // apply they are skipped. Targets that ask for a copy-from, copy-to-others or
                // reverse are handled below, not here.
                foreach (var item in groupResult.Items.Where(i => i.AutoFixable && (only != null || !i.ExplicitOnly)
                         && (only == null || only.Any(t => t.CopyFrom == null && !t.CopyToOthers && !t.Reverse && t.Matches(group.Name, i))))
                         .OrderBy(i => i.TargetReplica, StringComparer.OrdinalIgnoreCase).ThenBy(i => DriftEngine.ObjectOrder(i.ObjectType)))
                {
                    // The same difference can show up in two groups that share servers. The first
                    // group to reach it applies it, and later ones copy its outcome instead of
                    // running the statements twice.
                    if (_appliedThisRun.TryGetValue(item.InstanceKey, out var done))
                    {
                        item.Applied = done.Item.Applied;
                        item.ApplyError = done.Item.ApplyError;
                        item.Note = (item.Note == null ? "" : item.Note + " ")
                            + $"Handled once through group '{done.Group}' (same servers).";
                        continue;
                    }
                    var replica = groupResult.Replicas.First(r => r.Name.Equals(item.TargetReplica, StringComparison.OrdinalIgnoreCase));
                    await ApplyItemAsync(item, replica.ConnectionTarget, credentials[replica.Name], ct);
                    // Recorded after the attempt whether it succeeded or failed, so a failed item
                    // is also not retried by a later group in this run.
                    _appliedThisRun[item.InstanceKey] = (group.Name, item);
                }

                // A single object selected from the detail view can also be copied to other servers.
                if (only != null) foreach (var extra in groupResult.Items.Where(i => i.Kind == DriftKind.Extra).ToList())
                {
                    var pick = only.FirstOrDefault(t => t.CopyToOthers && t.Matches(group.Name, extra));
                    if (pick == null) continue;
                    await CopyToOthersAsync(extra, group.Name, snapshots, groupResult, intendedByPrimary, credentials, pick.OnlyTo, ct);
                }

                if (only != null) foreach (var diff in groupResult.Items.Where(i =>
                    i.Kind == DriftKind.Different && only.Any(t => t.CopyFrom == null && t.Reverse && t.Matches(group.Name, i))).ToList())
                    await ReverseAsync(diff, group.Name, snapshots, groupResult, intendedByPrimary, credentials, ct);

                if (only != null) foreach (var pick in only.Where(t => t.CopyFrom != null && t.Group.Equals(group.Name, StringComparison.OrdinalIgnoreCase)))
                    await CopyFromAsync(pick, group.Name, snapshots, groupResult, intendedByPrimary, credentials, ct);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Group {Group} failed", group.Name);
            groupResult.Errors.Add("Group failed: " + ex.Message);
        }

        return groupResult;
    }

    /// <summary>Is this difference declared as not drift at all?</summary>
    public static bool IsExcepted(SQLParitySettings settings, DriftItem item, string? group = null) => item.Kind switch
    {
        DriftKind.Missing => settings.IsExpectedAbsent(item.ObjectType, item.Name, item.TargetReplica, group),
        DriftKind.Extra => settings.IsExpectedAbsent(item.ObjectType, item.Name, item.SourceReplica, group),
        DriftKind.Different when ObjectKinds.CanIgnoreDifference(item.ObjectType)
            => settings.IsExpectedAbsent(item.ObjectType, item.Name, item.TargetReplica, group),
        _ => false,
    };

    /// <summary>Is <paramref name="server"/> one this group will compare and compare from, but never fix?</summary>
    private bool CompareOnlyIn(string groupName, string server)
        => _settings.FindGroup(groupName)?.IsCompareOnly(server) ?? false;

    /// <summary>
    /// Makes one server match another for a whole object, item by item. Used when someone picks a server as
    /// the one to follow for a single job or alert.
    /// </summary>
    private async Task CopyFromAsync(ApplyTarget pick, string groupName, List<ServerSnapshot> snapshots,
        GroupResult gr, Dictionary<string, bool> intended, Dictionary<string, SqlCredentialInfo> credentials, CancellationToken ct)
    {
        // Whatever happens below, this pick counts as handled.
        _handled.Add(pick);
        // Matched with GroupServers.SameServer, not a plain name compare, because the chosen
        // server may be spelled differently from the snapshot name.
        var from = snapshots.FirstOrDefault(s => GroupServers.SameServer(s.Replica, pick.CopyFrom));
        if (from == null)
        {
            gr.Errors.Add($"Could not make {pick.ObjectType} '{pick.Name}' like the one on {pick.CopyFrom}: that server could not be read this time.");
            return;
        }

        // A copy-from with no OnlyTo list does nothing beyond marking the pick as handled.
        foreach (var target in pick.OnlyTo ?? new List<string>())
        {
            // Lowercased so that differently cased server or object names lead to the same key and
            // the copy is done only once.
            var key = $"copyfrom|{pick.ObjectType}|{pick.Name}|{from.Replica}|{target}".ToLowerInvariant();
            if (_appliedThisRun.ContainsKey(key)) continue;

            var other = snapshots.FirstOrDefault(s => GroupServers.SameServer(s.Replica, target));
            var own = gr.Items.FirstOrDefault(i => i.ObjectType.Equals(pick.ObjectType, StringComparison.OrdinalIgnoreCase)
                                                && i.Name.Equals(pick.Name, StringComparison.OrdinalIgnoreCase)
                                                && i.TargetReplica.Equals(target, StringComparison.OrdinalIgnoreCase));
            if (CompareOnlyIn(groupName, target))
            {
                if (own != null) { own.Applied = ApplyStatus.Failed; own.ApplyError = $"{target} is compare-only in this group, so it is not changed."; }
                continue;
            }
            if (other == null)
            {
                if (own != null) { own.Applied = ApplyStatus.Failed; own.ApplyError = "That server could not be read this time."; }
                continue;
            }

            var context = new ComparisonContext { TargetIsPrimary = other.Role == ReplicaRole.Primary, IntendedJobEnabled = intended };
            // The difference for this object between the two servers.
            var diff = DriftEngine.Compare(from, other, _settings.ScopeFor(groupName), context)
                .FirstOrDefault(c => c.ObjectType.Equals(pick.ObjectType, StringComparison.OrdinalIgnoreCase)
                                  && c.Name.Equals(pick.Name, StringComparison.OrdinalIgnoreCase));
            // Already identical: recorded so a repeat of the same pick is skipped, with a blank
            // item standing in when this group has no row for it.
            if (diff == null)
            {
                _appliedThisRun[key] = (groupName, own ?? new DriftItem());
                continue;
            }

            var otherReplica = gr.Replicas.First(r => r.Name.Equals(other.Replica, StringComparison.OrdinalIgnoreCase));
            // Only Missing and Different can be written to the target. Extra means the source does
            // not have the object, so there is nothing to copy.
            if (diff.Kind is DriftKind.Different or DriftKind.Missing && diff.AutoFixable)
                await ApplyItemAsync(diff, otherReplica.ConnectionTarget, credentials[otherReplica.Name], ct);
            else
            {
                diff.Applied = ApplyStatus.Failed;
                diff.ApplyError = diff.Kind == DriftKind.Extra ? $"{from.Replica} does not have it, so there is nothing to copy."
                    : diff.Note ?? "That can't be fixed automatically.";
            }

            // Whatever this item is, the choice the person made has been answered.
            if (own != null) { own.Applied = diff.Applied; own.ApplyError = diff.ApplyError; }
            // Recorded whatever the outcome, so the same pick is not retried in this run.
            _appliedThisRun[key] = (groupName, diff);
            Serilog.Log.Information("Copy from {From} to {Target}: {Item} -> {Result}", from.Replica, other.Replica, diff.Describe(), diff.Applied);
        }
    }

    /// <summary>
    /// Fixes a difference the opposite way round: the server that differs becomes the one copied from.
    /// </summary>
    private async Task ReverseAsync(DriftItem diff, string groupName, List<ServerSnapshot> snapshots, GroupResult gr,
        Dictionary<string, bool> intended, Dictionary<string, SqlCredentialInfo> credentials, CancellationToken ct)
    {
        // A reverse fix is a different operation from a plain copy between the same two servers, so it has
        // its own key and is not skipped just because the copy already succeeded.
        var key = diff.InstanceKey + "|reverse";
        // Same rule as for plain fixes: a reverse done through another group is reported here
        // instead of being repeated.
        if (_appliedThisRun.TryGetValue(key, out var done))
        {
            diff.Applied = done.Item.Applied;
            diff.ApplyError = done.Item.ApplyError;
            diff.Note = (diff.Note == null ? "" : diff.Note + " ") + $"Handled once through group '{done.Group}' (same servers).";
            return;
        }

        // The roles swap: the server that differed is read from and the source is written to.
        var from = snapshots.FirstOrDefault(x => x.Replica.Equals(diff.TargetReplica, StringComparison.OrdinalIgnoreCase));
        var to = snapshots.FirstOrDefault(x => x.Replica.Equals(diff.SourceReplica, StringComparison.OrdinalIgnoreCase));
        if (from == null || to == null)
        {
            diff.Applied = ApplyStatus.Failed;
            diff.ApplyError = "One of the two servers could not be read this time.";
            return;
        }
        if (CompareOnlyIn(groupName, to.Replica))
        {
            diff.Applied = ApplyStatus.Failed;
            diff.ApplyError = $"{to.Replica} is compare-only in this group, so it is not changed.";
            return;
        }
        var context = new ComparisonContext { TargetIsPrimary = to.Role == ReplicaRole.Primary, IntendedJobEnabled = intended };
        var reverse = DriftEngine.Compare(from, to, _settings.ScopeFor(groupName), context)
            .FirstOrDefault(c => c.ObjectType.Equals(diff.ObjectType, StringComparison.OrdinalIgnoreCase)
                              && c.Name.Equals(diff.Name, StringComparison.OrdinalIgnoreCase));
        // The servers may have been settled already by the copy that was just performed.
        if (reverse == null) { diff.Note = (diff.Note == null ? "" : diff.Note + " ") + "The two servers already match."; return; }
        // Only a Different can be reversed; Missing or Extra in the opposite direction would mean
        // creating or keeping an object, which this path does not do.
        if (!reverse.AutoFixable || reverse.Kind != DriftKind.Different)
        {
            diff.Applied = ApplyStatus.Failed;
            diff.ApplyError = reverse.Note ?? "That direction can't be applied automatically.";
            return;
        }
        var toReplica = gr.Replicas.First(r => r.Name.Equals(to.Replica, StringComparison.OrdinalIgnoreCase));
        await ApplyItemAsync(reverse, toReplica.ConnectionTarget, credentials[toReplica.Name], ct);
        diff.Applied = reverse.Applied;
        diff.ApplyError = reverse.ApplyError;
        if (reverse.Applied == ApplyStatus.Succeeded) diff.Note = (diff.Note == null ? "" : diff.Note + " ") + $"Changed {to.Replica} to match {from.Replica}.";
        _appliedThisRun[key] = (groupName, diff);
        Serilog.Log.Information("Reverse fix: {Item} -> {Result}", diff.Describe(), reverse.Applied);
    }

    /// <summary>The server the whole group is compared against.</summary>
    /// <remarks>
    /// <paramref name="preferred"/> is the operator's reference pick for this group and takes precedence if
    /// that server could be read. Otherwise a reachable primary is used, and a group with no primary is
    /// compared against whichever of its members is reachable.
    /// </remarks>
    public static ServerSnapshot? ChooseSource(List<string> listed, List<ServerSnapshot> snapshots, GroupResult gr, string? preferred = null)
    {
        // Fewer than two readable servers means there is no pair to compare, and the group ends
        // with only this error.
        if (snapshots.Count < 2)
            gr.Errors.Add("Fewer than two servers could be read, so there is nothing to compare.");

        if (snapshots.Count < 2) return null;

        if (!string.IsNullOrWhiteSpace(preferred))
        {
            // The operator's reference wins even over a primary, as long as it could be read.
            var picked = snapshots.FirstOrDefault(s => GroupServers.SameServer(s.Replica, preferred));
            if (picked != null) return picked;

            // A reference the operator chose that cannot be read this time does not stop the comparison from
            // going ahead against whichever server can be read, but it is reported rather than silently ignored.
            gr.Errors.Add($"The reference server chosen for this group ({preferred.Trim()}) could not be read, "
                        + "so another server was used as the reference this time.");
        }

        var primaries = snapshots.Where(s => s.Role == ReplicaRole.Primary).ToList();
        // Two or more primaries count as no single primary, and the listed-order fallback below is
        // used.
        if (primaries.Count == 1) return primaries[0];

        // No single primary: fall back to the first listed server that could be read.
        return listed.Select(name => snapshots.FirstOrDefault(s => s.Replica.Equals(name, StringComparison.OrdinalIgnoreCase)))
                     .First(s => s != null);
    }

    /// <summary>Decides, once per group, what each job's terminal enabled state is meant to be.</summary>
    public static Dictionary<string, bool> ComputeIntendedJobState(IEnumerable<ServerSnapshot> snapshots, SyncScope scope)
    {
        var intended = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // An empty result is passed on unchanged to every comparison context, so an empty
        // dictionary means no intended job state is imposed.
        if (scope.JobEnabledPolicy != JobEnabledPolicy.PrimaryOnly) return intended;

        foreach (var job in snapshots.SelectMany(s => s.Jobs))
            intended[job.Name] = intended.GetValueOrDefault(job.Name) || job.Enabled;
        return intended;
    }

    /// <summary>
    /// Makes <paramref name="extra"/> exist on every other server in the group, copying it from the server it
    /// was found on. Existing objects are never changed.
    /// </summary>
    private async Task CopyToOthersAsync(DriftItem extra, string groupName, List<ServerSnapshot> snapshots,
        GroupResult gr, Dictionary<string, bool> intended, Dictionary<string, SqlCredentialInfo> credentials,
        IReadOnlyList<string>? onlyTo, CancellationToken ct)
    {
        // The choice the person made has been answered, whatever the outcome below.
        if (_appliedThisRun.TryGetValue(extra.InstanceKey, out var done))
        {
            // The same object can be missing from two groups at once; the second group should report the copy
            // that was already made rather than a blank "error" of its own.
            extra.Applied = done.Item.Applied;
            extra.ApplyError = done.Item.ApplyError;
            extra.Note = (extra.Note == null ? "" : extra.Note + " ") + $"Handled once through group '{done.Group}' (same servers).";
            return;
        }

        // The extra object was found on the compared server, so that server is the copy's source.
        var from = snapshots.FirstOrDefault(s => s.Replica.Equals(extra.TargetReplica, StringComparison.OrdinalIgnoreCase));
        if (from == null)
        {
            extra.Applied = ApplyStatus.Failed;
            extra.ApplyError = $"{extra.TargetReplica} could not be read this time.";
            return;
        }

        var added = new List<string>();
        var failures = new List<string>();
        foreach (var other in snapshots.Where(s => !ReferenceEquals(s, from)
                                                 && (onlyTo == null || onlyTo.Any(t => GroupServers.SameServer(t, s.Replica)))))
        {
            var context = new ComparisonContext { TargetIsPrimary = other.Role == ReplicaRole.Primary, IntendedJobEnabled = intended };
            // A compare-only server is never written to.
            if (CompareOnlyIn(groupName, other.Replica))
            {
                failures.Add($"{other.Replica}: compare-only in this group, not changed");
                continue;
            }

            // The same object on the other server.
            var diff = DriftEngine.Compare(from, other, _settings.ScopeFor(groupName), context)
                .FirstOrDefault(c => c.ObjectType.Equals(extra.ObjectType, StringComparison.OrdinalIgnoreCase)
                                  && c.Name.Equals(extra.Name, StringComparison.OrdinalIgnoreCase));
            // A server that already has the object, alike or not, is left as it is. A missing
            // object that can't be copied automatically is reported as a problem for that server.
            if (diff is not { Kind: DriftKind.Missing }) continue;
            if (!diff.AutoFixable)
            {
                failures.Add($"{other.Replica}: {diff.Note ?? "can't be copied automatically"}");
                continue;
            }
            var target = gr.Replicas.First(r => r.Name.Equals(other.Replica, StringComparison.OrdinalIgnoreCase));
            await ApplyItemAsync(diff, target.ConnectionTarget, credentials[target.Name], ct);

            if (diff.Applied == ApplyStatus.Succeeded) added.Add(other.Replica);
            else failures.Add($"{other.Replica}: {diff.ApplyError}");
        }

        // Any single failure marks the whole item Failed even when other servers got the copy.
        // Nothing added and nothing failed leaves it NotApplied.
        extra.Applied = failures.Count > 0 ? ApplyStatus.Failed : added.Count > 0 ? ApplyStatus.Succeeded : ApplyStatus.NotApplied;
        extra.ApplyError = failures.Count > 0 ? string.Join("; ", failures) : null;
        if (added.Count > 0) extra.Note = (extra.Note == null ? "" : extra.Note + " ") + $"Added to {string.Join(", ", added)}.";
        else if (failures.Count == 0) extra.Note = (extra.Note == null ? "" : extra.Note + " ") + "Every other server already has it.";
        _appliedThisRun[extra.InstanceKey] = (groupName, extra);
        Serilog.Log.Information("Add to other servers: {Item} -> added to [{Added}], problems [{Problems}]",
            extra.Describe(), string.Join(", ", added), string.Join("; ", failures));
    }

    private async Task ApplyItemAsync(DriftItem item, string connectionTarget, SqlCredentialInfo? credential, CancellationToken ct)
    {
        try
        {
            // Each item opens its own connection, and its statements run in order with no
            // transaction. A failure partway through leaves the earlier statements applied.
            using var connection = new SqlConnection(SnapshotReader.ConnectionString(connectionTarget, _settings, credential));
            await connection.OpenAsync(ct);
            foreach (var statement in item.Statements)
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandTimeout = _settings.CommandTimeoutSeconds;
                cmd.CommandText = statement;
                await cmd.ExecuteNonQueryAsync(ct);
            }
            item.Applied = ApplyStatus.Succeeded;
            Serilog.Log.Information("Applied: {Item}", item.Describe());
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or TimeoutException)
        {
            item.Applied = ApplyStatus.Failed;
            item.ApplyError = ex.Message;
            Serilog.Log.Error("Apply failed for {Item}: {Error}", item.Describe(), ex.Message);
        }
    }
}
