/*
 * Renders a finished run as JSON, plain text or a standalone HTML page, and keeps the on-disk
 * reports and status file that other readers load back. WriteAll builds the JSON and HTML once,
 * writes them both under a timestamped name and as the latest copies, then deletes reports older
 * than the retention window. StatusStore writes a status snapshot built by FromRun and reads it,
 * or the latest JSON report, back using the same serializer options as ToJson. Both readers return
 * null instead of throwing when the file is missing, unreadable or not valid JSON.
 */
using System.Net;
using System.Text;
using System.Text.Json;

using SQLParity.Core.Config;
using SQLParity.Core.Models;

namespace SQLParity.Core.Reporting;

/// <summary>JSON/HTML/text rendering of the last run.</summary>
public static class ReportWriter
{
	/// <summary>
	/// Uses the shared settings options so ReadLatestReport can deserialize exactly what this
	/// produces.
	/// </summary>
	public static string ToJson(RunResult run)
		=> JsonSerializer.Serialize(run, SettingsLoader.JsonOptions);

	public static string ToText(RunResult run)
	{
		var sb = new StringBuilder();
		sb.AppendLine($"SQLParity drift report  {run.StartedUtc:u}");
		if (run.Message != null)
		{
			sb.AppendLine(run.Message);
		}

		foreach (var g in run.Groups)
		{
			sb.AppendLine();
			// Unlike the HTML report, the check time is converted to local time here.
			sb.AppendLine($"== {g.Name}  (source: {g.SourceReplica ?? "none"}, last checked {g.CheckedUtc.ToLocalTime():g})");
			foreach (string e in g.Errors)
			{
				sb.AppendLine($"  ERROR  {e}");
			}

			foreach (var item in g.Items)
			{
				// Kind is left-aligned in 9 columns and ObjectType in 12 so rows line up; the
				// apply status is appended only once an apply was attempted.
				sb.AppendLine($"  [{item.Kind,-9}] {item.ObjectType,-12} {item.Name}  ->  {item.TargetReplica}"
					+ (item.Applied == ApplyStatus.NotApplied ? "" : $"  ({item.Applied})"));
				if (item.Note != null)
				{
					sb.AppendLine($"      {item.Note}");
				}

				LoginActivity? a = item.Activity;
				if (a != null)
				{
					// The watching-since suffix appears only when Unavailable is null; if
					// WatchingSinceUtc is also null the parentheses show an empty time.
					sb.AppendLine("      Last used: " + a.Short()
						+ (a.Unavailable == null ? $" (watching since {a.WatchingSinceUtc?.ToLocalTime():g})" : ""));
				}

				// At most 8 differences are listed: with 11, eight lines print followed by "...
				// and 3 more".
				foreach (var d in item.Diffs.Take(8))
				{
					sb.AppendLine($"      {d.Field}: {d.Source ?? "(absent)"} vs {d.Target ?? "(absent)"}");
				}

				if (item.Diffs.Count > 8)
				{
					sb.AppendLine($"      ... and {item.Diffs.Count - 8} more");
				}

				foreach (string m in item.ManualActions)
				{
					sb.AppendLine($"      MANUAL: {m}");
				}

				if (item.ApplyError != null)
				{
					sb.AppendLine($"      APPLY FAILED: {item.ApplyError}");
				}
			}

			// A group reports in sync only when it has neither drift items nor errors.
			if (g.Items.Count == 0 && g.Errors.Count == 0)
			{
				sb.AppendLine("  In sync.");
			}
		}

		sb.AppendLine();
		sb.AppendLine($"Drift items: {run.DriftCount}   fixable: {run.AutoFixableCount}   errors: {run.ErrorCount}");
		return sb.ToString();
	}

