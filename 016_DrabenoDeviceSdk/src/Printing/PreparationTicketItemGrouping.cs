using Drabeno.DeviceSdk.Printing;
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Hazırlama fişi satırlarının gruplanması ve miktar biçimlendirmesi.
/// </summary>
public static class PreparationTicketItemGrouping
{
    /// <summary>Özdeş satırları (aynı ürün, ad, varyant, birim, birim fiyat, not ve modifikatörler) ilk görüldükleri
    /// sırayla tek satırda toplar: miktarlar toplanır; satır toplamı yalnızca gruptaki tüm satırlarda varsa toplanır,
    /// aksi halde boş kalır. Hiçbir satır birleşmezse giriş listesi aynen döner.</summary>
    public static IReadOnlyList<PreparationTicketItem> GroupIdentical(IReadOnlyList<PreparationTicketItem> items)
    {
        // Zero or one item can't merge; the same list instance is returned.
        if (items.Count < 2)
        {
            return items;
        }

        // Groups are kept in first-seen order; the dictionary only finds a group.
        var order = new List<List<PreparationTicketItem>>();
        var map = new Dictionary<string, List<PreparationTicketItem>>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var key = Key(item);
            if (!map.TryGetValue(key, out var group))
            {
                group = [];
                map[key] = group;
                order.Add(group);
            }

            group.Add(item);
        }

        // No two items shared a key, so the original list comes back unchanged.
        if (order.Count == items.Count)
        {
            return items;
        }

        return order.Select(group =>
        {
            var first = group[0];
            if (group.Count == 1)
            {
                return first;
            }

            // Everything except quantity and line total comes from the first item of the group.
            var grouped = first with
            {
                Quantity = new QuantityScaled(group.Sum(i => i.Quantity.Scaled)),
                LineTotalMinor = group.All(i => i.LineTotalMinor.HasValue)
                    ? group.Sum(i => i.LineTotalMinor!.Value)
                    : null,
            };
            return grouped;
        }).ToList();
    }

    /// <summary>Kompakt miktar: adet birimlerinde birim adı atılır (<c>1 ADET</c> → <c>1</c>);
    /// diğer birimlerde <see cref="FormatQuantity(QuantityScaled, string, string)"/> sonucu aynen döner.</summary>
    public static string FormatCompactQuantity(QuantityScaled quantity, string unit) =>
        FormatCompactQuantity(quantity, unit, unit);

    public static string FormatCompactQuantity(QuantityScaled quantity, string unit, string displayUnit)
    {
        var formatted = FormatQuantity(quantity, unit, displayUnit);
        if (!IsPieceUnit(unit))
        {
            return formatted;
        }

        // Cuts off the trailing space and unit name. This relies on the formatted text ending in "
        // " + displayUnit.
        return formatted[..^(displayUnit.Length + 1)];
    }

    /// <summary>Hazırlama fişi miktar dizgesi: <see cref="ReceiptRenderer.FormatQuantity"/> sonucunu kullanır;
    /// sayılabilen birimlerde (adet/porsiyon) kesirli miktarın sondaki sıfırları atılır.</summary>
    public static string FormatQuantity(QuantityScaled quantity, string unit, string displayUnit)
    {
        var formatted = ReceiptRenderer.FormatQuantity(quantity, displayUnit);
        // Only count units with a quantity that isn't a multiple of 1000 get their trailing zeros
        // trimmed; all other cases pass through.
        if (!IsCountUnit(unit) || quantity.Scaled % 1000 == 0)
        {
            return formatted;
        }

        // The unit is removed before trimming so only the zeros of the number are dropped, then it
        // is put back.
        var withoutUnit = formatted[..^(displayUnit.Length + 1)].TrimEnd('0');
        return $"{withoutUnit} {displayUnit}";
    }

    private static bool IsCountUnit(string unit)
    {
        if (IsPieceUnit(unit))
        {
            return true;
        }

        // tr-TR upper-casing maps "i" to "İ", so both the dotted and undotted spellings are
        // listed.
        var normalized = unit.Trim().ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        return normalized is "PORSİYON" or "PORSIYON" or "PORS" or "PORS.";
    }

    /// <summary>Adet birimi: boş birim adet sayılır.</summary>
    private static bool IsPieceUnit(string unit)
    {
        // An empty or whitespace unit counts as a piece.
        if (string.IsNullOrWhiteSpace(unit))
        {
            return true;
        }

        var normalized = unit.Trim().ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        return normalized is "ADET" or "AD" or "AD.";
    }

    /// <summary>Gruplama anahtarı. Sayılabilen birimde kesirli miktarlı satırlar satır kimliğiyle (yoksa yeni
    /// bir kimlikle) ayrı tutulur.</summary>
    private static string Key(PreparationTicketItem item)
    {
        if (IsCountUnit(item.UnitName) && item.Quantity.Scaled % 1000 != 0)
        {
            // Fractional count-unit lines never merge: each keeps its sale line id, or a fresh
            // Guid if it has none.
            return "line:" + (string.IsNullOrEmpty(item.SaleLineId) ? Guid.NewGuid().ToString("N") : item.SaleLineId);
        }
        // Items without a product id fall back to their name, so unnamed products with equal names
        // can still merge.
        var productKey = string.IsNullOrEmpty(item.ProductId) ? "name:" + item.ProductName : item.ProductId;
        var keyParts = new[] { productKey, item.ProductName, item.VariantName ?? string.Empty, item.UnitName,
            item.UnitPriceMinor?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty, item.ItemNote?.Trim() ?? string.Empty,
            string.Join('\x1E', item.Modifiers) };
        // Control-character separators keep field values from running into one another and
        // producing the same key.
        return string.Join('\x1F', keyParts);
    }
}
