using System.Text.Json.Serialization;

namespace BelriRel.App.Models;

internal sealed class AgentRequest
{
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("id")]
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("method")]
    public required string Method { get; init; }

    [JsonPropertyName("email")]
    public string? Email { get; init; }

    [JsonPropertyName("password")]
    public string? Password { get; init; }

    [JsonPropertyName("captcha")]
    public string? Captcha { get; init; }

    [JsonPropertyName("configId")]
    public string? ConfigId { get; init; }

    [JsonPropertyName("configName")]
    public string? ConfigName { get; init; }

    [JsonPropertyName("plan")]
    public ProductPlan? Plan { get; init; }

    [JsonPropertyName("days")]
    public int Days { get; init; }

    [JsonPropertyName("addonId")]
    public string? AddonId { get; init; }

    [JsonPropertyName("paymentId")]
    public string? PaymentId { get; init; }

    [JsonPropertyName("ticketId")]
    public string? TicketId { get; init; }

    [JsonPropertyName("supportSubject")]
    public string? SupportSubject { get; init; }

    [JsonPropertyName("supportCategory")]
    public string? SupportCategory { get; init; }

    [JsonPropertyName("supportMessage")]
    public string? SupportMessage { get; init; }

    [JsonPropertyName("supportClosed")]
    public bool SupportClosed { get; init; }

    [JsonPropertyName("supportFilePath")]
    public string? SupportFilePath { get; init; }

    [JsonPropertyName("attachmentId")]
    public string? AttachmentId { get; init; }

    [JsonPropertyName("supportSavePath")]
    public string? SupportSavePath { get; init; }

    [JsonPropertyName("diagnostics")]
    public string? Diagnostics { get; init; }

    [JsonPropertyName("qwdttEnabled")]
    public bool QwdttEnabled { get; init; }

    [JsonPropertyName("currentVersion")]
    public string? CurrentVersion { get; init; }

    [JsonPropertyName("refresh")]
    public bool Refresh { get; init; }

    [JsonPropertyName("configText")]
    public string? ConfigText { get; init; }

    [JsonPropertyName("roomLink")]
    public string? RoomLink { get; init; }

    [JsonPropertyName("roomRevision")]
    public string? RoomRevision { get; init; }

    [JsonPropertyName("smartEnabled")]
    public bool SmartEnabled { get; init; }

    [JsonPropertyName("splitEnabled")]
    public bool SplitEnabled { get; init; }

    [JsonPropertyName("bypassEnabled")]
    public bool BypassEnabled { get; init; }

    [JsonPropertyName("notificationIds")]
    public List<string> NotificationIds { get; init; } = new();

    [JsonPropertyName("splitApps")]
    public List<SplitAppItem> SplitApps { get; init; } = new();
}
