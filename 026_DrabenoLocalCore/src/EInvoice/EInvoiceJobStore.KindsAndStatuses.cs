/*
 * E-invoice job kinds are upper case while job statuses are Pascal case. Match each set's casing
 * exactly.
 */
namespace Drabeno.LocalCore.EInvoice;

public static class EInvoiceJobKind
{
    public const string Issue = "ISSUE";
    public const string Status = "STATUS";
    public const string Cancel = "CANCEL";
}

public static class EInvoiceJobStatus
{
    public const string Pending = "Pending";
    public const string Sending = "Sending";
    public const string Done = "Done";
    public const string Rejected = "Rejected";
    public const string Dead = "Dead";
}
