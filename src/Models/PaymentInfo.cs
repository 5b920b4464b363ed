/*
 * Models for payment API replies that may carry the same value under several JSON keys. Each model
 * exposes Effective properties that take the first non-blank alternative, trimmed. PaymentInfo
 * resolves an id and a link. PaymentStatusInfo resolves a status and decides whether the payment
 * counts as paid.
 */
using System.Text.Json.Serialization;

namespace BelriRel.App.Models;

internal sealed class PaymentInfo
{
    [JsonPropertyName("payment_id")]
    public string PaymentId { get; init; } = string.Empty;

    [JsonPropertyName("order_id")]
    public string OrderId { get; init; } = string.Empty;

    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("payment_url")]
    public string PaymentUrl { get; init; } = string.Empty;

    [JsonPropertyName("payment_link")]
    public string PaymentLink { get; init; } = string.Empty;

    [JsonPropertyName("confirmation_url")]
    public string ConfirmationUrl { get; init; } = string.Empty;

    [JsonPropertyName("url")]
    public string Url { get; init; } = string.Empty;

    /// <summary>
    /// Checks payment_id, then order_id, then id. For example, payment_id "  " with order_id " 42 "
    /// gives "42".
    /// </summary>
    [JsonIgnore]
    public string EffectiveId => FirstNonEmpty(PaymentId, OrderId, Id);

    [JsonIgnore]
    public string EffectiveUrl => FirstNonEmpty(PaymentUrl, PaymentLink, ConfirmationUrl, Url);

    /// <summary>
    /// Skips whitespace-only values. When every value is blank the result is an empty string, never
    /// null.
    /// </summary>
    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}

internal sealed class PaymentStatusInfo
{
    [JsonPropertyName("payment_id")]
    public string PaymentId { get; init; } = string.Empty;

    [JsonPropertyName("order_id")]
    public string OrderId { get; init; } = string.Empty;

    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("payment_status")]
    public string PaymentStatus { get; init; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("access_id")]
    public string AccessId { get; init; } = string.Empty;

    [JsonPropertyName("config_id")]
    public string ConfigId { get; init; } = string.Empty;

    [JsonPropertyName("connection_id")]
    public string ConnectionId { get; init; } = string.Empty;

    [JsonPropertyName("activation_ok")]
    public bool ActivationOk { get; init; }

    /// <summary>
    /// Uses payment_status unless it is blank, then falls back to status. The result is trimmed but
    /// keeps its case.
    /// </summary>
    [JsonIgnore]
    public string EffectiveStatus => string.IsNullOrWhiteSpace(PaymentStatus) ? Status.Trim() : PaymentStatus.Trim();

    [JsonIgnore]
    public bool Paid
    {
        get
        {
            // Any issued access, config or connection id, or activation_ok, counts as paid
            // whatever the status text says.
            if (ActivationOk || !string.IsNullOrWhiteSpace(AccessId) || !string.IsNullOrWhiteSpace(ConfigId) || !string.IsNullOrWhiteSpace(ConnectionId))
                return true;

            // Lowercasing makes the match case-insensitive, so "Succeeded" passes. An unknown or
            // blank status is not paid.
            var status = EffectiveStatus.ToLowerInvariant();
            return status is "paid" or "succeeded" or "success" or "completed" or "done";
        }
    }
}
