using Drabeno.LocalCore.Restaurant.Recipes;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// ExternalItemRef and PlatformName default to null, so a reduction can be built from
    /// ProductId, UnitPrices and RemoveQuantityScaled alone.
    /// </summary>
    internal sealed record OnlineLineReduction(
        string ProductId,
        IReadOnlyList<long> UnitPrices,
        long RemoveQuantityScaled,
        string? ExternalItemRef = null,
        string? PlatformName = null);

    internal sealed record OnlineReductionResult(
        IReadOnlyList<string> JobIds,
        IReadOnlyList<string> Unmatched);

    /// <summary>
    /// Mutable class with setters and defaults so Dapper can fill it by property name; string
    /// members stay empty rather than null when a column is absent.
    /// </summary>
    private sealed class ParkedMergeProductRow
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public string TaxMode { get; set; } = string.Empty;
        public long VatRateBp { get; set; }
        /// <summary>
        /// IsActive is a long rather than a bool because SQLite has no boolean type and stores
        /// flags as integers, so test it against zero rather than against true or false.
        /// </summary>
        public long IsActive { get; set; }
    }

    /// <summary>
    /// Split-bill bağlamı: istenen kalemler, adisyon satırları, satır bazlı
    /// ikram tutarları ve nedenleri, satır modifier'ları, ücret ürünleri ve
    /// adisyonun satılan toplamı.
    /// </summary>
    private sealed class PartialSaleContext
    {
        /// <summary>
        /// Every member is required and init-only, so a context can only be built complete and
        /// cannot be changed afterwards.
        /// </summary>
        public required IReadOnlyList<CheckPartialSaleSlicer.Item> Items { get; init; }
        public required IReadOnlyDictionary<string, CloseLineRow> Lines { get; init; }
        public required IReadOnlyDictionary<string, long> LineIkrams { get; init; }
        public required IReadOnlyDictionary<string, string> LineIkramReasons { get; init; }
        public required IReadOnlyDictionary<string, IReadOnlyList<SelectedModifierLine>> ModifiersByLine { get; init; }
        public required IReadOnlyDictionary<string, string?> ChargeProducts { get; init; }
        public required long SoldTotal { get; init; }
    }

    /// <summary>
    /// Kısmi satışta satır tutar özeti — `id` + `line_total` projeksiyonu.
    /// </summary>
    private sealed record PartialLineTotalRow(string id, long line_total);

    /// <summary>
    /// Kısmi satışta satıra bağlı indirim/ikram satırı.
    /// </summary>
    private sealed record PartialAdjustmentRow(
        string id,
        string check_line_id,
        long amount,
        string adjustment_type,
        string? reason);

    /// <summary>
    /// Kısmi satışta kaynak tüketim satırı.
    /// </summary>
    private sealed record PartialSoldRow(string source_kind, string source_id, long quantity, long amount);

    /// <summary>
    /// Kısmi satışta adisyon durum satırı.
    /// </summary>
    private sealed record PartialSaleStateRow(string check_id, string branch_id, string status, string lifecycle_status);

    /// <summary>
    /// Açık hesaba yazılan satışta carinin aktiflik durumu ve kredi üst sınırı.
    /// </summary>
    private sealed partial record CreditCariRow(long is_active, long? credit_limit_kurus);
}
