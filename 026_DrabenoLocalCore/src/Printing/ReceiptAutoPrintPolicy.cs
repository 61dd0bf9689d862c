using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Printing;

/// <summary>Terminal-level ReceiptPrintEnabled + AskPrintReceipt settings.</summary>
internal sealed class ReceiptPrintPreferences
{
    public bool ReceiptPrintEnabled { get; set; }
    public bool AskPrintReceiptEnabled { get; set; }
}

/// <summary>
/// Auto-print policy for sale receipts.
///
/// (1) Gated on sale status: enqueue is SKIPPED (null) unless sale.status='Completed' AND
/// sale.fiscal_status is 'FiscalCompleted' or 'NotRequired'.
///
/// (2) Post-commit: the deferred enqueue opens its own connections and only reads sale data; it enqueues a
/// print_jobs row through the print queue and never writes to the sale itself.
///
/// The branch-level DeliverySaleReceiptPrintEnabled setting is read from branch_restaurant_settings and governs
/// delivery-scope closes; plain sales consume the terminal-level ReceiptPrintEnabled/AskPrintReceipt gate.
/// </summary>
public static class ReceiptAutoPrintPolicy
{
    /// <summary>
    /// Auto-enqueue gate: ReceiptPrintEnabled=true AND AskPrintReceipt=false -> auto-enqueue.
    /// A missing terminal settings row falls back to ReceiptPrintEnabled=true and AskPrintReceipt=false.
    /// </summary>
    internal static bool DecideSale(ReceiptPrintPreferences? terminal)
        => (terminal?.ReceiptPrintEnabled ?? true) && !(terminal?.AskPrintReceiptEnabled ?? false);

