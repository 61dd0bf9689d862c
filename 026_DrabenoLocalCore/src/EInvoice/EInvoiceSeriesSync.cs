/*
 * Outcomes of an e-invoice series sync and the named states of a series. Idle has no outcome twin,
 * and Invalid has no state twin.
 */
namespace Drabeno.LocalCore.EInvoice;

public enum EInvoiceSeriesSyncKind { Ok, Unreachable, Invalid, NeedsAdoption, Conflict }

public static class EInvoiceSeriesStates
{
    public const string Idle = "Idle";
    public const string Ok = "Ok";
    public const string NeedsAdoption = "NeedsAdoption";
    public const string Conflict = "Conflict";
    public const string Unreachable = "Unreachable";
}
