using System.Text.Json;
using System.Text.Json.Serialization;

namespace SQLParity.Core.Models;

/// <summary>
/// The server groups to check, given either as a list of groups or as a single
/// <c>group</c> value. Text that is not a JSON object parses as a request with no groups.
/// </summary>
public sealed record CheckRequest(
    string? Group = null,
    List<string>? Groups = null)
{
    /// <summary>The selected groups: <see cref="Groups"/> when given, otherwise <see cref="Group"/>, otherwise none.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> Selected => Groups is { Count: > 0 }
        ? Groups
        : string.IsNullOrWhiteSpace(Group) ? [] : [Group];

    /// <summary>A request for the given groups, or for none when the list is empty or missing.</summary>
    public static CheckRequest For(IReadOnlyList<string>? groups)
        => groups is not { Count: > 0 }
            ? new(Group: null)
            : new(Groups: groups.ToList());

    /// <summary>JSON when groups are selected, otherwise the current UTC time in round-trip format.</summary>
    public string Serialize()
        => Selected.Count == 0
            ? DateTime.UtcNow.ToString("o")
            : JsonSerializer.Serialize(this);

    /// <summary>
    /// Never throws: blank text, non-object text, the literal null and malformed JSON all give a
    /// request with no groups.
    /// </summary>
    public static CheckRequest Parse(string? text)
    {
        // Serialize writes a timestamp when nothing is selected, so non-object text is expected
        // here and means "no groups" rather than an error.
        if (string.IsNullOrWhiteSpace(text) || !text!.TrimStart().StartsWith('{'))
        {
            return new(Group: null);
        }

        try
        {
            // When both fields are present Selected prefers Groups; a "group" value is used only
            // when Groups is missing or empty.
            return JsonSerializer.Deserialize<CheckRequest>(text) ?? new(Group: null);
        }
        catch (JsonException)
        {
            return new(Group: null);
        }
    }
}
