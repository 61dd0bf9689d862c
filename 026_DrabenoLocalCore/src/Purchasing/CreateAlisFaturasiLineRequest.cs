namespace Drabeno.LocalCore.Purchasing;

/// <summary>
/// Line input for creating a supplier invoice (alış faturası). Costs are
/// expressed in kuruş; <paramref name="KdvOraniBp"/> in basis points (800 = %8).
/// </summary>
public sealed record CreateAlisFaturasiLineRequest(
    string ProductId,
    long Miktar,
    long BirimMaliyetKurus,
    string? VariantId = null,
    int KdvOraniBp = 0,
    string? PurchaseOrderLineId = null);
