/*
 * Immutable record pairing a kind and reason with an amount and a count.
 */
namespace Drabeno.Reporting.Export;

public sealed record IkramReasonExportItem(
    string Kind,
    string Reason,
    long AmountMinor,
    long Count);
