/*
 * Defines plain immutable records for reopening a closed check, one for audit details such as
 * method, reason and source, one for the reopen result, plus an outcome enum.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record ReopenAuditInfo(
    string Method,
    string? ReasonCode,
    string? Reason,
    string? ReturnId,
    string? FiscalCancelDocumentNo,
    string? Source);

public sealed record SaleReversalReopenResult(
    string CheckId,
    string CheckNo,
    bool TableDetached,
    long KeptExternalPaidMinor);

/// <summary>Kapalı adisyonu yeniden açma denemesinin sonucu.</summary>
internal enum ReopenApplyOutcome
{
    AlreadyOpen,
    Reopened,
    TableOccupied,
}
