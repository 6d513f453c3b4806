using System.Text.Json;

namespace SQLParity.Core.Models;

/// <summary>
/// A request to fix one drifted object on <see cref="TargetReplica"/>. The other fields select
/// how the fix is made:
/// <list type="bullet">
/// <item><see cref="CopyToOthers"/> copies the object from <see cref="TargetReplica"/> to the
/// other servers, or only to <see cref="OnlyTo"/> when that is given.</item>
/// <item><see cref="Reverse"/> makes the reference server match <see cref="TargetReplica"/>.</item>
/// <item><see cref="CopyFrom"/> makes the named servers match that server.</item>
/// </list>
/// </summary>
public sealed record ApplyTarget(
    string Group,
    string ObjectType,
    string Name,
    string TargetReplica,
    bool CopyToOthers = false,
    bool Reverse = false,
    List<string>? OnlyTo = null,
    string? CopyFrom = null)
{
    /// <summary>
    /// Whether this target refers to a drifted item in the named group. All parts are compared
    /// case-insensitively.
    /// </summary>
    public bool Matches(string group, DriftItem item) =>
        group.Equals(Group, StringComparison.OrdinalIgnoreCase)
        && item.ObjectType.Equals(ObjectType, StringComparison.OrdinalIgnoreCase)
        && item.Name.Equals(Name, StringComparison.OrdinalIgnoreCase)
        && item.TargetReplica.Equals(TargetReplica, StringComparison.OrdinalIgnoreCase);

    /// <summary>Serialized to JSON.</summary>
    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>Serialized to JSON, as a list.</summary>
    public static string SerializeMany(IEnumerable<ApplyTarget> targets)
        => JsonSerializer.Serialize(targets.ToList());

    /// <summary>
    /// A plain-English summary of what this target will do.
    /// </summary>
    public string Describe() => CopyFrom is not null
        ? $"{ObjectType} '{Name}': make {string.Join(", ", OnlyTo ?? [TargetReplica])} like {CopyFrom}"
        : Reverse
        ? $"{ObjectType} '{Name}': make the reference server match {TargetReplica}"
        : CopyToOthers
        ? $"{ObjectType} '{Name}': add it to {(OnlyTo is { Count: > 0 } ? string.Join(", ", OnlyTo) : "the other servers")} (copied from {TargetReplica})"
        : $"{ObjectType} '{Name}' on {TargetReplica}";

    /// <summary>
    /// Parses a single JSON object. Text that is empty, missing or not a JSON object is reported
    /// as valid with no target; an object that cannot be read or lacks a required field is invalid.
    /// </summary>
    public static (bool valid, ApplyTarget? target) Parse(string? text)
    {
        // Null, blank or non-object text such as a bare string or number is reported as valid so
        // callers can treat it as "no target" rather than an error; only text starting with '{' is
        // handed to the deserializer.
        if (string.IsNullOrWhiteSpace(text) || !text!.TrimStart().StartsWith('{'))
        {
            return (true, null); // not a JSON object: valid, no target
        }

        try
        {
            // Deserialize can return null for the literal null, and required record parameters can
            // still come back null from JSON, so the result is checked field by field rather than
            // trusted.
            var target = JsonSerializer.Deserialize<ApplyTarget>(text);

            // An object missing Group, ObjectType, Name or TargetReplica is rejected whole;
            // Matches would otherwise throw on a null field.
            return IsComplete(target) ? (true, target) : (false, null);
        }
        catch (JsonException)
        {
            return (false, null);
        }
    }

    /// <summary>
    /// As <see cref="Parse"/>, but also accepts a JSON list of targets. A list must be non-empty
    /// and every entry complete, otherwise it is invalid. A single object returns a one-element list.
    /// </summary>
    public static (bool valid, List<ApplyTarget>? targets) ParseMany(string? text)
    {
        // Anything not starting with '[' goes through Parse, so null, empty, a single object and
        // non-JSON text all keep Parse's rules.
        if (!(text?.TrimStart() ?? "").StartsWith('['))
        {
            var (valid, target) = Parse(text);

            // A single valid object becomes a one-element list; "valid with no target" stays a
            // null list, not an empty one.
            return (valid, target is null ? null : [target]);
        }

        try
        {
            // text cannot be null here, since a null input fails the '[' check above.
            var targets = JsonSerializer.Deserialize<List<ApplyTarget>>(text!);

            // An empty list, a null entry or one incomplete entry makes the whole list invalid, so
            // a batch is never partly applied.
            return targets is { Count: > 0} && targets.All(IsComplete)
                ? (true, targets)
                : (false, null);
        }
        catch (JsonException)
        {
            return (false, null);
        }
    }

    /// <summary>
    /// Null-conditional on t covers a null list entry such as "[null]".
    /// </summary>
    private static bool IsComplete(ApplyTarget? t) =>
        t?.Group is not null && t.ObjectType is not null && t.Name is not null && t.TargetReplica is not null;
}
