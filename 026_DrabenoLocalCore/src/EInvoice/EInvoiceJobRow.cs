using Dapper;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// <c>einvoice_jobs</c>'un ham satırı.
/// </summary>
/// <remarks>
/// DateTimeOffset ALANI YOK. Zaman alanları metin olarak tutulur, çözümlenmiş hâlleri
/// <see cref="EInvoiceSettingsStore.ParseTime"/> ile okunur.
/// </remarks>
public sealed class EInvoiceJobRow
{
    /// <summary>
    /// These start as empty strings, so a new instance never holds null here.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string SaleId { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;

    public long Attempts { get; set; }

    public long MaxAttempts { get; set; }

    /// <summary>
    /// Time columns stay as raw text. Use the Utc properties for parsed values.
    /// </summary>
    public string? NextAttemptAt { get; set; }

    public string? LastError { get; set; }

    public string? FailureCategory { get; set; }

    public string? ClaimedBy { get; set; }

    public string? ClaimedUntil { get; set; }

    public string? CreatedAt { get; set; }

    /// <summary>
    /// This is parsed again on every read, so it always follows the current text.
    /// </summary>
    public DateTimeOffset? NextAttemptAtUtc => EInvoiceSettingsStore.ParseTime(NextAttemptAt);

    public DateTimeOffset? ClaimedUntilUtc => EInvoiceSettingsStore.ParseTime(ClaimedUntil);
}
