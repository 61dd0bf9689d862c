namespace Drabeno.LocalCore.Warehouses;

/// <summary>Satın alma siparişi oluşturma sonucu; tekrar isteğinde Duplicate true döner.</summary>
public sealed record PurchaseOrderCreated(string Id, string DocumentNo, string Status, bool Duplicate, long Version);
