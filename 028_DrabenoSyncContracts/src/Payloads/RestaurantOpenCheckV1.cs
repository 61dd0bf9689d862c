/*
 * Describes one open restaurant check and its lines as nested mutable classes shaped for
 * System.Text.Json. The check owns a list of RestaurantOpenCheckLineV1, and only that list links
 * the two types. Counts, totals and line data are stored independently rather than derived from
 * each other.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Drabeno.Sync.Contracts.Payloads;

public sealed class RestaurantOpenCheckV1
{
    public string? CheckId { get; set; }
    public string? CheckNo { get; set; }
    public string? CheckType { get; set; }
    public string? OrderSource { get; set; }
    public string? TableId { get; set; }
    public string? TableName { get; set; }
    public string? HallName { get; set; }
    public string? WaiterUserId { get; set; }
    public string? CustomerName { get; set; }
    public int? GuestCount { get; set; }
    public string? OpenedAt { get; set; }
    public string? FulfillmentStatus { get; set; }
    public string? SettlementStatus { get; set; }
    /// <summary>
    /// GrandTotalMinor, PaidMinor and RemainingMinor are separate values. Nothing here keeps
    /// RemainingMinor equal to GrandTotalMinor minus PaidMinor, as in 5000, 2000 and 3000.
    /// </summary>
    public long? GrandTotalMinor { get; set; }
    public long? PaidMinor { get; set; }
    public long? RemainingMinor { get; set; }
    public int? ItemCount { get; set; }
    public int? PendingKitchenCount { get; set; }
    public string? OldestSentAt { get; set; }
    public string? CheckRequestedAt { get; set; }
    /// <summary>
    /// ItemCount, LinesTruncated and the Lines list are separate fields, so readers cannot assume
    /// the list size matches ItemCount.
    /// </summary>
    public List<RestaurantOpenCheckLineV1>? Lines { get; set; }
    public bool? LinesTruncated { get; set; }
}

public sealed class RestaurantOpenCheckLineV1
{
    public int? LineNo { get; set; }
    public string? CheckLineId { get; set; }
    public string? ProductId { get; set; }
    public string? ProductName { get; set; }
    public long? Quantity { get; set; }
    public long? UnitPriceMinor { get; set; }
    public long? LineTotalMinor { get; set; }
    public string? KitchenStatus { get; set; }
    public string? SentToKitchenAt { get; set; }
    public int? CourseNo { get; set; }
    public string? LineSource { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Modifiers arrive here as a typed list of strings, unlike the raw JsonElement used for sale
    /// line modifiers.
    /// </summary>
    public List<string>? Modifiers { get; set; }
    public string? QrSessionRef { get; set; }
}
