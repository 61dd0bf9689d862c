/*
 * Turns a label element's JSON settings and its bound field values into the text printed on a
 * label. Resolve dispatches on the element type. Text and badge elements go through ResolveText,
 * and price elements go through ResolvePrice and FormatMinorPrice, which read kuruş amounts from
 * the shared fields dictionary via TryGetMinor. ResolvePriceDiscount decides whether a price
 * element also carries a struck-out old price and a discount percentage, dropping any part that
 * another element on the same label already binds. PriceDiscountParts then trims those parts to
 * fit the top band, while the Get* helpers read typed JSON properties and return a fallback when a
 * property is missing or of another kind.
 */
using System.Globalization;
using System.Text.Json;

namespace Drabeno.DeviceSdk.Labels;

/// <summary>
/// Alan→metin çözümlemesi (<c>LabelContentFormatter</c>): metin, fiyat, tarih,
/// sıra no ve rozet öğelerinin bağlı değerlerini etikete basılacak metne çevirir.
/// </summary>
public static class LabelContentFormatter
{
    // Türkçe para biçimi: binlik ayraç ".", ondalık ayraç "," — "179,95 ₺".
    private static readonly NumberFormatInfo TurkishMoney = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = ".",
        NumberGroupSizes = [3],
        NegativeSign = "-",
    };

    /// <summary>
    /// Key of the pre-discount price in minor units; a price element bound to this key gets no
    /// discount parts, and any other element bound to it stops the price element from repeating the
    /// old price.
    /// </summary>
    public const string OldPriceKey = "product.oldPrice";

    public const string SalePriceKey = "product.salePrice";

    /// <summary>
    /// TryGetPercent always reads the discount from this key, whatever the element's own binding
    /// is.
    /// </summary>
    public const string DiscountPercentKey = "computed.discountPercent";

    /// <summary>
    /// Kampanya etkinlik bayrağının alan anahtarı; <see cref="IsCampaignActive"/> bununla belirlenir.
    /// </summary>
    public const string CampaignActiveKey = "campaign.active";

    /// <summary>
    /// Badges are resolved without the fields dictionary, so a bound badge value is printed raw
    /// rather than as lira or "%"; a date element with no bound value yields null, and any unknown
    /// type yields null.
    /// </summary>
    public static string? Resolve(JsonElement element, string type, string? bindingValue, IReadOnlyDictionary<string, object?> fields) =>
        type switch
        {
            "text" => ResolveText(element, bindingValue, fields),
            "price" => ResolvePrice(element, fields),
            "date" => bindingValue is null ? null : FormatIsoDate(bindingValue, GetString(element, "format") ?? "dd.MM.yyyy"),
            "sequenceNumber" => ResolveSequenceNumber(element),
            "badge" => ResolveText(element, bindingValue),
            _ => null,
        };

    private static string? ResolveText(JsonElement element, string? bindingValue, IReadOnlyDictionary<string, object?>? fields = null)
    {
        var bindingKey = GetString(element, "bindingKey");
        // Having a bindingKey alone decides the source: a bound element with a null bindingValue
        // returns null and never falls back to staticText.
        var bound = bindingKey is not null;
        var raw = bound ? bindingValue : GetString(element, "staticText");
        if (raw is null)
        {
            return null;
        }
        // Para alanı Türkçe ₺, indirim yüzdesi "%17" biçiminde.
        if (fields is not null && bound && raw.Length > 0)
        {
            // Only the sale price, old price and discount keys are rewritten, e.g.
            // product.salePrice with "17995" becomes "179,95 ₺"; an empty string skips this step.
            raw = FormatBoundValue(bindingKey!, raw, fields);
        }
        // Görsel dönüşüm (uppercase/lowercase).
        return GetString(element, "textTransform") switch
        {
            "uppercase" => raw.ToUpperInvariant(),
            "lowercase" => raw.ToLowerInvariant(),
            _ => raw,
        };
    }

    /// <summary>
    /// Fiyat öğesi: bağlı minör değer (kuruş) biçimlendirilir; değer yoksa
    /// <c>emptyPriceBehavior</c> (hide / askPrice / diğer) uygulanır.
    /// </summary>
    public static string? ResolvePrice(JsonElement element, IReadOnlyDictionary<string, object?> fields)
    {
        // Without a bindingKey the element shows the sale price.
        var bindingKey = GetString(element, "bindingKey") ?? SalePriceKey;
        var emptyBehavior = GetString(element, "emptyPriceBehavior") ?? "hide";
        // A missing key, a null value and a value that cannot be read as minor units are treated
        // the same; any behaviour other than hide or askPrice prints "0,00".
        if (!fields.TryGetValue(bindingKey, out var value) || value is null
            || !TryGetMinor(fields, bindingKey, null, out var minor))
        {
            return emptyBehavior switch
            {
                "hide" => null,
                "askPrice" => "Fiyat sorunuz",
                _ => "0,00",
            };
        }

        // The value is read with the same tolerant TryGetMinor as the discount path.
        var formatted = FormatMinorPrice(element, minor);
        // With the default symbol after the number, 17995 and unitSuffix "kg" give "179,95₺ kg";
        // an empty suffix adds nothing.
        var unitSuffix = GetString(element, "unitSuffix");
        if (unitSuffix is null || unitSuffix.Length <= 0)
        {
            return formatted;
        }
        return formatted + " " + unitSuffix;
    }

    /// <summary>
    /// Minör birimi öğenin para sembolü (varsayılan ₺), sembol konumu ve kuruş
    /// gösterimiyle (<c>hidden</c> ise kuruş basılmaz) biçimlendirir.
    /// </summary>
    public static string FormatMinorPrice(JsonElement element, long minor)
    {
        // The sign is split off so that division and remainder work on a non-negative value, e.g.
        // -1505 gives integer 15 and remainder 5, printed "-15,05".
        var wasNegative = minor < 0;
        var absolute = Math.Abs(minor);
        var integerPart = absolute / 100;
        var remainder = absolute % 100;
        var symbol = GetString(element, "currencySymbol") ?? "₺";
        var symbolFirst = GetString(element, "symbolPosition") == "before";
        var minorDisplay = GetString(element, "minorDisplay") ?? "small";

        // N0 with TurkishMoney groups thousands with ".", so 123456 becomes "123.456".
        var integerText = (wasNegative ? "-" : string.Empty) + integerPart.ToString("N0", TurkishMoney);
        // Any minorDisplay other than "hidden", including the default "small", prints two digits;
        // "hidden" drops the kuruş without rounding, so 17995 prints "179₺".
        var decimals = minorDisplay == "hidden" ? string.Empty : $",{remainder:D2}";
        // Only "before" moves the symbol to the front, and no space is inserted on either side,
        // unlike FormatTurkishLira.
        return symbolFirst ? symbol + integerText + decimals : integerText + decimals + symbol;
    }

    /// <summary>
    /// With no other elements known, neither part is suppressed.
    /// </summary>
    public static PriceDiscountParts? ResolvePriceDiscount(JsonElement element, IReadOnlyDictionary<string, object?> fields) =>
        ResolvePriceDiscount(element, fields, false, false);

    /// <summary>
    /// Etikette eski fiyatı ya da indirim yüzdesini ayrı bir öğe zaten gösteriyorsa
    /// fiyat öğesi o parçayı tekrar üretmez.
    /// </summary>
    public static PriceDiscountParts? ResolvePriceDiscount(
        ResolvedLabelElement priceElement,
        IReadOnlyDictionary<string, object?> fields,
        IReadOnlyList<ResolvedLabelElement> allElements)
    {
        var hasOldPriceElement = false;
        var hasDiscountElement = false;
        // Elements are matched by reference, so only the price element instance itself is skipped.
        foreach (var other in allElements)
        {
            if (ReferenceEquals(other, priceElement))
            {
                continue;
            }
            var key = GetString(other.Element, "bindingKey");
            if (key == OldPriceKey)
            {
                hasOldPriceElement = true;
            }
            else if (key == DiscountPercentKey)
            {
                hasDiscountElement = true;
            }
        }
        return ResolvePriceDiscount(priceElement.Element, fields, hasOldPriceElement, hasDiscountElement);
    }

    private static PriceDiscountParts? ResolvePriceDiscount(
        JsonElement element,
        IReadOnlyDictionary<string, object?> fields,
        bool suppressOldPrice,
        bool suppressBadge)
    {
        var campaignActive = IsCampaignActive(fields);
        // An active campaign turns on both parts regardless of the element's own flags, but a
        // suppression from another element always wins.
        var showOldPrice = (campaignActive || GetBool(element, "showOldPriceStrikethrough")) && !suppressOldPrice;
        var showBadge = (campaignActive || GetBool(element, "autoDiscountPercent")) && !suppressBadge;
        if (!showOldPrice && !showBadge)
        {
            return null;
        }
        // An element that already prints the old price never gets discount parts of its own.
        if ((GetString(element, "bindingKey") ?? SalePriceKey) == OldPriceKey)
        {
            return null;
        }
        // Without a readable old price no parts are produced at all, even when only the badge was
        // requested.
        if (!TryGetMinor(fields, OldPriceKey, null, out var oldMinor))
        {
            return null;
        }

        var oldPriceText = showOldPrice ? FormatMinorPrice(element, oldMinor) : null;
        int? discountPercent = null;
        // The percentage is read only from the fields, and it must be positive after rounding, so
        // 0.4 rounds to 0 and shows no badge.
        if (showBadge && TryGetPercent(fields, null, out var percent) && percent > 0)
        {
            discountPercent = percent;
        }
        // This happens when only the badge is wanted but no positive percentage exists.
        if (oldPriceText is null && discountPercent is null)
        {
            return null;
        }
        return new PriceDiscountParts(oldPriceText, discountPercent);
    }

    /// <summary>
    /// A bool true stringifies as "True" and a string "TRUE" also matches, but a numeric 1 does not
    /// count as active.
    /// </summary>
    public static bool IsCampaignActive(IReadOnlyDictionary<string, object?> fields) =>
        fields.TryGetValue(CampaignActiveKey, out var value)
        && value is not null
        && string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Bağlı değer biçimlendirici: <c>product.salePrice</c>/<c>product.oldPrice</c>
    /// minör değeri Türkçe ₺ biçiminde (17995 → "179,95 ₺"), <c>computed.discountPercent</c>
    /// "%17" olarak basılır. Tanınmayan anahtarlarda ham metin kalır.
    /// </summary>
    private static string FormatBoundValue(
        string bindingKey,
        string text,
        IReadOnlyDictionary<string, object?> fields) =>
        bindingKey switch
        {
            SalePriceKey or OldPriceKey when TryGetMinor(fields, bindingKey, text, out var minor) =>
                FormatTurkishLira(minor),
            DiscountPercentKey when TryGetPercent(fields, text, out var percent) => $"%{percent}",
            _ => text,
        };

    /// <summary>Minör birim (kuruş) → "179,95 ₺".</summary>
    public static string FormatTurkishLira(long minor) =>
        (minor / 100m).ToString("N2", TurkishMoney) + " ₺";

    /// <summary>
    /// A present, non-null field always wins over fallbackText; if that field cannot be read, the
    /// result is false without trying the fallback, which is used only when the key is missing or
    /// null.
    /// </summary>
    private static bool TryGetMinor(
        IReadOnlyDictionary<string, object?> fields, string key, string? fallbackText, out long minor
    )
    {
        minor = 0;
        if (fields.TryGetValue(key, out var value) && value is not null)
        {
            switch (value)
            {
                case long l:
                    minor = l;
                    return true;
                case int i:
                    minor = i;
                    return true;
                case string s:
                    // Strings must be whole integers in invariant culture, so "17995" works but
                    // "179,95" and "179.95" fail.
                    return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out minor);
                default:
                    try
                    {
                        // Other numeric types such as double or decimal are converted by
                        // Convert.ToInt64, which rounds fractional values rather than rejecting
                        // them.
                        minor = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                        return true;
                    }
                    catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
                    {
                        return false;
                    }
            }
        }
        return fallbackText is not null
            && long.TryParse(fallbackText, NumberStyles.Integer, CultureInfo.InvariantCulture, out minor);
    }

    /// <summary>
    /// Uses the same precedence as TryGetMinor: a present, non-null discount field is used even if
    /// unreadable, and fallbackText only applies when that field is absent.
    /// </summary>
    private static bool TryGetPercent(
        IReadOnlyDictionary<string, object?> fields, string? fallbackText, out int percent
    )
    {
        percent = 0;
        decimal value;
        if (fields.TryGetValue(DiscountPercentKey, out var raw) && raw is not null)
        {
            if (raw is string s)
            {
                if (!TryParseDecimal(s, out value))
                {
                    return false;
                }
            }
            else
            {
                try
                {
                    value = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
                {
                    return false;
                }
            }
        }
        else if (fallbackText is null || !TryParseDecimal(fallbackText, out value))
        {
            return false;
        }

        // AwayFromZero rounds 16.5 to 17 and -16.5 to -17.
        percent = (int)Math.Round(value, 0, MidpointRounding.AwayFromZero);
        return true;
    }

    /// <summary>
    /// Ondalık ayraç olarak "." ya da "," kabul edilir; ikisi birlikte geçerse reddedilir.
    /// </summary>
    private static bool TryParseDecimal(string text, out decimal value)
    {
        var s = text.Trim();
        // "1.234,5" is rejected; since thousands separators are not allowed, "1.000" reads as 1
        // and "17,5" reads as 17.5.
        if (s.Contains('.') && s.Contains(','))
        {
            value = default;
            return false;
        }
        return decimal.TryParse(
            s.Replace(',', '.'),
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Only startAt is printed, with no counter advanced here; startAt 7, padding 4 and prefix "A-"
    /// give "A-0007", and a padding no wider than the number leaves it unchanged.
    /// </summary>
    private static string ResolveSequenceNumber(JsonElement element)
    {
        var startAt = GetInt(element, "startAt");
        var padding = GetInt(element, "padding");
        var prefix = GetString(element, "prefix") ?? string.Empty;
        var suffix = GetString(element, "suffix") ?? string.Empty;
        return prefix + startAt.ToString().PadLeft(padding, '0') + suffix;
    }

    public static string FormatIsoDate(string iso, string pattern)
    {
        // TryParse without a provider uses the current culture, and text it cannot parse is
        // printed unchanged.
        if (!DateTime.TryParse(iso, out var date))
        {
            return iso;
        }
        // Only the literal tokens dd, MM and yyyy are replaced, with zero-padded day, month and
        // year; any other letters in the pattern stay literal.
        return pattern
            .Replace("dd", date.Day.ToString("D2"))
            .Replace("MM", date.Month.ToString("D2"))
            .Replace("yyyy", date.Year.ToString("D4"));
    }

    /// <summary>
    /// A property of any non-string kind, such as a number, reads as null.
    /// </summary>
    public static string? GetString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    public static float GetFloat(JsonElement el, string name, float fallback = 0f) =>
        el.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            ? value.GetSingle()
            : fallback;

    /// <summary>
    /// Math.Round here rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public static int GetInt(JsonElement el, string name, int fallback = 0) =>
        el.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            // Numbers that are not whole or that fall outside the int range are rounded and clamped.
            ? value.TryGetInt32(out var whole) ? whole : (int)Math.Clamp(Math.Round(value.GetDouble()), int.MinValue, int.MaxValue)
            : fallback;

    /// <summary>
    /// Only JSON true or false are read; a string "true" falls back.
    /// </summary>
    public static bool GetBool(JsonElement el, string name, bool fallback = false) =>
        el.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : fallback;

    /// <summary>Fiyat öğesinin üst bandı: üstü çizili eski fiyat ve indirim rozeti.</summary>
    public sealed record PriceDiscountParts(string? OldPriceText, int? DiscountPercent)
    {
        public const float TopBandRatio = 0.35f;

        /// <summary>
        /// The small font is 45% of the main size but never below 6pt, e.g. 10pt gives 6pt and 20pt
        /// gives 9pt.
        /// </summary>
        public static float SmallFontPt(float mainFontPt) => Math.Max(6f, mainFontPt * 0.45f);

        public string? BadgeText => DiscountPercent is { } percent ? $"%{percent} İNDİRİM" : null;

        public string? BadgeShortText => DiscountPercent is { } percent ? $"%{percent}" : null;

        /// <summary>
        /// When an old price is present, the badge gets only half the box width.
        /// </summary>
        public float BadgeAvailableWidth(float boxWidth) => OldPriceText is null ? boxWidth : boxWidth / 2f;

        /// <summary>
        /// Üst banda sığmayan parçayı düşürür; hiçbiri sığmıyorsa <c>null</c>.
        /// </summary>
        public PriceDiscountParts? FitTopBand(float topBandHeight, float oldPriceTextHeight, float badgeBoxHeight)
        {
            // Each part is kept only if its height fits the band, e.g. band 10, old price 12 and
            // badge 8 keep only the badge; the result is a copy, and this instance is left
            // unchanged.
            var oldPrice = OldPriceText is not null && oldPriceTextHeight <= topBandHeight ? OldPriceText : null;
            var discount = DiscountPercent.HasValue && badgeBoxHeight <= topBandHeight ? DiscountPercent : null;
            if (oldPrice is not null || discount.HasValue)
            {
                return this with { OldPriceText = oldPrice, DiscountPercent = discount };
            }
            return null;
        }
    }
}
