namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>
/// Convergence decision for a durable sale the machine cannot restart (CRASHED /
/// INTERRUPTED). <paramref name="Receipt"/> is null unless the state resolved to
/// a real receipt; <paramref name="Explanation"/> is the operator-facing reason
/// (for example the cash-payment manual reconciliation requirement).
/// </summary>
public sealed record RecoveryOutcome(FiscalSaleState ResolvedState, FiscalReceipt? Receipt, string Explanation);
