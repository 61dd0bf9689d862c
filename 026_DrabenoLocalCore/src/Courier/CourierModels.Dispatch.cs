/*
 * Holds the string codes for courier work. These include dispatch event types, the commands and
 * identity values of the external courier feed, operations requested on a job, and two separate
 * sets of settlement statuses. It also defines the outcomes of applying an external update. The
 * values are plain strings, so they must match exactly, casing included. Some literals repeat
 * across classes: "CANCEL" is both an external command and an operation, and "FAILED" and
 * "CANCELLED" appear as both event types and settlement statuses.
 */
namespace Drabeno.LocalCore.Courier;

/// <summary>
/// Past-tense codes for what happened to a dispatch, including payment, settlement and correction
/// steps.
/// </summary>
public static class CourierDispatchEventTypes
{
    public const string Assigned = "ASSIGNED";
    public const string Reassigned = "REASSIGNED";
    public const string Departed = "DEPARTED";
    public const string Delivered = "DELIVERED";
    public const string Failed = "FAILED";
    public const string Returned = "RETURNED";
    public const string Cancelled = "CANCELLED";
    public const string PaymentMethodChanged = "PAYMENT_METHOD_CHANGED";
    public const string CashCollected = "CASH_COLLECTED";
    public const string CardCollected = "CARD_COLLECTED";
    public const string SettlementStarted = "SETTLEMENT_STARTED";
    public const string SettlementCompleted = "SETTLEMENT_COMPLETED";
    public const string Adjustment = "ADJUSTMENT";
    public const string Reversal = "REVERSAL";
}

public static class CourierExternalCommands
{
    public const string Create = "CREATE";
    public const string Cancel = "CANCEL";
}

/// <summary>
/// Fixed identity values for the courier feed: provider code, schema name and the POS event type.
/// </summary>
public static class CourierExternalFeed
{
    public const string ProviderCode = "drabeno-courier";
    public const string Schema = "drabeno.hub.courier.v1";
    public const string PosEventType = "courier.job.updated";
}

/// <summary>
/// Imperative codes for actions on a courier job. Several pair with an event type above, such as
/// DEPART and DEPARTED, while others such as ADVANCE or WRITEOFF have no matching event code.
/// </summary>
public static class CourierOperations
{
    public const string Dispatch = "DISPATCH";
    public const string Reassign = "REASSIGN";
    public const string Depart = "DEPART";
    public const string Deliver = "DELIVER";
    public const string Fail = "FAIL";
    public const string Return = "RETURN";
    public const string Cancel = "CANCEL";
    public const string Collect = "COLLECT";
    public const string Advance = "ADVANCE";
    public const string AdvanceReturn = "ADVANCE_RETURN";
    public const string Adjust = "ADJUST";
    public const string WriteOff = "WRITEOFF";
    public const string Reverse = "REVERSE";
    public const string ShortagePayment = "SHORTAGE_PAYMENT";
}

/// <summary>
/// Upper-case settlement statuses, which differ in casing from SettlementStatuses below.
/// </summary>
public static class CourierSettlementStatuses
{
    public const string Open = "OPEN";
    public const string Partial = "PARTIAL";
    public const string Closed = "CLOSED";
    public const string Cancelled = "CANCELLED";
}

public enum ExternalApplyOutcome { Applied, Stale, UnknownJob }

/// <summary>
/// Pascal-case settlement statuses, so "Partial" here does not equal "PARTIAL" in
/// CourierSettlementStatuses.
/// </summary>
public static class SettlementStatuses
{
    public const string None = "None";
    public const string Unsettled = "Unsettled";
    public const string Partial = "Partial";
    public const string Settled = "Settled";
}
