/*
 * Defines the JSON body of a connect request. Profile id, name and config text are required.
 * Tunnel settings that are omitted default to mode "awg", MTU 1280, an empty uplink id and empty
 * route and split-app lists.
 */
using System.Text.Json.Serialization;

namespace BelriRel.App.Models;

internal sealed class ConnectPayload
{
    [JsonPropertyName("profileId")]
    public required string ProfileId { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("config")]
    public required string Config { get; init; }

    [JsonPropertyName("mode")]
    public string Mode { get; init; } = "awg";

    [JsonPropertyName("mtu")]
    public int Mtu { get; init; } = 1280;

    [JsonPropertyName("uplinkId")]
    public string UplinkId { get; init; } = string.Empty;

    [JsonPropertyName("smartRoutes")]
    public List<string> SmartRoutes { get; init; } = [];

    [JsonPropertyName("splitApps")]
    public List<SplitAppItem> SplitApps { get; init; } = [];
}
