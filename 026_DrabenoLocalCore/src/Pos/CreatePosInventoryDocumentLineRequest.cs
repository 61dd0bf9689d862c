/*
 * Carries one product line of a POS inventory document, with optional sale and variant links.
 */
namespace Drabeno.LocalCore.Pos;

public sealed record CreatePosInventoryDocumentLineRequest(
    string ProductId,
    long Quantity,
    string? SaleId = null,
    string? SaleLineId = null,
    string? VariantId = null);
