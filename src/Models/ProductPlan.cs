/*
 * Holds a catalog plan whose JSON fields are optional and sometimes duplicated under other names.
 * Computed properties turn them into display values. Country and protocol fall back to defaults,
 * and price prefers the rouble field. The qwdtt add-on is looked for both in top-level fields and
 * in the nested addons map. EffectiveKey yields an identifier even when the server omits id.
 */
using System.Text.Json.Serialization;

namespace BelriRel.App.Models;

internal sealed class ProductPlan
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("days")]
    public int Days { get; init; }

    [JsonPropertyName("price_rub")]
    public decimal PriceRub { get; init; }

    [JsonPropertyName("price")]
    public decimal Price { get; init; }

    [JsonPropertyName("qwdtt_enabled")]
    public bool QwdttEnabled { get; init; }

    [JsonPropertyName("qwdtt_available")]
    public bool QwdttAvailableRaw { get; init; }

    [JsonPropertyName("qwdtt_price_rub")]
    public decimal QwdttPriceRub { get; init; }

    [JsonPropertyName("qwdtt_price")]
    public decimal QwdttPrice { get; init; }

    [JsonPropertyName("addons")]
    public AddonMap? Addons { get; init; }

    [JsonPropertyName("country_code")]
    public string CountryCode { get; init; } = string.Empty;

    [JsonPropertyName("country")]
    public string Country { get; init; } = string.Empty;

    [JsonPropertyName("country_label")]
    public string CountryLabelRaw { get; init; } = string.Empty;

    [JsonPropertyName("protocol")]
    public string Protocol { get; init; } = string.Empty;

    [JsonPropertyName("protocol_id")]
    public string ProtocolId { get; init; } = string.Empty;

    [JsonIgnore]
    public string EffectiveCountry => FirstNonEmpty(CountryCode, Country, "NL");

    /// <summary>
    /// With no id, the key is built from country, protocol, days and price. For example, a 30-day
    /// plan at 199.00 with no country or protocol gives "NL|awg2|30|199". Plans with identical
    /// values get identical keys.
    /// </summary>
    [JsonIgnore]
    public string EffectiveKey => string.IsNullOrWhiteSpace(Id)
        ? $"{EffectiveCountry}|{EffectiveProtocol}|{Days}|{EffectivePrice:0.##}"
        : Id.Trim();

    [JsonIgnore]
    public string CountryLabel => FirstNonEmpty(CountryLabelRaw, Country, CountryCode, "VPN");

    [JsonIgnore]
    public string EffectiveProtocol => FirstNonEmpty(ProtocolId, Protocol, "awg2");

    [JsonIgnore]
    public string ProtocolLabel
    {
        get
        {
            // Non-alphanumerics are stripped first, so "AWG-3.1" becomes "awg31" and maps to the
            // 3.1 label. The 3.1 test must come first, because "awg31" also contains "awg". Any
            // other protocol is shown as given.
            var normalized = new string(EffectiveProtocol.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            return normalized.Contains("awg31") || normalized.Contains("amneziawg31")
                ? "AmneziaWG 3.1"
                : normalized.Contains("awg") || normalized.Contains("amneziawg")
                    ? "AmneziaWG 2.0"
                    : EffectiveProtocol;
        }
    }

    /// <summary>
    /// A price_rub of zero or below falls through to price.
    /// </summary>
    [JsonIgnore]
    public decimal EffectivePrice => PriceRub > 0 ? PriceRub : Price;

    [JsonIgnore]
    public bool QwdttAvailable => QwdttEnabled
        || QwdttAvailableRaw
        || (Addons?.Qwdtt?.Available ?? false)
        || (Addons?.Qwdtt?.Enabled ?? false);

    /// <summary>
    /// Returns the first positive value among five candidates, in order. Nulls from a missing
    /// addons entry and zeros are skipped, and 0 is returned when none is positive.
    /// </summary>
    [JsonIgnore]
    public decimal EffectiveQwdttPrice => new decimal?[]
    {
        QwdttPriceRub,
        QwdttPrice,
        Addons?.Qwdtt?.PriceRub,
        Addons?.Qwdtt?.AmountRub,
        Addons?.Qwdtt?.Price,
    }.FirstOrDefault(value => value > 0) ?? 0;

    [JsonIgnore]
    public string PriceLabel => $"{EffectivePrice:0.##} ₽";
    [JsonIgnore]
    public string DetailLine => $"{CountryLabel} · {ProtocolLabel} · {Days} дн.";
    [JsonIgnore]
    public string AccessibilityLabel => DetailLine + ", " + PriceLabel;

    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
