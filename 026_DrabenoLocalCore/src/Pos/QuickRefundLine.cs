/*
 * Immutable record of one refund line, linking sale, line, product and variant identifiers with
 * quantity and prices.
 */
namespace Drabeno.LocalCore.Pos;

internal sealed record QuickRefundLine(
	string SaleId,
	string SaleLineId,
	string ProductId,
	string VariantId,
	long Quantity,
	long UnitPrice,
	long AmountMinor
);
