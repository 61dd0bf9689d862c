namespace Drabeno.LocalCore.Online;

/// <summary>
/// Normalize durum makinesi. Geçersiz / geriye dönük geçişler reddedilir; iptal/red
/// terminal olmayan her aşamadan yapılabilir, terminaller kapalıdır.
/// </summary>
public static class OnlineOrderStateMachine
{
    // aynı aşamadaki durumlar (READY / READY_FOR_PICKUP gibi) aynı sıraya sahip
    private static readonly IReadOnlyDictionary<string, int> Rank = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        ["RECEIVED"] = 0, ["AWAITING_ACCEPTANCE"] = 1, ["ACCEPTED"] = 2,
        ["PREPARING"] = 3, ["READY"] = 4, ["READY_FOR_PICKUP"] = 4,
        ["COURIER_ASSIGNED"] = 5, ["PICKED_UP"] = 6,
        ["DELIVERED"] = 7, ["COMPLETED"] = 7,
        ["REJECTED"] = 8, ["CANCELLED"] = 8, ["DELIVERY_FAILED"] = 8,
    };

    /// <summary>
    /// Equal ranks block moves between same-stage states. For example, PREPARING(3)→READY(4) is
    /// allowed, but READY→READY_FOR_PICKUP (4→4) and READY→PREPARING are refused.
    /// </summary>
    public static bool CanTransition(string current, string target)
    {
        // An unknown target is refused here. An unknown current status is refused at the rank
        // lookup below.
        if (!OnlineOrderStatus.All.Contains(target)) return false;
        if (current == target) return false;                  // aynı duruma geçiş → no-op
        // The terminal check runs before the cancel shortcut, so a terminal order can never be
        // cancelled again.
        if (OnlineOrderStatus.Terminal.Contains(current)) return false; // terminaller her zaman kapalı
        if (!Rank.TryGetValue(current, out var from) || !Rank.TryGetValue(target, out var to)) return false;
        // Cancellation statuses skip the forward-only rule and are allowed from any ranked,
        // non-terminal status.
        if (target is "REJECTED" or "CANCELLED" or "DELIVERY_FAILED") return true; // herhangi aşamadan iptal
        return to > from;                                      // asla geriye dönme
    }

    /// <summary>ACCEPTED ile PICKED_UP arasındaki aşamalar.</summary>
    public static bool IsAcceptedStage(string status)
        => Rank.TryGetValue(status, out var r) && r >= Rank["ACCEPTED"] && r <= Rank["PICKED_UP"];

    /// <summary>Normalized durum → FulfillmentStatus karşılığı.
    /// AWAITING_ACCEPTANCE ve REJECTED gibi durumlar fulfillment'a dokunmaz (null).</summary>
    public static string? ToFulfillmentStatus(string normalizedStatus) => normalizedStatus switch
    {
        "ACCEPTED" => nameof(FulfillmentStatus.New),
        "PREPARING" => nameof(FulfillmentStatus.Preparing),
        "READY" => nameof(FulfillmentStatus.Ready),
        "READY_FOR_PICKUP" => nameof(FulfillmentStatus.ReadyForPickup),
        "COURIER_ASSIGNED" => nameof(FulfillmentStatus.Preparing),
        "PICKED_UP" => nameof(FulfillmentStatus.OutForDelivery),
        "DELIVERED" => nameof(FulfillmentStatus.Delivered),
        "COMPLETED" => nameof(FulfillmentStatus.Completed),
        "CANCELLED" => nameof(FulfillmentStatus.Cancelled),
        "DELIVERY_FAILED" => nameof(FulfillmentStatus.DeliveryFailed),
        _ => null,
    };
}
