/*
 * String constants for a restaurant check's type and lifecycle status, each equal to its own name.
 * The dispatch code compares lifecycle_status with the literal "Open", which matches
 * BillLifecycleStatus.Open.
 */
namespace Drabeno.LocalCore.Restaurant;

/// <summary>Adisyon türü (restaurant_checks.check_type değerleri).</summary>
public static class CheckType
{
    public const string Table = "Table";
    public const string Delivery = "Delivery";
    public const string Takeaway = "Takeaway";
}

/// <summary>Adisyonun yaşam döngüsü (restaurant_checks.lifecycle_status değerleri).</summary>
public static class BillLifecycleStatus
{
    public const string Open = "Open";
    public const string Closed = "Closed";
    public const string Cancelled = "Cancelled";
}
