namespace Drabeno.LocalCore.Online;

/// <summary>
/// Outcome of an items change request. Message is optional detail.
/// </summary>
public sealed record ItemsChangeRequestResult(ItemsChangeRequestOutcome Outcome, string? Message = null);

/// <summary>Kalem miktar değişikliği: ItemId kalemin Hub'daki kimliği, Quantity hedef miktar.</summary>
public sealed record OnlineItemQuantityChange(string ItemId, long Quantity);
