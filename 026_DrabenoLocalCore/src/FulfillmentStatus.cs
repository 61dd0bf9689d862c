/*
 * String constants for the fulfillment status column; they are stored and compared as exact text,
 * so spelling and case must match existing rows.
 */
namespace Drabeno.LocalCore;

/// <summary>Adisyonun hazırlık/teslim durumu (restaurant_checks.fulfillment_status değerleri).</summary>
public static class FulfillmentStatus
{
    public const string New = "New";
    public const string Preparing = "Preparing";
    public const string Ready = "Ready";
    public const string ReadyForPickup = "ReadyForPickup";
    public const string OutForDelivery = "OutForDelivery";
    public const string Delivered = "Delivered";
    public const string Completed = "Completed";
    public const string Cancelled = "Cancelled";
    public const string DeliveryFailed = "DeliveryFailed";
}
