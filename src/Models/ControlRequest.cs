using System.Text.Json.Serialization;

namespace BelriRel.App.Models;

/// <summary>
/// Id defaults to a fresh GUID in "N" form (32 hex digits, no hyphens), so every request gets its
/// own id unless one is set.
/// </summary>
internal sealed class ControlRequest
{
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("id")]
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("method")]
    public required string Method { get; init; }

    [JsonPropertyName("connect")]
    public ConnectPayload? Connect { get; init; }

    [JsonPropertyName("uplinkId")]
    public string? UplinkId { get; init; }
}

/// <summary>
/// Defaults keep Id, Error and State non-null when the JSON leaves them out.
/// </summary>
internal sealed class ControlResponse
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public int Version { get; init; }

    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("error")]
    public string Error { get; init; } = string.Empty;

    [JsonPropertyName("state")]
    public ServiceState State { get; init; } = new();
}
