namespace Drabeno.LocalCore.Purchasing;

/// <summary>Tek satır alış (VaryantId zorunlu — manuel ve sipariş akışları aynı çekirdek).</summary>
/// <param name="PurchaseOrderLineId">Invoice line links source PO line.</param>
internal sealed record AlisFaturasiCoreLine(
    string ProductId,
    string VariantId,
    long Miktar,
    long BirimMaliyetKurus,
    int KdvOraniBp,
    long? SatirMatrahKurus = null,
    long? SatirKdvKurus = null,
    string? PurchaseOrderLineId = null);

/// <summary>Çekirdek girdisi: ledger çağıranı net birim ve opsiyonel satır KDV ayrımı ile besler.</summary>
internal sealed record AlisFaturasiCoreInput(
    string TedarikciCariId,
    string Tarih,
    string OdemeYontemi,
    IReadOnlyList<AlisFaturasiCoreLine> Lines,
    string BelgeNo,
    long IskontoKurus,
    string? Aciklama,
    DateTimeOffset? CariHareketTarih = null,
    bool StokEtkisi = true,
    string? PurchaseOrderId = null);
