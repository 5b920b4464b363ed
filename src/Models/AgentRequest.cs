/*
 * Defines the JSON contract for a request/response exchange, plus the item types nested inside
 * responses. A single request type carries a Method name and optional arguments for every
 * operation, and a single response type carries the success flag, error text, progress fields and
 * every kind of result. JsonPropertyName fixes each wire key, so C# properties can be renamed
 * without changing the JSON. The item classes add JsonIgnore computed properties that turn raw
 * server strings into display labels and screen-reader text; these are left out of serialization
 * and derived fresh on each read.
 */
using System.Text.Json.Serialization;

namespace BelriRel.App.Models;

/// <summary>
/// One request shape serves every operation: Method picks it, callers set only the fields that
/// operation needs, and the rest keep their defaults of null, false, 0 or an empty list.
/// </summary>
internal sealed class AgentRequest
{
    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format (32 hex digits, no hyphens) unless the
    /// initializer sets one, so two requests built in a row never share an Id by default.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Because Method is required, an object initializer that leaves it out does not compile.
    /// </summary>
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

    /// <summary>
    /// Days has no initializer, so it stays 0 when the operation does not use it.
    /// </summary>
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

    /// <summary>
    /// Both lists start empty rather than null, so callers can add items straight after
    /// construction without a null check.
    /// </summary>
    [JsonPropertyName("notificationIds")]
    public List<string> NotificationIds { get; init; } = new();

    [JsonPropertyName("splitApps")]
    public List<SplitAppItem> SplitApps { get; init; } = new();
}

/// <summary>
/// Result fields default to empty strings and empty lists, so readers can use them without null
/// checks; only nested result objects and RoutesUpdated are nullable and need a check before use.
/// </summary>
internal sealed class AgentResponse
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public int Version { get; init; }

    /// <summary>
    /// Ok and Error are separate fields; Error defaults to an empty string rather than null when
    /// the JSON has no error key.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    /// <summary>
    /// Progress, ProgressPercent and ProgressMessage travel together; the AgentProgress record
    /// below holds the same percent and message pair.
    /// </summary>
    [JsonPropertyName("progress")]
    public bool Progress { get; init; }

    [JsonPropertyName("progressPercent")]
    public int ProgressPercent { get; init; }

    [JsonPropertyName("progressMessage")]
    public string ProgressMessage { get; init; } = string.Empty;

    [JsonPropertyName("error")]
    public string Error { get; init; } = string.Empty;

    [JsonPropertyName("email")]
    public string Email { get; init; } = string.Empty;

    [JsonPropertyName("authenticated")]
    public bool Authenticated { get; init; }

    [JsonPropertyName("captchaImage")]
    public string CaptchaImage { get; init; } = string.Empty;

    [JsonPropertyName("configs")]
    public List<VpnConfigItem> Configs { get; init; } = new();

    [JsonPropertyName("configRefresh")]
    public ConfigContentRefresh? ConfigRefresh { get; init; }

    [JsonPropertyName("plans")]
    public List<ProductPlan> Plans { get; init; } = new();

    [JsonPropertyName("payment")]
    public PaymentInfo? Payment { get; init; }

    [JsonPropertyName("paymentStatus")]
    public PaymentStatusInfo? PaymentStatus { get; init; }

    [JsonPropertyName("notifications")]
    public List<NotificationItem> Notifications { get; init; } = new();

    [JsonPropertyName("unreadCount")]
    public int UnreadCount { get; init; }

    [JsonPropertyName("supportTicket")]
    public SupportTicketItem? SupportTicket { get; init; }

    [JsonPropertyName("supportTickets")]
    public List<SupportTicketItem> SupportTickets { get; init; } = new();

    [JsonPropertyName("supportMessages")]
    public List<SupportMessageItem> SupportMessages { get; init; } = new();

    [JsonPropertyName("supportAttachments")]
    public List<SupportAttachmentItem> SupportAttachments { get; init; } = new();

    [JsonPropertyName("supportUnreadCount")]
    public int SupportUnreadCount { get; init; }

    [JsonPropertyName("downloadPath")]
    public string DownloadPath { get; init; } = string.Empty;

    [JsonPropertyName("lastPaymentId")]
    public string LastPaymentId { get; init; } = string.Empty;

    [JsonPropertyName("lastPaymentUrl")]
    public string LastPaymentUrl { get; init; } = string.Empty;

    [JsonPropertyName("lastPaymentKind")]
    public string LastPaymentKind { get; init; } = string.Empty;

    [JsonPropertyName("lastPaymentConfigId")]
    public string LastPaymentConfigId { get; init; } = string.Empty;

    [JsonPropertyName("lastPaymentStatus")]
    public string LastPaymentStatus { get; init; } = string.Empty;

    [JsonPropertyName("configText")]
    public string ConfigText { get; init; } = string.Empty;

    [JsonPropertyName("qwdttRoom")]
    public QwdttRoomResponse? QwdttRoom { get; init; }

    [JsonPropertyName("telegram")]
    public TelegramLinkResponse? Telegram { get; init; }

    [JsonPropertyName("splitApps")]
    public List<SplitAppItem> SplitApps { get; init; } = new();

    [JsonPropertyName("smartEnabled")]
    public bool SmartEnabled { get; init; }

    [JsonPropertyName("splitEnabled")]
    public bool SplitEnabled { get; init; }

    [JsonPropertyName("bypassEnabled")]
    public bool BypassEnabled { get; init; }

    [JsonPropertyName("routes")]
    public List<string> Routes { get; init; } = new();

    [JsonPropertyName("routesVersion")]
    public string RoutesVersion { get; init; } = string.Empty;

    /// <summary>
    /// Nullable, so a missing or null routesUpdated key stays distinct from any real DateTime
    /// value.
    /// </summary>
    [JsonPropertyName("routesUpdated")]
    public DateTime? RoutesUpdated { get; init; }

    [JsonPropertyName("routesOffline")]
    public bool RoutesOffline { get; init; }

    [JsonPropertyName("updatePath")]
    public string UpdatePath { get; init; } = string.Empty;

    [JsonPropertyName("appUpdate")]
    public AppUpdateInfo? AppUpdate { get; init; }
}

