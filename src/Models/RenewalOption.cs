/*
 * Describes one renewal choice. Its price is price_rub if positive, else amount_rub if positive,
 * else price. DisplayLabel uses the server's label, or builds a "days · price" line with the price
 * formatted as 0.##.
 */
using System.Text.Json.Serialization;

namespace BelriRel.App.Models;

internal sealed class RenewalOption
{
    [JsonPropertyName("days")]
    public int Days { get; init; }

    [JsonPropertyName("price_rub")]
    public decimal PriceRub { get; init; }

    [JsonPropertyName("amount_rub")]
    public decimal AmountRub { get; init; }

    [JsonPropertyName("price")]
    public decimal Price { get; init; }

    [JsonPropertyName("label")]
    public string Label { get; init; } = string.Empty;

    [JsonIgnore]
    public decimal EffectivePrice => PriceRub > 0
        ? PriceRub
        : AmountRub > 0
            ? AmountRub
            : Price;

    [JsonIgnore]
    public string DisplayLabel => string.IsNullOrWhiteSpace(Label)
        ? $"{Days} дн. · {EffectivePrice:0.##} ₽"
        : Label.Trim();
}