	public static string ToHtml(RunResult run)
	{
		var sb = new StringBuilder();
		sb.Append("""
			<!doctype html><html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
			<title>SQLParity drift report</title><style>
			:root{--bg:#fff;--fg:#1c2330;--muted:#5b6678;--line:#dde2ea;--card:#f6f8fb;--ok:#1a7f4b;--warn:#b26a00;--bad:#c0392b}
			@media (prefers-color-scheme:dark){:root{--bg:#10151d;--fg:#e4e9f1;--muted:#93a0b4;--line:#27303d;--card:#171e29;--ok:#4cc38a;--warn:#e0a03c;--bad:#ff7a6b}}
			body{margin:0;padding:24px 16px;background:var(--bg);color:var(--fg);font:14px/1.5 system-ui,Segoe UI,sans-serif}
			main{max-width:1000px;margin:auto}h1{font-size:22px;margin:0 0 4px}h2{font-size:17px;margin:28px 0 8px}
			.muted{color:var(--muted)}.pill{display:inline-block;padding:1px 8px;border-radius:99px;border:1px solid var(--line);font-size:12px}
			.ok{color:var(--ok)}.warn{color:var(--warn)}.bad{color:var(--bad)}
			.card{background:var(--card);border:1px solid var(--line);border-radius:8px;padding:10px 14px;margin:8px 0}
			table{border-collapse:collapse;width:100%;margin-top:6px}td,th{text-align:left;padding:3px 8px;border-bottom:1px solid var(--line);vertical-align:top;word-break:break-word}
			pre{background:var(--bg);border:1px solid var(--line);border-radius:6px;padding:8px;overflow:auto;font-size:12px}
			details summary{cursor:pointer;color:var(--muted)}
			</style></head><body><main>
			""");

		// Errors outrank drift in the headline, so ErrorCount 1 with DriftCount 5 still gives
		// "Needs attention" in the bad colour.
		var (cls, word) = run.ErrorCount > 0 ? ("bad", "Needs attention") :
			run.DriftCount > 0 ? ("warn", "Drift found") : ("ok", "In sync");

		sb.Append($"<h1>SQLParity drift report</h1><div class=\"muted\">{run.StartedUtc:yyyy-MM-dd HH:mm:ss} UTC</div>");
		sb.Append($"<p><strong class=\"{cls}\">{word}</strong> &middot; {run.DriftCount} drift item(s), {run.AutoFixableCount} fixable, {run.ErrorCount} error(s)");
		if (run.ApplyPerformed)
		{
			sb.Append($" &middot; applied {run.AppliedCount}, failed {run.ApplyFailedCount}");
		}

		sb.Append("</p>");

		// Every free-text value is passed through HtmlEncode; only enums, numbers and dates are
		// written raw.
		if (run.Message != null)
		{
			sb.Append($"<div class=\"card warn\">{HtmlEncode(run.Message)}</div>");
		}

		foreach (var g in run.Groups)
		{
			sb.Append($"<h2>{HtmlEncode(g.Name)} <span class=\"muted\">source: {HtmlEncode(g.SourceReplica ?? "none")} &middot; last checked {g.CheckedUtc:yyyy-MM-dd HH:mm:ss} UTC</span></h2>");

			sb.Append("<div class=\"card\"><table><tr><th>Replica</th><th>Role</th><th>Version</th><th>Status</th></tr>");
			foreach (var r in g.Replicas)
			{
				// An unreachable replica shows its encoded error text in place of "reachable".
				sb.Append($"<tr><td>{HtmlEncode(r.Name)}</td><td>{r.Role}</td><td>{HtmlEncode(r.Version)}</td><td class=\"{(r.Reachable ? "ok" : "bad")}\">{(r.Reachable ? "reachable" : HtmlEncode(r.Error))}</td></tr>");
			}

			sb.Append("</table></div>");

			foreach (string e in g.Errors)
			{
				sb.Append($"<div class=\"card bad\">{HtmlEncode(e)}</div>");
			}

			if (g.Items.Count == 0 && g.Errors.Count == 0)
			{
				sb.Append("<p class=\"ok\">Everything in scope matches the source.</p>");
			}

			// Items are grouped by object type in order of first appearance, and each heading is
			// pluralised by appending "s" to the type.
			foreach (var group in g.Items.GroupBy(i => i.ObjectType))
			{
				sb.Append($"<h3>{HtmlEncode(group.Key)}s <span class=\"pill\">{group.Count()}</span></h3>");
				foreach (var item in group)
				{
					// Conflicts are marked bad, extras muted, and every other kind warn.
					string kindClass = item.Kind == DriftKind.Conflict ? "bad" : item.Kind == DriftKind.Extra ? "muted" : "warn";
					sb.Append($"<div class=\"card\"><strong>{HtmlEncode(item.Name)}</strong> <span class=\"pill {kindClass}\">{item.Kind}</span> on {HtmlEncode(item.TargetReplica)}");
					if (item.Applied != ApplyStatus.NotApplied)
					{
						sb.Append($" <span class=\"pill {(item.Applied == ApplyStatus.Succeeded ? "ok" : "bad")}\">{item.Applied}</span>");
					}

					if (item.Note != null)
					{
						sb.Append($"<div class=\"muted\">{HtmlEncode(item.Note)}</div>");
					}

					LoginActivity? a = item.Activity;
					if (a != null)
					{
						sb.Append($"<div class=\"muted\">Last used: {HtmlEncode(a.Short())}</div>");
					}

					if (item.ApplyError != null)
					{
						sb.Append($"<div class=\"bad\">{HtmlEncode(item.ApplyError)}</div>");
					}

					foreach (string m in item.ManualActions)
					{
						sb.Append($"<div class=\"warn\">Manual: {HtmlEncode(m)}</div>");
					}

					if (item.Diffs.Count > 0)
					{
						sb.Append("<table><tr><th>Setting</th><th>Source</th><th>Target</th></tr>");
						// The HTML lists up to 60 differences, far more than the 8 in the text
						// report.
						foreach (var d in item.Diffs.Take(60))
						{
							sb.Append($"<tr><td>{HtmlEncode(d.Field)}</td><td>{HtmlEncode(d.Source ?? "(absent)")}</td><td>{HtmlEncode(d.Target ?? "(absent)")}</td></tr>");
						}

						if (item.Diffs.Count > 60)
						{
							sb.Append($"<tr><td colspan=\"3\" class=\"muted\">... {item.Diffs.Count - 60} more</td></tr>");
						}

						sb.Append("</table>");
					}

					if (item.PreviewScript.Count > 0)
					{
						// Batches are joined with GO separator lines and the whole script is
						// encoded once.
						sb.Append($"<details><summary>Fix script ({item.PreviewScript.Count} batch)</summary><pre>{HtmlEncode(string.Join("\nGO\n", item.PreviewScript))}</pre></details>");
					}

					sb.Append("</div>");
				}
			}
		}

		sb.Append("</main></body></html>");
		return sb.ToString();
	}

