namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>泛用報表的一列。<paramref name="Kind"/> 為 <see cref="UnifiedReportIdioms"/> 定義的有限列類別；
/// <paramref name="Cells"/> 與報表的 <c>Columns</c> 一一對應、同序同長（列長須等於欄數）。
/// </summary>
public sealed record UnifiedRow(string Kind, IReadOnlyList<UnifiedCell> Cells, string? Permission = null);

/// <summary>列中單一儲存格。<paramref name="Kind"/> 為 <see cref="UnifiedReportIdioms.Cells"/> 所列成員之一。</summary>
public sealed record UnifiedCell(
    string Kind,
    string? Text = null,
    [property: System.Text.Json.Serialization.JsonNumberHandling(
        System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString |
        System.Text.Json.Serialization.JsonNumberHandling.WriteAsString)]
    long? Number = null,
    string? Unit = null)
{
    /// <summary>空白（合計標籤列的數值欄使用）。</summary>
    public static readonly UnifiedCell Empty = new("empty");

    /// <summary>文字。</summary>
    public static UnifiedCell Of(string text) => new("text", Text: text);

    /// <summary>金額，以最小幣別單位（NT$ 以分計）為單位。用於營收／折扣／實際金額；為負數表示支出或退款。</summary>
    public static UnifiedCell Money(long minor) => new("money", Number: minor);

    /// <summary>筆數／件數。</summary>
    public static UnifiedCell Count(long count) => new("count", Number: count);

    /// <summary>數量，以千分位（即 <see cref="QtyDecimals"/> = 3）為單位，與 <paramref name="unit"/> 配對。
    /// 「件 5」與「5 整箱」與「5.5 公斤」必須可區別。</summary>
    public static UnifiedCell Qty(long quantityMinor, string unit) => new("qty", Number: quantityMinor, Unit: unit);

    /// <summary>百分比，以萬分比（即 <see cref="PctBasisPoints"/> = 10000）為單位。
    /// <paramref name="basisPoints"/> 為 <c>null</c> 時回傳 <see cref="Empty"/> — 沒有除數（例如毛利在零售額為 0 時）不可顯示為 0%，那會被誤讀為「零利潤」。</summary>
    public static UnifiedCell Pct(long? basisPoints)
        => basisPoints is null ? Empty : new("pct", Number: basisPoints);
}

/// <summary>泛用報表輸出的 JSON 選項 — 列舉依相應慣用語 camelCase 輸出（例如 reports.sales 的
/// 優惠功能鍵為 `priceApply.thresholdAmount`、reports.tax-audit 的狀態值為 `mayUseNumbers`）。</summary>
public static class UnifiedReportJson
{
    /// <summary>
    /// Never-ignore keeps null members in the output, so every cell carries the same keys:
    /// UnifiedCell.Empty becomes {"kind":"empty","text":null,"number":null,"unit":null}. Number's
    /// own attribute writes it as a JSON string, such as "number":"150000", and accepts a string
    /// back, so long values past 2^53 keep every digit in JavaScript. One shared instance serves
    /// all report output, and changing it changes every report.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };
}
