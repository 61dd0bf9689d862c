/*
 * Represents one stored e-document row per sale, plus a smaller projection of the sale that
 * e-document decisions need. Time fields stay as raw text, and derived properties interpret them
 * and the numeric app type.
 */
namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// <c>sale_einvoice_documents</c>'un ham satırı; zaman alanları metin, çözümlenmişleri *Utc özelliklerinde.
/// </summary>
public sealed class SaleEInvoiceDocumentRow
{
    public string SaleId { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    /// <summary>
    /// The app type is stored as long and compared with the constants without conversion.
    /// </summary>
    public long AppType { get; set; }
    public string ProfileId { get; set; } = string.Empty;
    public string? Uuid { get; set; }
    public string? InvoiceId { get; set; }
    public string? LocalId { get; set; }
    public string? DestinationAlias { get; set; }
    public string? SendType { get; set; }
    public string? IssueDate { get; set; }
    public string? IssueTime { get; set; }
    /// <summary>
    /// The serialized document body is never null, defaulting to empty text.
    /// </summary>
    public string PayloadJson { get; set; } = string.Empty;
    /// <summary>
    /// The local workflow status, kept apart from VendorStatus reported by the provider.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public long? VendorStatus { get; set; }
    public string? VendorStatusText { get; set; }
    public string? EnvelopeStatus { get; set; }
    public string? EnvelopeText { get; set; }
    public string? ReportNo { get; set; }
    public string? LastMessage { get; set; }
    public string? SentAt { get; set; }
    public string? LastCheckedAt { get; set; }
    public string? CancelledAt { get; set; }
    public string? CancelReason { get; set; }
    /// <summary>
    /// Records which credentials were used for the row.
    /// </summary>
    public string? CredentialFingerprint { get; set; }
    public string? CreatedAt { get; set; }
    public string? UpdatedAt { get; set; }

    /// <summary>Bilinmeyen uygulama tipi e-Arşiv gösterilir (özet ile aynı kural).</summary>
    public string Kind => EInvoiceKinds.FromAppType(AppType) ?? "EARSIV";

    /// <summary>
    /// Unlike Kind, an unknown app type gives false here.
    /// </summary>
    public bool IsEArsiv => AppType == EInvoiceConstants.AppTypeEArsiv;

    /// <summary>Resmî numara ayrıldıysa true.</summary>
    public bool IsNumbered => !string.IsNullOrEmpty(InvoiceId);

    /// <summary>
    /// Parses the raw text through ParseTime on every access, and the text itself is never changed.
    /// </summary>
    public DateTimeOffset? SentAtUtc => EInvoiceSettingsStore.ParseTime(SentAt);
}

/// <summary>e-Belge kararları için satışın kimlik, şube, durum ve toplamı.</summary>
public sealed class SaleForEInvoiceRow
{
    public string Id { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string BranchId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// The total is an integer amount, with no decimal fraction.
    /// </summary>
    public long GrandTotal { get; set; }
}