	public static void WriteAll(RunResult run, int retentionDays)
	{
		// Directories are created first so the writes below do not fail on a fresh install.
		Paths.EnsureAll();
		// The stamp has one-second resolution, so two runs started in the same second write to the
		// same file names.
		string stamp = run.StartedUtc.ToString("yyyyMMdd-HHmmss");
		string json = ToJson(run);
		string html = ToHtml(run);

		File.WriteAllText(Path.Combine(Paths.ReportDir, $"report-{stamp}.json"), json);
		File.WriteAllText(Path.Combine(Paths.ReportDir, $"report-{stamp}.html"), html);
		File.WriteAllText(Paths.LatestReportJson, json);
		File.WriteAllText(Paths.LatestReportHtml, html);

		// Retention is measured by last write time, so the files just written are never removed
		// here.
		foreach (string f in Directory.EnumerateFiles(Paths.ReportDir, "report-*.*"))
		{
			// Retention is clamped to at least one day: 0 or a negative value behaves as 1.
			if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-Math.Max(1, retentionDays)))
			{
				try
				{
					// An IOException, such as a file held open elsewhere, is ignored so pruning
					// never fails the run; other exceptions still propagate.
					File.Delete(f);
				}
				catch (IOException)
				{
				}
			}
		}
	}

	/// <summary>
	/// Null becomes an empty string, so optional fields render as blank.
	/// </summary>
	internal static string HtmlEncode(string? s) => WebUtility.HtmlEncode(s ?? "");
}

public static class StatusStore
{
	public static void Write(StatusFile status)
	{
		Directory.CreateDirectory(Paths.StateDir);
		// The snapshot is written to a temporary file and then moved over the real one with
		// overwrite, so the status file is replaced in one step instead of being rewritten in
		// place.
		string tmp = Paths.StatusFile + ".tmp";
		File.WriteAllText(tmp, JsonSerializer.Serialize(status, SettingsLoader.JsonOptions));
		File.Move(tmp, Paths.StatusFile, overwrite: true);
	}

	public static StatusFile? Read()
	{
		try
		{
			// Missing, unreadable or malformed files all yield null; other exception types still
			// propagate.
			return File.Exists(Paths.StatusFile)
				? JsonSerializer.Deserialize<StatusFile>(File.ReadAllText(Paths.StatusFile), SettingsLoader.JsonOptions)
				: null;
		}
		catch (Exception ex) when (ex is IOException or JsonException)
		{
			return null;
		}
	}

	public static RunResult? ReadLatestReport()
	{
		try
		{
			// Reads the latest JSON copy written by WriteAll, with the same options used to
			// serialize it.
			return File.Exists(Paths.LatestReportJson)
				? JsonSerializer.Deserialize<RunResult>(File.ReadAllText(Paths.LatestReportJson), SettingsLoader.JsonOptions)
				: null;
		}
		catch (Exception ex) when (ex is IOException or JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// The heartbeat is the time of this call rather than the run's finish time, and the apply mode
	/// is stored as its enum name.
	/// </summary>
	public static StatusFile FromRun(RunResult run, SQLParitySettings settings, DateTime? next, string version)
		=> new()
		{
			HeartbeatUtc = DateTime.UtcNow,
			LastRunUtc = run.FinishedUtc,
			NextRunUtc = next,
			ApplyMode = settings.ApplyMode.ToString(),
			DriftCount = run.DriftCount,
			AutoFixableCount = run.AutoFixableCount,
			ErrorCount = run.ErrorCount,
			AppliedCount = run.AppliedCount,
			ApplyFailedCount = run.ApplyFailedCount,
			Message = run.Message,
			Version = version
		};
}
