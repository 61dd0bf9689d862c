using System.Collections.Generic;

namespace Drabeno.LocalCore.DataManagement;

/// <summary>
/// Outcome of purging completed sales. Both helpers run inside one transaction: either both
/// counts come back or neither does (the whole transaction rolls back).
/// </summary>
/// <param name="DeletedSaleCount">Sale headers removed (collection days are purged separately; collection
/// does not depend on the sales still being there).</param>
/// <param name="DeletedReturnCount">Return rows removed (return items cascade). Return days are not touched.</param>
public sealed record SalesPurgeResult(long DeletedSaleCount, long DeletedReturnCount);

/// <summary>
/// One product skipped by the products purge because it still has sales history. It could not be
/// archived straight away — its weight has to stay decodable for as long as the sheets that can
/// still be produced show it, which is the retention window. Once that has passed the product is
/// known to appear on no sheet at all, and a later purge removes it.
/// </summary>
/// <param name="Id">The product id.</param>
/// <param name="Name">Product name.</param>
/// <param name="Barcode">Product barcode — the weight codes carry only a truncated id, so the barcode is
/// what identifies a product the head office recognises.</param>
public sealed record SkippedProduct(string Id, string Name, string Barcode);

/// <summary>
/// Outcome of purging archived products. Archiving hides a product from the Package Designer but keeps
/// it in the table, so the sync pushes the change to the office — which removes the product again once
/// that notice's own retention window has passed.
/// </summary>
/// <param name="DeletedCount">How many products were archived. The name says deleted because that is the
/// word the operator used — the product stops being selectable, it is not erased from the database.</param>
/// <param name="SkippedProducts">Products that could not be archived because they appear on printed sheets or on
/// weighing transaction history. Empty when everything was archived. Each list keeps its own retention
/// window, so a block may not clear until several windows have passed.</param>
public sealed record ProductsPurgeResult(long DeletedCount, IReadOnlyList<SkippedProduct> SkippedProducts);

/// <summary>
/// One product shown by the operator picker, along with how many sale lines cite it. The count is the
/// practical "is this product in active use" signal: the archive helpers skip products with sales
/// history, and the picker surfaces the number so the operator can decide whether archiving is wise
/// or whether the product should remain selectable.
/// </summary>
/// <param name="Id">The product id.</param>
/// <param name="Name">Product name.</param>
/// <param name="Barcode">Product barcode (empty string when unset). Shown for operator identification
/// because some shops carry several SKUs with the same name.</param>
/// <param name="SaleLineCount">Total <c>sales_items</c> rows that reference this product. Zero means the
/// product has no completed-sale history on this device.</param>
public sealed record ProductWithSalesHistory(string Id, string Name, string Barcode, long SaleLineCount);

/// <summary>
/// Outcome of a factory reset.
/// </summary>
/// <param name="Success">Whether the reset completed.</param>
public sealed record FactoryResetResult(bool Success);
