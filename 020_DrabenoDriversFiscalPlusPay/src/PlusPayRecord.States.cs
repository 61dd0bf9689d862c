/*
 * Defines the states a PlusPay payment leg and a PlusPay record can each be in.
 */
namespace Drabeno.Drivers.Fiscal.PlusPay;

public enum PlusPayLegState
{
    Pending,
    Starting,
    Waiting,
    StartUncertain,
    Success,
    Failed,
}

public enum PlusPayRecordState
{
    Sending,
    OrderCreated,
    Collecting,
    NotSent,
    Completed,
    Declined,
    Abandoned,
    Cancelled,
    Conflict,
}