/// <summary>
/// Wraps the room under a "room" key; the initializer means a response object without that key
/// still yields a non-null Room with empty Url and Revision.
/// </summary>
internal sealed class QwdttRoomResponse
{
    [JsonPropertyName("room")]
    public QwdttRoom Room { get; init; } = new();
}

internal sealed class QwdttRoom
{
    [JsonPropertyName("url")]
    public string Url { get; init; } = string.Empty;

    [JsonPropertyName("personal")]
    public bool Personal { get; init; }

    [JsonPropertyName("revision")]
    public string Revision { get; init; } = string.Empty;
}

/// <summary>
/// These Telegram types use snake_case keys, unlike the camelCase request and response keys above,
/// so their JsonPropertyName values must match that style.
/// </summary>
internal sealed class TelegramLinkResponse
{
    [JsonPropertyName("account")]
    public TelegramAccount Account { get; init; } = new();

    [JsonPropertyName("bot_url")]
    public string BotUrl { get; init; } = string.Empty;
}

internal sealed class TelegramAccount
{
    [JsonPropertyName("telegram_linked")]
    public bool Linked { get; init; }

    [JsonPropertyName("telegram_id_masked")]
    public string MaskedId { get; init; } = string.Empty;

    [JsonPropertyName("telegram_link_command")]
    public string Command { get; init; } = string.Empty;

    [JsonPropertyName("telegram_link_expires_at")]
    public string ExpiresAt { get; init; } = string.Empty;

    [JsonPropertyName("telegram_deep_link")]
    public string DeepLink { get; init; } = string.Empty;
}

/// <summary>
/// Positional record, so two instances with the same Percent and Message compare equal.
/// </summary>
internal sealed record AgentProgress(int Percent, string Message);

/// <summary>
/// The three collections use backing fields whose init setters turn a JSON null into an empty
/// collection, and the field initializers cover a missing key, so readers never get null from them;
/// Errors has no such guard and can be null.
/// </summary>
internal sealed class ConfigContentRefresh
{
    private Dictionary<string, string> _configTexts = new();
    private Dictionary<string, string> _qwdttProfiles = new();
    private List<string> _qwdttRejected = new();

    [JsonPropertyName("configTexts")]
    public Dictionary<string, string> ConfigTexts
    {
        get => _configTexts;
        // Without the null coalescing, a payload with "configTexts": null would store null and
        // break callers that index or enumerate it.
        init => _configTexts = value ?? new Dictionary<string, string>();
    }

    [JsonPropertyName("qwdttProfiles")]
    public Dictionary<string, string> QwdttProfiles
    {
        get => _qwdttProfiles;
        init => _qwdttProfiles = value ?? new Dictionary<string, string>();
    }

