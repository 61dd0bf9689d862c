/*
 * Declares the immutable record types that describe table history: one event type with many
 * optional details, a partially declared item type, and a payment part.
 */
using System;
using System.Collections.Generic;

namespace Drabeno.LocalCore.Restaurant;

public static partial class TableHistoryComposer
{
    /// <summary>
    /// Only the first five values are required; every other field defaults to null, so a caller
    /// sets just the details its event kind needs. Record equality compares Items by list
    /// reference, not by the items it contains.
    /// </summary>
    public sealed record HistoryEvent(
        string       Id,
        string       Kind,
        string       Group,
        string       Tone,
        DateTimeOffset At,
        string?      CheckId     = null,
        string?      CheckNo     = null,
        string?      TableId     = null,
        string?      TableName   = null,
        string?      UserId      = null,
        string?      UserName    = null,
        string?      ApproverName = null,
        long?        Amount      = null,
        long?        FromAmount  = null,
        long?        ToAmount    = null,
        long?        PercentBp   = null,
        long?        GuestCount  = null,
        string?      Method      = null,
        string?      MethodLabel = null,
        string?      Reason      = null,
        string?      ReasonCode  = null,
        string?      OtherTableId  = null,
        string?      OtherTableName = null,
        string?      OtherCheckId  = null,
        string?      OtherCheckNo  = null,
        string?      OtherUserName = null,
        string?      DocumentNo    = null,
        IReadOnlyList<HistoryItem>? Items = null
    );

    public sealed partial record HistoryItem;

    /// <summary>
    /// All three values are required, and none of them is nullable.
    /// </summary>
    public sealed record PaymentPart(string Method, string MethodLabel, long Amount);
}
