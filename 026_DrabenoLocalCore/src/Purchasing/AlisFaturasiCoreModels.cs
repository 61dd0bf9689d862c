/*
 * Defines the result record and plain row classes for purchase invoices. AlisFaturasiCoreResult
 * has static factories for each outcome, and Success depends only on Code. Every failure factory
 * zeroes the three amounts and records the caller's message and code. The row classes are mutable
 * property bags. Their required strings default to string.Empty, optional values are nullable, and
 * amounts are held as long whole numbers.
 */
namespace Drabeno.LocalCore.Purchasing
{
    internal sealed record AlisFaturasiCoreResult(
        string Code,
        string Message,
        bool NotFound,
        bool IsConflict,
        bool Duplicate,
        long MatrahKurus,
        long KdvKurus,
        long ToplamKurus)
    {
        /// <summary>
        /// Success compares Code only, so a failure factory called with code "OK" would report
        /// success even though NotFound or IsConflict is set.
        /// </summary>
        public bool Success => Code == "OK";

        /// <summary>
        /// This is the only factory that carries amounts or Duplicate, and it leaves Message null
        /// even though the parameter is declared non-nullable.
        /// </summary>
        public static AlisFaturasiCoreResult Ok(bool duplicate, long matrah, long kdv, long toplam) =>
            new("OK", null, false, false, duplicate, matrah, kdv, toplam);

        /// <summary>
        /// Invalid leaves NotFound and IsConflict false, which is what tells it apart from Missing
        /// and Conflict when the caller-chosen codes overlap.
        /// </summary>
        public static AlisFaturasiCoreResult Invalid(string message, string code) =>
            new(code, message, false, false, false, 0, 0, 0);

        /// <summary>
        /// Missing differs from Invalid only by setting NotFound.
        /// </summary>
        public static AlisFaturasiCoreResult Missing(string message, string code) =>
            new(code, message, true, false, false, 0, 0, 0);

        /// <summary>
        /// Conflict differs from Invalid only by setting IsConflict.
        /// </summary>
        public static AlisFaturasiCoreResult Conflict(string message, string code) =>
            new(code, message, false, true, false, 0, 0, 0);
    }

    internal sealed class AlisFaturasiListRow
    {
        public string Id { get; set; } = string.Empty;

        public string Tarih { get; set; } = string.Empty;

        public string TedarikciCariId { get; set; } = string.Empty;

        public string? TedarikciUnvan { get; set; }

        public string? BelgeNo { get; set; }

        public long MatrahKurus { get; set; }

        public long KdvKurus { get; set; }

        public long IskontoKurus { get; set; }

        public long ToplamKurus { get; set; }

        public string OdemeYontemi { get; set; } = string.Empty;

        public string? Aciklama { get; set; }

        public bool IsActive { get; set; }

        public long RowVersion { get; set; }

        public string? PurchaseOrderId { get; set; }

        public long StoksuzSatirSayisi { get; set; }
    }

    internal sealed class AlisFaturasiSatirRow
    {
        public string Id { get; set; } = string.Empty;

        public int LineNo { get; set; }

        public string ProductId { get; set; } = string.Empty;

        public string ProductName { get; set; } = string.Empty;

        public string? VariantId { get; set; }

        public long Miktar { get; set; }

        public string Birim { get; set; } = string.Empty;

        public long BirimMaliyetKurus { get; set; }

        public int KdvOraniBp { get; set; }

        public long SatirMatrahKurus { get; set; }

        public long SatirKdvKurus { get; set; }

        public long SatirTutarKurus { get; set; }

        /// <summary>
        /// A line that never assigns StokIslendi counts as stock-processed, because the default is
        /// true rather than false.
        /// </summary>
        public bool StokIslendi { get; set; } = true;

        public string? PurchaseOrderLineId { get; set; }
    }

    internal sealed class AlisFaturasiIptalRow
    {
        public string Id { get; set; } = string.Empty;

        public string TedarikciCariId { get; set; } = string.Empty;

        public long ToplamKurus { get; set; }

        public string OdemeYontemi { get; set; } = string.Empty;

        public bool IsActive { get; set; }

        public long RowVersion { get; set; }
    }

    internal sealed class AlisFaturasiSupplierRow
    {
        public string Tip { get; set; } = string.Empty;

        /// <summary>
        /// The active flag is read here as a long, unlike the bool IsActive on the other rows.
        /// </summary>
        public long IsActiveValue { get; set; }
    }

    internal sealed class SonStokGirisiRow
    {
        public string MovementId { get; set; } = string.Empty;

        public string ProductId { get; set; } = string.Empty;

        public string? ProductName { get; set; }

        public long Quantity { get; set; }

        public string? Unit { get; set; }

        public string? DocumentType { get; set; }

        public string? DocumentId { get; set; }

        public string? SupplierId { get; set; }

        public string? Note { get; set; }

        public string OccurredAt { get; set; } = string.Empty;

        public bool OdemeYazildi { get; set; }
    }
}
