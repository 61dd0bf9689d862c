namespace Drabeno.LocalCore.Online;

/// <summary>Request to cancel an online order.</summary>
public sealed record CancelOnlineOrderRequest(string ReasonCode);

/// <summary>Request to change item quantities of an online order.</summary>
public sealed record ChangeOnlineOrderItemsRequest(IReadOnlyList<OnlineItemQuantityChange> Items, string ClientRequestId, string? ReasonCode = null);

/// <summary>Request to update online order status.</summary>
public sealed record UpdateOnlineOrderStatusRequest(string Status);

/// <summary>Request to set online store status.</summary>
public sealed record SetOnlineStoreStatusRequest(string ProviderCode, string Status, int? PauseMinutes, string? BrandId = null);

/// <summary>Request to set online busy extra minutes.</summary>
public sealed record SetOnlineBusyRequest(string ProviderCode, int ExtraMinutes, int? DurationMinutes, string? BrandId = null);

/// <summary>Request to set default online prep minutes.</summary>
public sealed record SetOnlinePrepDefaultRequest(string ProviderCode, int Minutes, string? BrandId = null);

/// <summary>Request to set the POS-absent rule.</summary>
public sealed record SetOnlinePosAbsentRuleRequest(string ProviderCode, int? Minutes, string? BrandId = null);

/// <summary>Request to toggle close-on-end-of-day.</summary>
public sealed record SetOnlineCloseOnEndOfDayRequest(string ProviderCode, bool Enabled);
