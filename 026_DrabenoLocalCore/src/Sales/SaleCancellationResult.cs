namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Result of a <see cref="ISaleService.CancelSaleAsync"/> call.
/// </summary>
public sealed record SaleCancellationResult(
    string SaleId,
    string Status,
    bool WasAlreadyCancelled);
