using SQLParity.Core.Config;
using SQLParity.Core.Engine;
using SQLParity.Core.Models;
using System.Text;

namespace SQLParity;

/// <summary>What the <c>script</c> and <c>remove</c> commands do once the licence gate has let them through.</summary>
public static class Commands
{
    /// <summary>
    /// Checks every group and writes the fix script of every automatic fix: the real statements,
    /// password hashes included, one section per server, each headed by the server it is run on.
    /// </summary>
    public static async Task<string> ScriptAsync(SQLParitySettings settings, CancellationToken ct)
    {
        var run = await new SyncRunner(settings).RunAsync(false, ct);
        var sb = new StringBuilder();
        sb.AppendLine($"-- SQLParity fix script, {run.StartedUtc:u}. It holds password hashes: run it, then delete it.");
        foreach (var g in run.Groups)
            foreach (var e in g.Errors)
                sb.AppendLine($"-- Group {g.Name}: {e}");
        var fixes = run.Groups.SelectMany(g => g.Items.Where(i => i.AutoFixable && !i.ExplicitOnly).Select(i => (Group: g.Name, Item: i)))
            .GroupBy(x => x.Item.InstanceKey).Select(x => x.First())
            .GroupBy(x => x.Item.TargetReplica, StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase);
        var any = false;
        foreach (var server in fixes)
        {
            any = true;
            sb.AppendLine();
            sb.AppendLine("-- ==========================================================");
            sb.AppendLine($"-- Run this section on {server.Key}");
            sb.AppendLine("-- ==========================================================");
            foreach (var (group, item) in server.OrderBy(x => DriftEngine.ObjectOrder(x.Item.ObjectType)))
            {
                sb.AppendLine($"-- {item.Describe()} (group {group}, copied from {item.SourceReplica})");
                foreach (var statement in item.Statements)
                {
                    sb.AppendLine(statement.TrimEnd());
                    sb.AppendLine("GO");
                }
            }
        }
        if (!any) sb.AppendLine("-- Nothing to fix: every automatic fix is already in place.");
        return sb.ToString();
    }

    /// <summary>Carries out the removals, unless the settings are Report only, and says what happened.</summary>
    public static async Task<string> RemoveAsync(IReadOnlyList<RemovalRequest> removals, CancellationToken ct)
    {
        var settings = SettingsLoader.Load();
        if (settings.ApplyMode == ApplyMode.ReportOnly)
            return "Not removed: 'How it runs' is set to Report only, which never changes a server. Choose Manual first.";
        var blocks = new List<string>();
        foreach (var removal in removals)
        {
            var result = await ObjectRemover.RemoveAsync(settings, removal.Group, removal.ObjectType, removal.Name, ct, removal.Servers);
            Serilog.Log.Warning("Removal request: {Result}", result.ToText().Replace(Environment.NewLine, " / "));
            blocks.Add(result.ToText());
        }
        return string.Join(Environment.NewLine + Environment.NewLine, blocks);
    }
}
