namespace Drabeno.LocalCore.CentralCatalog;

/// <summary>
/// Sales-derived product demand for one product and week.
/// </summary>
public sealed record CatalogDemandSignal(
    string LocalProductId, string Barcode, string? Name, string WeekStart,
    string Unit, bool IsWeighted,
    decimal SoldQty, decimal ReturnQty,
    int ReceiptCount, int LineCount, long GrossMinor,
    long? AvgSalePriceMinor, long? MinSalePriceMinor, long? MaxSalePriceMinor,
    DateTimeOffset? FirstSoldAt, DateTimeOffset? LastSoldAt);
