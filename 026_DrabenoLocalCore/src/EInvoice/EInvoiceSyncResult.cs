namespace Drabeno.LocalCore.EInvoice
{
    public sealed record EInvoiceSeriesSyncResult(
        EInvoiceSeriesSyncKind Kind,
        long LocalBefore,
        long? VendorLast,
        long LocalAfter,
        string? Message)
    {
        public bool Ok => Kind == EInvoiceSeriesSyncKind.Ok;

        /// <summary>
        /// Only conflict and adoption block; Unreachable and Invalid are neither Ok nor blocked.
        /// </summary>
        public bool IsBlocked =>
            Kind == EInvoiceSeriesSyncKind.Conflict
            || Kind == EInvoiceSeriesSyncKind.NeedsAdoption;
    }
}
