namespace Drabeno.LocalCore.EInvoice
{
    /// <summary>
    /// The numbers are explicit and not in declaration order, so renumbering a member changes what
    /// existing values mean.
    /// </summary>
    public enum EInvoiceSeriesSyncKind
    {
        Ok = 0,
        FirstRunNeedsAdoption = 3,
        AmbiguousConflict = 4,
        DryRun = 1,
        VendorReadFailed = 2
    }

    public sealed record EInvoiceSeriesSyncResult(
        EInvoiceSeriesSyncKind Kind,
        long LocalBefore,
        long? VendorLast,
        long LocalAfter,
        string Message)
    {
        public bool Ok => Kind == EInvoiceSeriesSyncKind.Ok;

        /// <summary>
        /// Only conflict and first-run adoption block; DryRun and VendorReadFailed are neither Ok
        /// nor blocked.
        /// </summary>
        public bool IsBlocked =>
            Kind == EInvoiceSeriesSyncKind.AmbiguousConflict
            || Kind == EInvoiceSeriesSyncKind.FirstRunNeedsAdoption;
    }
}
