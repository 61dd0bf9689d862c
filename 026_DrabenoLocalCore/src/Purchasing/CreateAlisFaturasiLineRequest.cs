namespace Drabeno.LocalCore.Purchasing;

/// <summary>
/// Line input for creating a supplier invoice (alış faturası). Costs are
/// expressed in kuruş; <paramref name="KdvOraniBp"/> in basis points (800 = %8).
/// Miktar is in thousandths of a unit.
/// </summary>
public sealed record CreateAlisFaturasiLineRequest(
    string ProductId,
    long Miktar,
    long BirimMaliyetKurus,
    string? VariantId = null,
    int KdvOraniBp = 0,
    string? PurchaseOrderLineId = null,
    long? SatirMatrahKurus = null,
    long? SatirKdvKurus = null);
