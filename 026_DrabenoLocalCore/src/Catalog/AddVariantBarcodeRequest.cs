/*
 * Request body holding one barcode string for a product variant.
 */
namespace Drabeno.LocalCore.Catalog;

public sealed record AddVariantBarcodeRequest(string Barcode);
