using Dapper;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Restaurant;

public static class WaiterCapabilityGate
{
    /// <summary>
    /// Returns null for requests this gate does not classify. For example,
    /// "/restaurant/checks/42/lines" splits into four segments: restaurant, checks, 42, lines.
    /// </summary>
    public static WaiterWrite? Classify(string method, string path)
    {
        // Trimming and dropping empty entries make "//restaurant//checks/" give the same segments
        // as "/restaurant/checks".
        var seg = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        bool Post() => HttpMethods.IsPost(method);
        bool Patch() => HttpMethods.IsPatch(method);
        // Literal segments (tables/{id}/open …) — a wrong literal must not classify.
        bool Seg(int i, string literal) => seg.Length > i && seg[i].Equals(literal, StringComparison.OrdinalIgnoreCase);

        // "/restaurant" alone has one segment and is not classified.
        if (seg.Length < 2 || !seg[0].Equals("restaurant", StringComparison.OrdinalIgnoreCase)) return null; // non-restaurant paths pass through
        // Open a check: a dedicated endpoint (POST /checks) or a table opening one
        // (POST /tables/{tableId}/open). Both gate intake.
        if (Post() && seg.Length == 2 && Seg(1, "checks"))
            return WaiterWrite.OpenCheck;
        // The table id in segment 2 is not inspected, so any value matches.
        if (Post() && seg.Length == 4 && Seg(1, "tables") && Seg(3, "open"))
            return WaiterWrite.OpenCheck;
        // Clear a waiter service call from a table (DELETE /restaurant/tables/{id}/service-call) —
        // gated on the add-items capability.
        if (HttpMethods.IsDelete(method) && seg.Length == 4 && Seg(1, "tables") && Seg(3, "service-call"))
            return WaiterWrite.AddItems;
        // Accept/Reject a QR order: gated on the add-items capability.
        if (Post() && seg.Length == 4 && Seg(1, "qr-orders") && (Seg(3, "accept") || Seg(3, "reject")))
            return WaiterWrite.AddItems;
        // Check lines / discount / void / discard / send-to-kitchen / payment / close /
        // adjustment / table actions share the same /checks/{id}/* tail
        // (order matters: /lines/{id}/price|void before the generic checks).
        if (seg.Length >= 4 && Seg(1, "checks"))
        {
            // Exact segment counts keep these routes apart. POST /checks/{id}/lines is 4 segments,
            // PATCH /checks/{id}/lines/{lineId} is 5, and /lines/{lineId}/price or /void is 6.
            if (Post() && seg.Length == 4 && Seg(3, "lines"))
                return WaiterWrite.AddItems;                                       // add a line
            if (Patch() && seg.Length == 5 && Seg(3, "lines"))
                return WaiterWrite.AddItems;                                       // edit line qty/note
            if (Post() && seg.Length == 6 && Seg(3, "lines") && Seg(5, "price"))
                return WaiterWrite.AddItems;                                       // override line price
            if (Post() && seg.Length == 6 && Seg(3, "lines") && Seg(5, "void"))
                return WaiterWrite.AddItems;                                       // VOID a line
            if (Post() && seg.Length == 4 && (Seg(3, "discard-draft") || Seg(3, "close-empty")))
                return WaiterWrite.OpenCheck;                                      // bin a mistaken open table / close an empty check: gated like opening one
            if (Post() && seg.Length == 4 && Seg(3, "send-to-kitchen"))
                return WaiterWrite.AddItems;                                       // station tickets = adding to the order
            if (Post() && seg.Length == 4 && (Seg(3, "payments") || Seg(3, "close")))
                return WaiterWrite.TakePayment;                                    // take a payment; close ticket
            // There is no length check here, so any POST at or below /checks/{id}/adjustments
            // classifies as ApplyDiscount.
            if (Post() && Seg(3, "adjustments"))
                return WaiterWrite.ApplyDiscount;                                  // adjustment = discount
            if (Post() && seg.Length == 4 && Seg(3, "loyalty-redeem"))
                return WaiterWrite.ApplyDiscount;                                  // points discount (loyalty redeem)
            if (Post() && seg.Length == 4 && Seg(3, "transfer-table"))
                return WaiterWrite.Transfer;                                       // move the check to another table
            if (Post() && seg.Length == 4 && Seg(3, "merge"))
                return WaiterWrite.Merge;                                          // merge another check into this one
            if (Post() && seg.Length == 4 && Seg(3, "transfer-lines"))
                return WaiterWrite.TransferItems;                                  // move/split lines to another check
            if (Post() && seg.Length == 4 && Seg(3, "print-account-ticket"))
                return WaiterWrite.PrintCheck;                                     // running bill to the receipt printer
            if (Post() && seg.Length == 4 && Seg(3, "cancel"))
                return WaiterWrite.VoidSentLine;                                   // kitchen ticket lines or whole check
            // This matches any HTTP method, not only POST.
            if (seg.Length == 4 && Seg(3, "presence"))
                return WaiterWrite.Presence;                                       // any method on presence — core tier
            // Any other check path is left unclassified.
        }
        return null; // everything else is unclassified
    }

