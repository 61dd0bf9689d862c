namespace Drabeno.LocalCore.Purchasing;

/// <summary>Purchase invoice header (tedarikçi belgesi) + satır.</summary>

/// <param name="PurchaseOrderId">Invoice captions PO when set (links AlisFaturasi.purchase_order_id).</param>
public sealed record CreateAlisFaturasiRequest(
    string TedarikciCariId,
    string Tarih,
    string OdemeYontemi,
    List<CreateAlisFaturasiLineRequest> Lines,
    string? BelgeNo = null,
    long IskontoKurus = 0L,
    string? Aciklama = null,
    bool? StokEtkisi = null,
    string? PurchaseOrderId = null);
