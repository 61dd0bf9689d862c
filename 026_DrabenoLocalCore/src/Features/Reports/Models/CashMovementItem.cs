namespace Drabeno.LocalCore.Features.Reports.Models;

/// <summary>
/// İtemli kasa hareketi satırı (kasa defteri tablosu için).
/// </summary>
public sealed record CashMovementItem(
    string MovementId,
    DateTimeOffset OccurredAtUtc,
    string MovementTypeCode,
    string MovementTypeName,
    string Description,
    long AmountMinor,
    string Direction,
    string PaymentTypeCode,
    string PaymentTypeName,
    string CashierId,
    string CashierName,
    string ShiftId,
    string ReferenceType,
    string ReferenceId);
