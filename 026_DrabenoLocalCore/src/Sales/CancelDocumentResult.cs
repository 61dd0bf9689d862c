using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Result of cancelling a fiscal document.
///
/// SaleId   — the sale row that absorbed the inverse totals.
/// DocumentNo — the cancelled document's number.
/// GrandTotal — the inverse grand-total.
/// WasAlreadyCreated — true when the cancellation had already been recorded.
/// </summary>
public sealed record CancelDocumentResult(
    string SaleId,
    string DocumentNo,
    MoneyMinor GrandTotal,
    bool WasAlreadyCreated);
