using System.Text.Json.Serialization;

namespace BelriRel.App.Models;

/// <summary>
/// Path identifies the program; the view model ignores case when checking for duplicates.
/// </summary>
internal sealed class SplitAppItem
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;
}
