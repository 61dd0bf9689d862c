/*
 * Reports the outcome of an operator decision: fiscal status, optional receipt number, an
 * already-applied flag and a message.
 */
namespace Drabeno.LocalCore.Sales;

public sealed record FiscalOperatorDecisionResponse(
    string SaleId,
    string Decision,
    string FiscalStatus,
    string? FiscalReceiptNo,
    bool AlreadyApplied,
    string Message);
