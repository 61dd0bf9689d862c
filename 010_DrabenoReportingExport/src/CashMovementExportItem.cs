/*
 * Immutable export row for one cash movement, with its amount held as a long integer.
 */
namespace Drabeno.Reporting.Export;

public sealed record CashMovementExportItem(
    string MovementId,
    DateTimeOffset OccurredAtUtc,
    string MovementTypeName,
    string Description,
    long AmountMinor,
    string Direction,
    string PaymentTypeName,
    string CashierName,
    string ReferenceType,
    string ReferenceId);
