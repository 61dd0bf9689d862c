namespace Drabeno.LocalCore.Warehouses;

/// <summary>Satın alma siparişi durum geçişinin sonucu.</summary>
public sealed record PurchaseOrderTransition(string Id, string Status, long Version);
