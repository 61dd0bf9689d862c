using System.Collections.Generic;

namespace Drabeno.InposSidecar;

/// <summary>Один платёж продажи.</summary>
public sealed record SalePaymentDto(int Type, long AmountMinor, uint Acquirer, uint Issuer);

/// <summary>
/// Продажа без детальных скидок/надбавок по позициям.
/// </summary>
/// <param name="Items">Позиции как есть, суммы в минимальных единицах.</param>
/// <param name="TotalDiscountMinor">
/// Общая скидка на чек в минимальных единицах (0 = без скидки).
/// </param>
/// <param name="Payments">Платежи продажи.</param>
/// <param name="SaleTimeoutMs">
/// Верхний таймаут всей продажи, `0` = не задан.
/// </param>
/// <param name="StepTimeoutMs">
/// `0` = не задан.
/// </param>
public sealed record SaleExecuteRequest(
    IReadOnlyList<SaleItemDto> Items,
    long TotalDiscountMinor,
    IReadOnlyList<SalePaymentDto> Payments,
    uint SaleTimeoutMs,
    uint StepTimeoutMs);