    [JsonPropertyName("qwdttRejected")]
    public List<string> QwdttRejected
    {
        get => _qwdttRejected;
        init => _qwdttRejected = value ?? new List<string>();
    }

    /// <summary>
    /// Stays null when the key is absent or null, so callers must check it before enumerating,
    /// unlike the three collections above.
    /// </summary>
    [JsonPropertyName("errors")]
    public List<string>? Errors { get; init; }
}

internal sealed class NotificationItem
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; init; } = string.Empty;

    [JsonPropertyName("created_label")]
    public string CreatedLabel { get; init; } = string.Empty;

    [JsonPropertyName("is_read")]
    public bool IsRead { get; init; }

    /// <summary>
    /// A blank or whitespace-only Title falls back to a fixed product title; otherwise the title is
    /// shown trimmed.
    /// </summary>
    [JsonIgnore]
    public string DisplayTitle =>
        string.IsNullOrWhiteSpace(Title)
            ? "Уведомление BELRIREL"
            : Title.Trim();

    [JsonIgnore]
    public string DisplayBody => Body.Trim();

    /// <summary>
    /// Collapses a multi-line body into one line: "Line one\r\n\r\n  Line two " splits on CR and
    /// LF, drops the empty pieces, trims each one and joins them as "Line one Line two".
    /// </summary>
    [JsonIgnore]
    public string DisplayPreview =>
        string.Join(" ", DisplayBody.Split(
            new[] { '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    [JsonIgnore]
    public string DisplayDate =>
        string.IsNullOrWhiteSpace(CreatedLabel)
            ? "Недавно"
            : CreatedLabel.Trim();

    [JsonIgnore]
    public string StatusLabel => IsRead ? "ПРОЧИТАНО" : "НОВОЕ";

    /// <summary>
    /// A non-blank Id is used trimmed; otherwise the key is built from the trimmed label, title and
    /// body, e.g. "yesterday|Hi|Text". Two id-less notifications with identical fields therefore
    /// share a key, and one with every field empty gets "||".
    /// </summary>
    [JsonIgnore]
    public string StorageKey =>
        string.IsNullOrWhiteSpace(Id)
            ? string.Join(
                    "|",
                    CreatedLabel.Trim(),
                    Title.Trim(),
                    Body.Trim())
                .Trim()
            : Id.Trim();

    /// <summary>Короткое описание карточки для экранного диктора.</summary>
    [JsonIgnore]
    public string AccessibilityLabel =>
        $"{StatusLabel}. {DisplayTitle}. {DisplayBody}. {DisplayDate}";
}

internal sealed class SupportTicketItem
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("ticket_number")]
    public string TicketNumber { get; init; } = string.Empty;

    [JsonPropertyName("subject")]
    public string Subject { get; init; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; init; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("priority")]
    public string Priority { get; init; } = string.Empty;

    [JsonPropertyName("source")]
    public string Source { get; init; } = string.Empty;

    [JsonPropertyName("last_message_at")]
    public string LastMessageAt { get; init; } = string.Empty;

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; init; } = string.Empty;

    [JsonPropertyName("updated_at")]
    public string UpdatedAt { get; init; } = string.Empty;

    [JsonPropertyName("client_unread")]
    public int ClientUnread { get; init; }

    [JsonPropertyName("staff_unread")]
    public int StaffUnread { get; init; }

    [JsonIgnore]
    public string DisplaySubject =>
        string.IsNullOrWhiteSpace(Subject) ? "Обращение" : Subject.Trim();

    [JsonIgnore]
    public string DisplayNumber =>
        string.IsNullOrWhiteSpace(TicketNumber) ? "Без номера" : TicketNumber.Trim();

    /// <summary>
    /// Matching ignores case and surrounding spaces because the value is trimmed and lowercased
    /// first; any unlisted or empty category shows the catch-all label.
    /// </summary>
    [JsonIgnore]
    public string CategoryLabel =>
        Category.Trim().ToLowerInvariant() switch
        {
            "connection" => "Подключение",
            "config" => "Конфигурация",
            "payment" => "Оплата",
            "account" => "Аккаунт",
            "application" => "Приложение",
            _ => "Другое"
        };

    /// <summary>
    /// Both "in_progress" and "waiting_staff" map to the same label. An unlisted status is shown
    /// trimmed and uppercased (" escalated" becomes "ESCALATED"), and a blank status shows as open.
    /// </summary>
    [JsonIgnore]
    public string StatusLabel =>
        Status.Trim().ToLowerInvariant() switch
        {
            "new" => "НОВОЕ",
            "open" => "ОТКРЫТО",
            "in_progress" => "В РАБОТЕ",
            "waiting_user" => "ЖДЁТ ОТВЕТА",
            "waiting_staff" => "В РАБОТЕ",
            "resolved" => "РЕШЕНО",
            "closed" => "ЗАКРЫТО",
            _ => string.IsNullOrWhiteSpace(Status) ? "ОТКРЫТО" : Status.Trim().ToUpperInvariant()
        };

    /// <summary>
    /// Takes the first non-blank timestamp in the order last message, updated, created. If all
    /// three are blank, the fixed word "Недавно" is chosen, fails to parse as a date and passes
    /// through FormatDate unchanged.
    /// </summary>
    [JsonIgnore]
    public string LastActivityLabel =>
        FormatDate(FirstNonEmpty(LastMessageAt, UpdatedAt, CreatedAt, "Недавно"));

    [JsonIgnore]
    public bool HasUnread => ClientUnread > 0;

    /// <summary>
    /// Caps the badge text: 150 gives "99+", 5 gives "5", and a negative count such as -3 gives "0"
    /// through Math.Max.
    /// </summary>
    [JsonIgnore]
    public string UnreadBadge => ClientUnread > 99 ? "99+" : Math.Max(0, ClientUnread).ToString();

    /// <summary>
    /// Only "closed" counts, compared case-insensitively after trimming; a "resolved" ticket is not
    /// closed by this test.
    /// </summary>
    [JsonIgnore]
    public bool IsClosed =>
        string.Equals(Status.Trim(), "closed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the raw ClientUnread number rather than UnreadBadge, so the screen reader announces
    /// 150, not "99+".
    /// </summary>
    [JsonIgnore]
    public string AccessibilityLabel =>
        $"{DisplayNumber}. {DisplaySubject}. {CategoryLabel}. {StatusLabel}. {ClientUnread} непрочитанных";

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
    /// none qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    /// <summary>
    /// DateTime.TryParse reads the text using the current culture, so parsing can differ between
    /// machines; text that does not parse is returned unchanged rather than raising an error.
    /// </summary>
    private static string FormatDate(string value) =>
        DateTime.TryParse(value, out var parsed)
            ? parsed.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture)
            : value;
}

