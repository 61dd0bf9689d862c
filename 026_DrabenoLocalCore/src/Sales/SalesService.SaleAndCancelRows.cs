/*
 * Declares private, immutable positional records nested in SalesService that hold flat row values
 * for existing sales, customers, recipe components, sales and sale lines being cancelled, original
 * stock movements and open fiscal documents; they carry data only and have no logic of their own.
 */
namespace Drabeno.LocalCore.Sales;

public sealed partial class SalesService : ISaleFinalizer
{
    private sealed partial record ExistingSaleRow(
        string id,
        string tenant_id,
        string branch_id,
        string terminal_id,
        string document_no,
        long grand_total,
        long subtotal_net,
        long total_vat,
        long total_discount,
        string fiscal_status,
        long? queue_no);

    /// <summary>
    /// The activity flag is held as a long rather than a bool, and the credit limit is nullable, so
    /// readers of this row must allow for a missing value.
    /// </summary>
    private sealed record CustomerRow(string id, long is_active, long? credit_limit_kurus);

    /// <summary>
    /// Pairs a product with one component product, giving that component's quantity, name, unit and
    /// its own activity flag.
    /// </summary>
    private sealed record RecipeComponentRow(
        string product_id,
        string component_product_id,
        long quantity,
        string component_name,
        string component_unit,
        long component_is_active);

    private sealed record SaleForCancelRow(
        string id,
        string tenant_id,
        string branch_id,
        string terminal_id,
        string status,
        string fiscal_status);

    private sealed record SaleLineForCancelRow(string id, long line_no, string product_id);

    /// <summary>
    /// Quantity is a whole number, with its unit carried separately as text.
    /// </summary>
    private sealed record OriginalMovementRow(
        string id,
        string warehouse_id,
        string product_id,
        string variant_id,
        long quantity,
        string unit);

    private sealed partial record OpenFiscalDocumentRow(string Code, string DeviceProfileId);
}
