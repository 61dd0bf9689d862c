/*
 * Holds one series' local and vendor last numbers, plus its sync, adoption and conflict
 * timestamps.
 */
namespace Drabeno.LocalCore.EInvoice
{
    internal sealed class EInvoiceSeriesRow
    {
        public long LastSeq { get; set; }
        public string? SyncedAt { get; set; }
        public long? VendorLast { get; set; }
        public string? AdoptedAt { get; set; }
        public string? ConflictAt { get; set; }
        public long? ConflictVendorLast { get; set; }

        /// <summary>
        /// For example, LastSeq 0 with VendorLast 57 gives true, while a null VendorLast gives
        /// false.
        /// </summary>
        public bool NeedsAdoption =>
            LastSeq == 0 && VendorLast is { } v && v > 0;

        public bool HasConflict => ConflictAt is not null;
    }
}
