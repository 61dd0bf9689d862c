/*
 * Describes one entry in a check timeline. A single shape covers every event kind, so nearly all
 * fields are nullable and stay null when an event has no value for them; the class itself ties no
 * field to Kind.
 */
using System.Collections.Generic;

namespace Drabeno.Sync.Contracts.Payloads;
public sealed class TimelineEventV1
{
    public string? Id { get; set; }
    public string? Kind { get; set; }
    public string? Group { get; set; }
    public string? Tone { get; set; }
    public string? At { get; set; }
    public string? CheckId { get; set; }
    public string? CheckNo { get; set; }
    public string? TableId { get; set; }
    public string? TableName { get; set; }
    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public string? ApproverName { get; set; }
    /// <summary>
    /// Amount, FromAmount, ToAmount and PercentBp are nullable longs, so an event without a value
    /// carries null rather than 0.
    /// </summary>
    public long? Amount { get; set; }
    public long? FromAmount { get; set; }
    public long? ToAmount { get; set; }
    public long? PercentBp { get; set; }
    public long? GuestCount { get; set; }
    public string? Method { get; set; }
    public string? MethodLabel { get; set; }
    public string? Reason { get; set; }
    public string? ReasonCode { get; set; }
    public string? OtherTableId { get; set; }
    public string? OtherTableName { get; set; }
    public string? OtherCheckId { get; set; }
    public string? OtherCheckNo { get; set; }
    public string? OtherUserName { get; set; }
    public string? DocumentNo { get; set; }
    /// <summary>
    /// Unlike the lists on TimelineCheckV1, Items starts as null rather than empty, so readers must
    /// check for null before iterating.
    /// </summary>
    public List<TimelineItemV1>? Items { get; set; }
}