    // Core writes: opening a check, adding items and presence.
    public static bool IsCore(WaiterWrite write) => write is WaiterWrite.OpenCheck or WaiterWrite.AddItems or WaiterWrite.Presence;

    // Manager-toggled capability flags off the settings row; an absent row → all false.
    public static async Task<WaiterCapabilitySet> LoadAsync(
        IDbConnectionFactory factory, SqlDialect dialect, string branchId, CancellationToken ct)
    {
        // QuerySingleOrDefaultAsync returns null when the branch has no settings row and throws if
        // more than one row matches.
        using var conn = factory.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<CapRow>(new CommandDefinition($"""
SELECT {dialect.BoolAsInt("waiter_can_open_check")} AS OpenCheck,
       {dialect.BoolAsInt("waiter_can_add_items")} AS AddItems,
       {dialect.BoolAsInt("waiter_can_take_payment")} AS TakePayment,
       {dialect.BoolAsInt("waiter_can_apply_discount")} AS ApplyDiscount,
       {dialect.BoolAsInt("waiter_can_void_sent_line")} AS VoidSentLine,
       {dialect.BoolAsInt("waiter_can_transfer")} AS Transfer,
       {dialect.BoolAsInt("waiter_can_print_check")} AS PrintCheck,
       {dialect.BoolAsInt("waiter_can_merge")} AS Merge,
       {dialect.BoolAsInt("waiter_can_transfer_items")} AS TransferItems
  FROM branch_restaurant_settings WHERE branch_id=@BranchId
""", new { BranchId = branchId }, cancellationToken: ct));
        // A missing row turns every flag off. Otherwise any nonzero column value counts as
        // allowed.
        return new WaiterCapabilitySet(
            row is not null && row.OpenCheck != 0, row is not null && row.AddItems != 0, row is not null && row.TakePayment != 0,
            row is not null && row.ApplyDiscount != 0, row is not null && row.VoidSentLine != 0, row is not null && row.Transfer != 0,
            row is not null && row.PrintCheck != 0,
            row is not null && row.Merge != 0,
            row is not null && row.TransferItems != 0);
    }

    // waiter_printer_selectable: 1 allows the printer dropdown; 0 or no row → false.
    public static async Task<bool> LoadPrinterSelectableAsync(
        IDbConnectionFactory factory, SqlDialect dialect, string branchId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var value = await conn.QuerySingleOrDefaultAsync<long?>(new CommandDefinition(
            $"SELECT {dialect.BoolAsInt("waiter_printer_selectable")}\r\n  FROM branch_restaurant_settings WHERE branch_id=@BranchId",
            new { BranchId = branchId }, cancellationToken: ct));
        // Only exactly 1 enables the dropdown. Null (no row), 0 or any other number gives false,
        // unlike LoadAsync, which accepts any nonzero value.
        return value == 1;
    }

    /// <summary>
    /// Dapper maps columns to these constructor parameters by name, so each name must match its
    /// SELECT alias in LoadAsync.
    /// </summary>
    private sealed record CapRow(long OpenCheck, long AddItems, long TakePayment,
        long ApplyDiscount, long VoidSentLine, long Transfer, long PrintCheck,
        long Merge, long TransferItems);
}
