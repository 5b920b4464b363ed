/*
 * Holds a snapshot of the tunnel service: revision, desired connection, phase, active profile,
 * error and notice text, and health figures. Every property has a default, so fields missing from
 * the JSON come out as phase "stopped", empty strings and zeros, not null.
 */
using System.Text.Json.Serialization;

namespace BelriRel.App.Models;

internal sealed class ServiceState
{
    [JsonPropertyName("revision")]
    public ulong Revision { get; init; }

    [JsonPropertyName("desiredConnected")]
    public bool DesiredConnected { get; init; }

    [JsonPropertyName("phase")]
    public string Phase { get; init; } = "stopped";

    /// <summary>
    /// These start as empty objects, so callers can read Profile.Id or Health fields without null
    /// checks when the JSON omits them.
    /// </summary>
    [JsonPropertyName("profile")]
    public ProfileSummary Profile { get; init; } = new();

    [JsonPropertyName("lastError")]
    public string LastError { get; init; } = string.Empty;

    [JsonPropertyName("notice")]
    public string Notice { get; init; } = string.Empty;

    [JsonPropertyName("health")]
    public TunnelHealth Health { get; init; } = new();
}

internal sealed class TunnelHealth
{
    [JsonPropertyName("healthy")]
    public bool Healthy { get; init; }

    [JsonPropertyName("interfaceUp")]
    public bool InterfaceUp { get; init; }

    [JsonPropertyName("recoverySuggested")]
    public bool RecoverySuggested { get; init; }

    [JsonPropertyName("rxBytes")]
    public ulong RxBytes { get; init; }

    [JsonPropertyName("txBytes")]
    public ulong TxBytes { get; init; }

    /// <summary>
    /// Stays zero when the service reports no MTU.
    /// </summary>
    [JsonPropertyName("mtu")]
    public int Mtu { get; init; }

    [JsonPropertyName("largePacketOk")]
    public bool LargePacketOk { get; init; }

    [JsonPropertyName("mtuStatus")]
    public string MtuStatus { get; init; } = string.Empty;

    [JsonPropertyName("detail")]
    public string Detail { get; init; } = string.Empty;
}

internal sealed class ProfileSummary
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;
}