    /// <summary>
    /// Loads the per-terminal ReceiptPrintEnabled/AskPrintReceipt row, or null when no row exists.
    /// </summary>
    internal static Task<ReceiptPrintPreferences?> LoadTerminalPreferencesAsync(
        IDbConnection conn, IDbTransaction? tx, AuthenticatedScope scope, CancellationToken ct)
    {
        const string sql = """
            SELECT receipt_print_enabled AS "ReceiptPrintEnabled", ask_print_receipt_enabled AS "AskPrintReceiptEnabled"
              FROM pos_terminal_settings
             WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId
            """;
        // Yields null when the terminal has no settings row, and DecideSale then applies the
        // enabled, no-prompt defaults; more than one matching row throws.
        return conn.QuerySingleOrDefaultAsync<ReceiptPrintPreferences>(new CommandDefinition(sql,
            new { scope.TenantId, scope.BranchId, scope.TerminalId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
    }

    /// <summary>
    /// Reads the per-branch DeliverySaleReceiptPrintEnabled flag; a missing row counts as disabled.
    /// </summary>
    public static async Task<bool> LoadDeliverySaleReceiptPrintEnabledAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string branchId, CancellationToken ct)
    {
        var sql = $"SELECT {dialect.BoolAsInt("delivery_sale_receipt_print_enabled")} FROM branch_restaurant_settings WHERE branch_id=@BranchId";
        var flag = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(sql,
            new { BranchId = branchId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        // A missing settings row yields null, which never equals 1, so the branch flag counts as
        // disabled.
        return flag == 1;
    }

    /// <summary>
    /// Sale-scope auto-print gate: reads the per-terminal ReceiptPrintEnabled + AskPrintReceipt flags.
    /// </summary>
    public static async Task<bool> ShouldAutoEnqueueSaleReceiptAsync(IDbConnectionFactory factory, AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var terminal = await LoadTerminalPreferencesAsync(conn, null, scope, ct);
        // Examples: no row gives true; enabled with prompt on gives false; disabled gives false
        // whatever the prompt setting.
        return DecideSale(terminal);
    }

    /// <summary>
    /// Package-close gate: a package close is a delivery-scope close and consults the branch's
    /// DeliverySaleReceiptPrintEnabled flag.
    /// </summary>
    public static async Task<bool> ShouldEnqueuePackageCloseReceiptAsync(IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var deliveryScopeFlag = await LoadDeliverySaleReceiptPrintEnabledAsync(conn, null, dialect, scope.BranchId, ct);
        // A package close is always delivery scope, so the result is exactly the branch flag.
        return DecideClose(true, deliveryScopeFlag);
    }

    /// <summary>
    /// Post-commit status gate consulted before a sale receipt is enqueued. A sale that is not 'Completed'
    /// with fiscal_status 'FiscalCompleted' or 'NotRequired' (or is missing) must never have a receipt enqueued against it.
    /// </summary>
    public static async Task<bool> IsSaleSettledAsync(IDbConnectionFactory factory, AuthenticatedScope scope, string saleId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        return await IsSaleSettledAsync(conn, scope, saleId, ct);
    }

    private static async Task<bool> IsSaleSettledAsync(IDbConnection conn, AuthenticatedScope scope, string saleId, CancellationToken ct)
    {
        const string sql = """
            SELECT COUNT(*) FROM sales
             WHERE id=@SaleId AND tenant_id=@TenantId AND status='Completed'
               AND fiscal_status IN ('FiscalCompleted','NotRequired')
            """;
        // No transaction is passed, so this sees only committed sale state; this is why callers
        // must commit before the deferred enqueue.
        var n = await conn.ExecuteScalarAsync<long>(new CommandDefinition(sql, new { SaleId = saleId, scope.TenantId }, cancellationToken: ct));
        return n > 0;
    }

    /// <summary>
    /// Deferred sale-receipt enqueue: status gate, dedup on print_purpose='RECEIPT' (non-reprint), then the
    /// check-close, partial-sale, package-order or plain-sale gate, then enqueue. Must be called ONLY after
    /// the caller has already committed its enclosing transaction.
    /// Returns null when every gate suppresses the enqueue (including a deduped repeat close).
    /// </summary>
    public static async Task<PrintJobSummary?> EnqueueDeferredSaleReceiptAsync(
        IDbConnectionFactory factory, SqlDialect dialect, PrintQueueService queue, AuthenticatedScope scope, string saleId, CancellationToken ct)
    {
        bool onlineLink = false;
        string? checkId;
        bool enqueue;
        using (var conn = factory.Create())
        {
            conn.Open();
            // Checked first, so an unsettled or missing sale returns null before any settings are
            // read.
            if (!await IsSaleSettledAsync(conn, scope, saleId, ct)) return null;

            var existing = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM print_jobs WHERE sale_id=@SaleId AND print_purpose='RECEIPT' AND is_reprint=0",
                new { SaleId = saleId }, cancellationToken: ct));
            // Only non-reprint RECEIPT jobs count, so reprints never block the first receipt, and
            // a repeat call for the same sale returns null instead of queueing a second one.
            if (existing > 0) return null;

            checkId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT id FROM restaurant_checks WHERE sale_id=@SaleId AND tenant_id=@TenantId", new { SaleId = saleId, scope.TenantId }, cancellationToken: ct));
            // A sale tied to a check skips the partial-sale, package and channel checks entirely.
            if (checkId is not null)
            {
                var onlineLinks = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM online_marketplace_orders WHERE check_id=@CheckId AND tenant_id=@TenantId",
                    new { CheckId = checkId, scope.TenantId }, cancellationToken: ct));
                onlineLink = onlineLinks > 0;
                // Placeholder only; for a sale linked to a check the decision is always made by
                // the check-close gate below.
                enqueue = false;
            }
            else
            {
                var partialLeg = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM restaurant_check_partial_sales WHERE sale_id=@SaleId AND tenant_id=@TenantId", new { SaleId = saleId, scope.TenantId }, cancellationToken: ct));
                // A partial-sale leg never gets its own receipt, whatever the terminal or branch
                // settings say.
                if (partialLeg > 0) return null;

                var packageOrder = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM retail_package_orders WHERE sale_id=@SaleId AND tenant_id=@TenantId", new { SaleId = saleId, scope.TenantId }, cancellationToken: ct));
                if (packageOrder > 0)
                {
                    var deliveryScopeFlag = await LoadDeliverySaleReceiptPrintEnabledAsync(conn, null, dialect, scope.BranchId, ct);
                    // With deliveryScope true, DecideClose reduces to the branch flag itself.
                    enqueue = DecideClose(deliveryScope: true, deliveryScopeFlag);
                }
                else
                {
                    // A sale with no restaurant_check, retail package order, or partial-sale leg uses the terminal gate;
                    // a 'fieldsales' sale gets no sale-completed receipt.
                    var saleChannel = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                        "SELECT sale_channel FROM sales WHERE id=@SaleId AND tenant_id=@TenantId", new { SaleId = saleId, scope.TenantId }, cancellationToken: ct));
                    // Exact, case-sensitive match; a null channel falls through to the terminal
                    // gate.
                    if (saleChannel == "fieldsales") return null;
                    enqueue = DecideSale(await LoadTerminalPreferencesAsync(conn, null, scope, ct));
                }
            }
        }

        // Runs only after the first connection is disposed, because the check-close gate opens a
        // connection of its own; its result replaces the placeholder value set for the check path.
        if (checkId is not null)
            enqueue = await ShouldEnqueueCheckCloseReceiptAsync(factory, dialect, scope, checkId, onlineLink, ct);

        // Returns null when the chosen gate said no, the same result as a deduped or unsettled
        // sale.
        return enqueue ? await queue.EnqueueSaleReceiptAsync(scope.TenantId, scope.BranchId, scope.TerminalId, saleId, scope.UserId, ct) : null;
    }

    /// <summary>
    /// Check-close gate. A check with an online marketplace link, a 'Delivery' check_type or a 'ThirdParty'
    /// order_source is a delivery close and consults the branch's DeliverySaleReceiptPrintEnabled flag;
    /// every other check close always enqueues.
    /// </summary>
    public static async Task<bool> ShouldEnqueueCheckCloseReceiptAsync(
        IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope, string checkId, bool hasOnlineLink, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        // An online marketplace link already marks a delivery close, so the check-type lookup is
        // skipped.
        var delivery = hasOnlineLink;
        if (!delivery)
        {
            // With no matching check row the tuple defaults to (null, null), which is not a
            // delivery close, so the receipt is enqueued.
            var (checkType, orderSource) = await conn.QuerySingleOrDefaultAsync<(string?, string?)>(new CommandDefinition(
                "SELECT check_type, order_source FROM restaurant_checks WHERE id=@Id AND tenant_id=@TenantId",
                new { Id = checkId, scope.TenantId }, cancellationToken: ct));
            delivery = checkType == "Delivery" || orderSource == "ThirdParty";
        }
        // Non-delivery check closes enqueue without reading branch settings.
        if (!delivery) return true;
        var deliveryScopeFlag = await LoadDeliverySaleReceiptPrintEnabledAsync(conn, null, dialect, scope.BranchId, ct);
        return DecideClose(true, deliveryScopeFlag);
    }

    /// <summary>Close gate: outside delivery scope a close always enqueues; in delivery scope it follows the
    /// already-loaded DeliverySaleReceiptPrintEnabled flag.</summary>
    internal static bool DecideClose(bool deliveryScope, bool deliverySaleReceiptPrintEnabled)
        => !deliveryScope || deliverySaleReceiptPrintEnabled;
}
