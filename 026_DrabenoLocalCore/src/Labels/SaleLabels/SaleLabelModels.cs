namespace Drabeno.LocalCore.Labels.SaleLabels;

/// <summary>Sale-label render modes — one label per sale line or one label per unit.</summary>
public static class SaleLabelModes
{
    /// <summary>
    /// IsValid matches these exact strings, so changing a value changes which incoming modes are
    /// accepted.
    /// </summary>
    public const string PerLine = "PER_LINE";
    public const string PerUnit = "PER_UNIT";

    /// <summary>
    /// Uses string equality, which is ordinal and case-sensitive, so "per_line" or a value with
    /// spaces is rejected, and null returns false.
    /// </summary>
    public static bool IsValid(string? mode) => mode == PerLine || mode == PerUnit;
}

/// <summary>Cashier-chosen print options — which elements are printed plus a position offset in millimetres.</summary>
public sealed record SaleLabelOptions(
    bool ShowProductName,
    bool ShowPrice,
    bool ShowCustomer,
    bool ShowQr,
    bool ShowFooter,
    decimal OffsetXMm = 0m,
    decimal OffsetYMm = 0m)
{
    /// <summary>The fully-on default (every element printed, zero offset).</summary>
    public static readonly SaleLabelOptions All = new(true, true, true, true, true);
}

/// <summary>One label waiting to be printed.</summary>
public sealed record SaleLabelItem(
    string ProductName,
    string VariantName,
    long PriceMinor,
    bool IsIkram,
    long Quantity = 1000,
    string? Unit = null,
    long? UnitPriceMinor = null,
    int UnitIndex = 0,
    int UnitCount = 0,
    IReadOnlyList<string>? Options = null);

/// <summary>The render payload for one sale's labels.</summary>
public sealed record SaleLabelPayload(
    string SaleId,
    string DocumentNo,
    string CustomerName,
    SaleLabelOptions Options,
    IReadOnlyList<SaleLabelItem> Labels,
    bool Truncated,
    DateTimeOffset? SoldAt = null,
    SaleLabelHeader? Header = null,
    string? QrValue = null,
    string? QrCaption = null);
