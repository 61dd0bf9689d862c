/*
 * Resolves a production line's station name by ordering its assigned printer slugs ordinally and
 * returning the first one with a name entry.
 */
namespace Drabeno.LocalCore.Restaurant;

/// <summary>
///     餐廳接單與印單的本機 API。
/// </summary>
public static partial class RestaurantOrderEndpoints {
    /// <summary>
    ///     依產線取得指派印表機中（依序數排序）第一個有名稱的工作站名稱；查無則回 null。
    /// </summary>
    private static string? FirstStationNameForLine(
        Dictionary<string, HashSet<string>> printersByLine,
        Dictionary<string, string> stationNames,
        string lineId) {
        // Unknown lines yield null before any name lookup.
        if (!printersByLine.TryGetValue(lineId, out var slugs)) {
            return null;
        }

        // Ordinal sorting makes the pick independent of HashSet order; unnamed slugs map to null
        // and are skipped, so slugs {"b","a"} with only "b" named return b's name.
        return slugs
            .Order(StringComparer.Ordinal)
            .Select(p => stationNames.GetValueOrDefault(p))
            .FirstOrDefault(n => n != null);
    }
}
