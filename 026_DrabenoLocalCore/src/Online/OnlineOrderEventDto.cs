namespace Drabeno.LocalCore.Online;

/// <summary>
/// Online sipariş olayı; yerel abonelere ve çok kasa bildirimine verilir.
/// </summary>
public sealed record OnlineOrderEventDto(
    string Type,
    string TenantId,
    string BranchId,
    string OrderId,
    string ProviderCode,
    string ProviderOrderId,
    string NormalizedStatus,
    long TotalMinor,
    bool HasUnmappedItems,
    string? ProductId = null,
    string? ProductName = null,
    string? Message = null,
    bool? Available = null);
