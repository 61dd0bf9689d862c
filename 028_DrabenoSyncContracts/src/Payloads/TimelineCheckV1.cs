/*
 * Holds the header of one restaurant check timeline: identity, table and staff names, totals,
 * linked sale and fiscal data, merge and supplement links, and a counter for each kind of event.
 * It is filled in from outside and has no behavior.
 */
using System.Collections.Generic;

namespace Drabeno.Sync.Contracts.Payloads;
public sealed class TimelineCheckV1
{
    public string? CheckId { get; set; }
    public string? CheckNo { get; set; }
    public string? CheckType { get; set; }
    public string? Status { get; set; }
    public string? SettlementStatus { get; set; }
    public string? TableId { get; set; }
    public string? TableName { get; set; }
    public string? HallName { get; set; }
    public string? OpenedAt { get; set; }
    public string? ClosedAt { get; set; }
    /// <summary>
    /// DurationMinutes is nullable, but the totals and counters below are plain longs that default
    /// to 0, so a missing total cannot be told apart from a real zero.
    /// </summary>
    public long? DurationMinutes { get; set; }
    public long GuestCount { get; set; }
    public string? WaiterName { get; set; }
    public string? OpenedByName { get; set; }
    public string? ClosedByName { get; set; }
    public long GrandTotal { get; set; }
    public long DiscountTotal { get; set; }
    public long IkramTotal { get; set; }
    public long TipAmount { get; set; }
    public string? SaleId { get; set; }
    public string? DocumentNo { get; set; }
    public string? FiscalReceiptNo { get; set; }
    public string? SaleStatus { get; set; }
    public string? FiscalStatus { get; set; }
    public long RefundedTotal { get; set; }
    public string? MergedIntoCheckId { get; set; }
    public string? MergedIntoCheckNo { get; set; }
    public string? SupplementOfCheckId { get; set; }
    public string? SupplementOfCheckNo { get; set; }
    public string? BusinessDate { get; set; }
    public string? CancelReason { get; set; }
    public long VoidCount { get; set; }
    public long VoidTotal { get; set; }
    public long IkramCount { get; set; }
    public long DiscountCount { get; set; }
    public long PriceChangeCount { get; set; }
    public long TransferCount { get; set; }
    public long MergeCount { get; set; }
    public long ItemsMovedCount { get; set; }
    public long ReopenCount { get; set; }
    public long RefundCount { get; set; }
    /// <summary>
    /// Both lists start empty, so a new instance never holds null here and callers can add to them
    /// without a null check.
    /// </summary>
    public List<string> TablePath { get; set; } = new();
    public List<TimelinePaymentV1> Payments { get; set; } = new();
}