internal sealed class SupportMessageItem
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("ticket_id")]
    public string TicketId { get; init; } = string.Empty;

    [JsonPropertyName("sender_name")]
    public string SenderName { get; init; } = string.Empty;

    [JsonPropertyName("sender_role")]
    public string SenderRole { get; init; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; init; } = string.Empty;

    [JsonPropertyName("is_internal")]
    public bool IsInternal { get; init; }

    [JsonPropertyName("diagnostics")]
    public string Diagnostics { get; init; } = string.Empty;

    [JsonPropertyName("created_at")]
    public string CreatedAt { get; init; } = string.Empty;

    /// <summary>
    /// Any role other than "staff", including an empty one, is treated as the user's own message.
    /// </summary>
    [JsonIgnore]
    public bool IsStaff =>
        string.Equals(SenderRole.Trim(), "staff", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public string SenderLabel => IsStaff ? "Поддержка" : "Вы";

    [JsonIgnore]
    public string DisplayBody => Body.Trim();

    /// <summary>
    /// Uses the same parse and format as SupportTicketItem.FormatDate, but handles a blank value
    /// here: blank text gives "Недавно", and text that does not parse is shown trimmed.
    /// </summary>
    [JsonIgnore]
    public string DisplayDate =>
        DateTime.TryParse(CreatedAt, out var parsed)
            ? parsed.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture)
            : string.IsNullOrWhiteSpace(CreatedAt) ? "Недавно" : CreatedAt.Trim();

    [JsonIgnore]
    public string AccessibilityLabel => $"{SenderLabel}. {DisplayDate}. {DisplayBody}";
}

/// <summary>
/// Positional record pairing a category identifier with its display label.
/// </summary>
internal sealed record SupportCategoryOption(string Id, string Label);

internal sealed class SupportAttachmentItem
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("file_name")]
    public string FileName { get; init; } = string.Empty;
}

/// <summary>
/// Available and Version arrive from the JSON response; Version defaults to an empty string when
/// the key is missing.
/// </summary>
internal sealed class AppUpdateInfo
{
    [JsonPropertyName("available")]
    public bool Available { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;
}
