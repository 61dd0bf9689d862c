namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Cashier choice after a fiscal print/reset/verify failure. Method: ReceiptConfirmed | ExternalCompleted | ManagerOverride.
/// </summary>
public sealed record FiscalAlternativeCompletionRequest(string Method);
