/*
 * Defines the string codes for courier deliveries: source types, delivery and collection owners,
 * delivery statuses and payment methods. Each set has an IsValid check. Delivery statuses also
 * carry a transition table that decides which status changes are allowed. The file also holds the
 * request records for upserting a courier and toggling dispatch.
 */
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Courier;

public static class CourierSourceTypes
{
    public const string RestaurantCheck = "RestaurantCheck";
    public const string RetailPackage = "RetailPackage";
    public const string OnlineOrder = "OnlineOrder";

    public static readonly string[] All = [RestaurantCheck, RetailPackage, OnlineOrder];

    /// <summary>
    /// Matching is exact and case-sensitive, so "restaurantcheck" fails; null is rejected before
    /// the lookup.
    /// </summary>
    public static bool IsValid(string? v) => v is not null && Array.IndexOf(All, v) >= 0;
}

public static class DeliveryOwners
{
    public const string Store = "STORE";
    public const string Platform = "PLATFORM";
    public const string ThirdParty = "THIRD_PARTY";

    public static readonly string[] All = [Store, Platform, ThirdParty];

    public static bool IsValid(string? v) => v is not null && Array.IndexOf(All, v) >= 0;
}

/// <summary>
/// STORE and PLATFORM share their values with DeliveryOwners, while COURIER and NONE exist only
/// here.
/// </summary>
public static class CollectionOwners
{
    public const string Store = "STORE";
    public const string Platform = "PLATFORM";
    public const string Courier = "COURIER";
    public const string None = "NONE";

    public static readonly string[] All = [Store, Platform, Courier, None];

    public static bool IsValid(string? v) => v is not null && Array.IndexOf(All, v) >= 0;
}

public static class DeliveryStatuses
{
    public const string Assigned = "Assigned";
    public const string Out = "Out";
    public const string Delivered = "Delivered";
    public const string Failed = "Failed";
    public const string Returned = "Returned";
    public const string Cancelled = "Cancelled";

    /// <summary>
    /// Failed, Returned and Cancelled lie outside Active.
    /// </summary>
    public static readonly string[] Active = [Assigned, Out, Delivered];

    /// <summary>
    /// Example: Out may move to Delivered, Failed or Cancelled, and Failed only to Returned; the
    /// empty lists make Delivered, Returned and Cancelled final.
    /// </summary>
    private static readonly Dictionary<string, string[]> Transitions = new(StringComparer.Ordinal)
    {
        [Assigned] = [Out, Cancelled],
        [Out] = [Delivered, Failed, Cancelled],
        [Failed] = [Returned],
        [Delivered] = [],
        [Returned] = [],
        [Cancelled] = [],
    };

    /// <summary>
    /// An unknown from status returns false, and so does a move to the same status, since no list
    /// holds its own key.
    /// </summary>
    public static bool CanTransition(string from, string to) =>
        Transitions.TryGetValue(from, out var next) && Array.IndexOf(next, to) >= 0;

    /// <summary>
    /// All six table keys count as valid, not just the Active ones.
    /// </summary>
    public static bool IsValid(string? v) => v is not null && Transitions.ContainsKey(v);
}

public static class CourierPaymentMethods
{
    public const string Cash = "CASH";
    public const string Card = "CARD";
    public const string Prepaid = "PREPAID";

    /// <summary>
    /// Null fails every constant pattern.
    /// </summary>
    public static bool IsValid(string? v) => v is Cash or Card or Prepaid;
}

public sealed record UpsertCourierRequest(
    string Name,
    string? Phone,
    string? UserId,
    string? EmployeeId,
    string? BranchId,
    string? Kind = null,
    string? CompanyCode = null);

public sealed record UpdateCourierSettingsRequest(bool DispatchEnabled);
