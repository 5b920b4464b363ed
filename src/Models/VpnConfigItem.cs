/*
 * Provides the display model for one VPN config record whose fields may arrive under several
 * names. Computed properties pick the first non-blank alternative and turn it into list text:
 * name, server, country, protocol, expiry, status and qwdtt add-on state. IsActive feeds the
 * expiry badge, the status label and the purchase check, so they agree. The addons object is read
 * for whether the add-on is enabled; addon_offers is read for price and purchasability.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace BelriRel.App.Models;

internal sealed class VpnConfigItem
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("config_id")]
    public string ConfigId { get; init; } = string.Empty;

    [JsonPropertyName("access_id")]
    public string AccessId { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("config_name")]
    public string ConfigName { get; init; } = string.Empty;

    [JsonPropertyName("country")]
    public string Country { get; init; } = string.Empty;

    [JsonPropertyName("server_country")]
    public string ServerCountry { get; init; } = string.Empty;

    [JsonPropertyName("server")]
    public string Server { get; init; } = string.Empty;

    [JsonPropertyName("protocol")]
    public string Protocol { get; init; } = string.Empty;

    [JsonPropertyName("protocol_id")]
    public string ProtocolId { get; init; } = string.Empty;

    [JsonPropertyName("expires_at")]
    public string ExpiresAt { get; init; } = string.Empty;

    [JsonPropertyName("valid_until")]
    public string ValidUntil { get; init; } = string.Empty;

    [JsonPropertyName("expires_label")]
    public string ExpiresLabel { get; init; } = string.Empty;

    [JsonPropertyName("days_left")]
    public int? DaysLeft { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("state")]
    public string State { get; init; } = string.Empty;

    [JsonPropertyName("is_trial")]
    public bool IsTrial { get; init; }

    [JsonPropertyName("can_renew")]
    public bool CanRenew { get; init; }

    [JsonPropertyName("renewal_options")]
    public List<RenewalOption> RenewalOptions { get; init; } = [];

    [JsonPropertyName("server_hidden")]
    public bool ServerHidden { get; init; }

    [JsonPropertyName("qwdtt_enabled")]
    public bool QwdttEnabled { get; init; }

    [JsonPropertyName("can_buy_qwdtt")]
    public bool CanBuyQwdtt { get; init; }

    [JsonPropertyName("qwdtt_price_rub")]
    public decimal QwdttPriceRub { get; init; }

    [JsonPropertyName("qwdtt_price")]
    public decimal QwdttPrice { get; init; }

    [JsonPropertyName("addons")]
    public AddonMap? Addons { get; init; }

    [JsonPropertyName("addon_offers")]
    public AddonMap? AddonOffers { get; init; }

    [JsonPropertyName("qwdtt_profile_url")]
    public string QwdttProfileUrl { get; init; } = string.Empty;

    public string EffectiveId => string.IsNullOrWhiteSpace(Id) ? ConfigId.Trim() : Id.Trim();

    public string DisplayName => string.IsNullOrWhiteSpace(Name)
        ? (string.IsNullOrWhiteSpace(ConfigName) ? "Config" : ConfigName.Trim())
        : Name.Trim();

    public string ServerLabel => FirstNonEmpty(Server, Country, ServerCountry, "VPN");

    /// <summary>Не более 3 букв; иначе «VPN».</summary>
    public string CountryBadgeLabel
    {
        get
        {
            // A badge is shown only for codes of up to three ASCII letters, so "nl" becomes "NL".
            // A full name, or CountryLabel's Cyrillic placeholder, yields "VPN".
            var raw = CountryLabel;
            if (raw.Length > 3 || !raw.All(char.IsAsciiLetter))
                return "VPN";

            return raw.ToUpperInvariant();
        }
    }
    public string CountryLabel => FirstNonEmpty(Country, ServerCountry, "Не указана");

    /// <summary>Сокращённый протокол для списка (полное имя остаётся в <see cref="DetailLine"/>).</summary>
    public string CompactProtocolLabel =>
        ProtocolLabel.Replace("AmneziaWG", "AWG", StringComparison.Ordinal);

    /// <summary>Срок действия кратко в одну строку для строки списка.</summary>
    public string ShortExpiryLabel
    {
        get
        {
            // Either an inactive status or a negative days_left shows as expired. A revoked config
            // with days remaining therefore still reads as expired.
            if (!IsActive || (DaysLeft.HasValue && DaysLeft.Value < 0))
                return "Истёк";

            // A null days_left on an active config gets the generic active label. A value of 0
            // means today, and 5 gives "5 дн.".
            return DaysLeft switch
            {
                0 => "Сегодня",
                > 0 => $"{DaysLeft} дн.",
                _ => "Активен",
            };
        }
    }
    public string ProtocolLabel
    {
        get
        {
            // This checks protocol before protocol_id, unlike ProductPlan, and defaults to the 2.0
            // label. The 3.1 test must precede the plain awg test.
            var raw = FirstNonEmpty(Protocol, ProtocolId, "AmneziaWG 2.0");
            var normalized = new string(raw.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            if (normalized.Contains("awg31") || normalized.Contains("amneziawg31"))
                return "AmneziaWG 3.1";
            if (normalized.Contains("awg") || normalized.Contains("amneziawg"))
                return "AmneziaWG 2.0";
            return raw;
        }
    }
    public string DetailLine
    {
        get
        {
            // This is a lifted comparison: a null days_left is not >= 0, so the day count is left
            // out when it is unknown or negative.
            var line = DaysLeft >= 0
                ? $"{ProtocolLabel} · {ServerLabel} · {DaysLeft} дн."
                : ProtocolLabel + " · " + ServerLabel;
            return HasQwdtt ? line + " · Обход БС" : line;
        }
    }
    public string AccessibilityLabel => $"{DisplayName}, {DetailLine}, {StatusLabel}";

    public bool IsActive
    {
        get
        {
            // Status wins over state. If both are blank the result is an empty string, which
            // counts as active.
            var normalized = FirstNonEmpty(Status, State).ToLowerInvariant();
            // Known words decide directly. Any other value is active unless it contains "expired"
            // or "deleted", so "trial_expired" is inactive and "pending" is active.
            return normalized switch
            {
                "active" or "paid" or "ok" or "success" or "" => true,
                "expired" or "deleted" or "revoked" or "not_found" or "disabled" => false,
                _ => !normalized.Contains("expired", StringComparison.Ordinal)
                     && !normalized.Contains("deleted", StringComparison.Ordinal),
            };
        }
    }

    /// <summary>
    /// Reads only addons, not addon_offers, so an add-on that is offered but not bought does not
    /// count.
    /// </summary>
    public bool HasQwdtt => QwdttEnabled || (Addons?.Qwdtt?.Enabled ?? false);
    public string StatusLabel => !IsActive ? "Срок действия закончился" : IsTrial ? "Пробный доступ" : "Активен";
    public string ExpiryLabel
    {
        get
        {
            // A non-blank expires_label overrides everything. Next comes days_left, and the date
            // fields are parsed only when it is null.
            if (!string.IsNullOrWhiteSpace(ExpiresLabel))
                return ExpiresLabel.Trim();

            if (DaysLeft is < 0) return "Срок действия закончился";
            if (DaysLeft == 0) return "Истекает сегодня";
            if (DaysLeft > 0) return $"Осталось {DaysLeft} дн.";

            var raw = FirstNonEmpty(ValidUntil, ExpiresAt);
            // Parses with the current culture and shows local time as dd.MM.yyyy HH:mm. Text that
            // will not parse is shown raw after the prefix.
            if (DateTimeOffset.TryParse(raw, out var expiresAt))
                return $"До {expiresAt.ToLocalTime():dd.MM.yyyy HH:mm}";

            return string.IsNullOrWhiteSpace(raw) ? "Срок не указан" : "До " + raw;
        }
    }
    public string BypassLabel => HasQwdtt ? "Подключён" : "Не подключён";

    /// <summary>
    /// Uses the same first-positive rule as ProductPlan.EffectiveQwdttPrice, but the nested values
    /// come from addon_offers. A result of 0 means no price is known.
    /// </summary>
    public decimal QwdttOfferPrice => new decimal?[]
    {
        QwdttPriceRub,
        QwdttPrice,
        AddonOffers?.Qwdtt?.PriceRub,
        AddonOffers?.Qwdtt?.AmountRub,
        AddonOffers?.Qwdtt?.Price,
    }.FirstOrDefault(price => price > 0) ?? 0;

    /// <summary>
    /// Offers the add-on only when it is not already enabled, the config is active, and at least
    /// one of three flags allows buying. A price is not required.
    /// </summary>
    public bool CanBuyQwdttAddon =>
        !HasQwdtt
        && IsActive
        && (CanBuyQwdtt || (AddonOffers?.Qwdtt?.Available ?? false) || (AddonOffers?.Qwdtt?.CanBuy ?? false));

    private static string FirstNonEmpty(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}

internal sealed class AddonMap
{
    [JsonPropertyName("qwdtt")]
    public AddonState? Qwdtt { get; init; }
}

/// <summary>
/// Holds flags and alternative price fields for one add-on. Unset numbers deserialize as 0, which
/// the price pickers skip.
/// </summary>
internal sealed class AddonState
{
    [JsonPropertyName("available")]
    public bool Available { get; init; }

    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    [JsonPropertyName("can_buy")]
    public bool CanBuy { get; init; }

    [JsonPropertyName("price_rub")]
    public decimal PriceRub { get; init; }

    [JsonPropertyName("amount_rub")]
    public decimal AmountRub { get; init; }

    [JsonPropertyName("price")]
    public decimal Price { get; init; }
}
