namespace Drabeno.LocalCore.Printing;

/// <summary>
/// Tam baskı işi kaydı.
/// </summary>
public sealed record PrintJobRow(
    string Id,
    string? TenantId, string? BranchId, string? TerminalId, string? PrinterId, string? SaleId, string? DocumentId,
    string? ReceiptType, string? PrintPurpose, string? PayloadJson, string Status,
    long AttemptCount, long MaxAttempts, string? PayloadHash, long IsReprintValue,
    string? RequestedByUserId, string? LastError,
    string CreatedAt, string? FirstAttemptAt, string? LastAttemptAt, string? CompletedAt,
    string? UiLocale = null);

/// <summary>Baskı işi liste özeti.</summary>
public sealed record PrintJobSummary(
    string Id,
    string PrinterId, string? SaleId, string? ReceiptType, string Status,
    long AttemptCount, long MaxAttempts, string? LastError,
    bool? PhysicallyConfirmed,
    string CreatedAt);
