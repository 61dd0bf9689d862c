/*
 * Declares the row records for a restaurant check's pending lines, print header, totals, closing
 * lines and line modifiers.
 */
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Diagnostics;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Security;
using Drabeno.LocalCore.Sales;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    private sealed partial record PendingLineRow
    {
        /// <summary>
        /// "printer" picks the product's printer and "inherit" the category's, each only if that
        /// level is eligible; any other mode yields null. E.g. "inherit" with
        /// category_printer_eligible false gives null even when category_printer_id is set.
        /// </summary>
        public string? printer_id => mode switch
        {
            "printer" => product_printer_eligible ? product_printer_id : null,
            "inherit" => category_printer_eligible ? category_printer_id : null,
            _ => null
        };
        public bool product_printer_eligible { get; init; }
        public bool category_printer_eligible { get; init; }
    }

    private sealed record CheckPrintInfoRow(
        string? check_no,
        string? check_type,
        string? table_name,
        string cashier_name,
        string terminal_name);

    private sealed record TotalsRow(long subtotal_net, long tax_total, long grand_total);

    private sealed record CloseLineRow(
        string id,
        string product_id,
        long quantity,
        long unit_price,
        string? note,
        string tax_mode,
        string product_name,
        long vat_rate_bp,
        long is_online_placeholder,
        string? external_item_ref)
    {
        /// <summary>
        /// Hands this row's tax mode, name, VAT rate and external ref to
        /// RestaurantCheckSaleLine.FromCheckLine, turning the nonzero placeholder flag into true.
        /// </summary>
        public CreateSaleLine WithCheckLine(CreateSaleLine line) =>
            RestaurantCheckSaleLine.FromCheckLine(line, tax_mode, is_online_placeholder != 0, product_name,
                vat_rate_bp, external_item_ref);

        /// <summary>
        /// Only online placeholder lines get a key; others get an empty string. E.g. "Soup", 1000,
        /// "A1" gives "Soup|1000|A1".
        /// </summary>
        public string MergeName => is_online_placeholder != 0
            ? $"{product_name}|{vat_rate_bp}|{external_item_ref}"
            : string.Empty;
    }

    private sealed partial record CloseLineModifierRow(string check_line_id, string modifier_id, long quantity);
}
