/*
 * Holds an operator's decision for a sale's fiscal step as plain text, with an optional receipt
 * number and note.
 */
namespace Drabeno.LocalCore.Sales;

public sealed record FiscalOperatorDecisionRequest(string Decision, string? ReceiptNo, string? Note);
