/*
 * Records describing which item-line columns a receipt shows, and titled custom sections with a
 * position.
 */
namespace Drabeno.LocalCore.Receipts;

public sealed record ReceiptLineColumnsDto(bool Name, bool Qty, bool Unit, bool Price, bool Vat, bool Total);

public sealed record ReceiptCustomSectionDto(string Title, string Body, string Position);
