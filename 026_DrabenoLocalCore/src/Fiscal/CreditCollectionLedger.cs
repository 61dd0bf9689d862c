using Dapper;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Result of allocating one collection event to open direct credit sales.
/// Allocated => amount allocated now. OpenSales => number of open pending rows that still had an
/// unallocated amount at the time of allocation. OpenTotal => sum of those unallocated amounts.
/// </summary>
public sealed record CollectionAllocation(long Allocated, int OpenSales, long OpenTotal);

/// <summary>
/// Collectability ledger for direct credit (veresiye) sales.
///
/// Keeps <c>credit_fiscal_pending</c> and <c>credit_fiscal_allocations</c> in step with
/// collections, collection reversals, returns and office invoices. Every method runs on the
/// caller's connection and transaction — no transaction handling here.
///
/// A pending row becomes <c>Due</c> once its credit amount is fully allocated by collections.
/// An office invoice reserves <c>Open</c> rows as <c>Invoiced</c> under a reference built by
/// <see cref="InvoiceReference"/>; releasing the invoice returns them to Open/Due/Cancelled.
/// </summary>
public static class CreditCollectionLedger {
    public const string Open = "Open";
    public const string Due = "Due";
    public const string Uncertain = "Uncertain";
    public const string Fiscalized = "Fiscalized";
    public const string Cancelled = "Cancelled";
    public const string CardClosed = "CardClosed";
    public const string NotRequired = "NotRequired";
    public const string Invoiced = "Invoiced";
    public const string SaleInvoicedCode = "SALE_INVOICED_IN_OFFICE";

    public const string Nakit = "NAKIT";
    public const string Kart = "KART";

    private sealed class OpenRow {
        public string SaleId { get; set; } = "";
        public long CreditAmount { get; set; }
        public long AllocatedAmount { get; set; }
    }

    private sealed class AllocationRow {
        public string Id { get; set; } = "";
        public string SaleId { get; set; } = "";
        public string CariId { get; set; } = "";
        public long Amount { get; set; }
        public string Status { get; set; } = "";
    }

    private sealed class ReserveRow {
        public string SaleStatus { get; set; } = "";
        public string? DocumentNo { get; set; }
        public string? Status { get; set; }
        public long CreditAmount { get; set; }
        public string? FiscalReference { get; set; }
        public long EDocuments { get; set; }
        public long Returns { get; set; }
    }

    private sealed class KeyRow {
        public string SaleId { get; set; } = "";
        public string CariId { get; set; } = "";
    }

    public sealed class PendingItem {
        public string SaleId { get; set; } = "";
        public string DocumentNo { get; set; } = "";
        public long CreditAmount { get; set; }
        public long AllocatedAmount { get; set; }
        public string Status { get; set; } = "";
        public string? LastErrorCode { get; set; }
        public string? LastErrorMessage { get; set; }
    }

    /// <summary>
    /// Whether the veresiye belonging to a sale has been taken into an office invoice.
    /// </summary>
    public static async Task<bool> IsInvoicedAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        string saleId,
        CancellationToken ct) =>
        await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM credit_fiscal_pending WHERE sale_id=@SaleId AND status='Invoiced'",
            new { SaleId = saleId }, tx, cancellationToken: ct)) > 0;

    /// <summary>Reference written to pending rows reserved by an office invoice document.</summary>
    public static string InvoiceReference(string documentId) => "OFFICE:" + documentId;

    /// <summary>
    /// Allocate a collection to open direct credit sales.
    ///
    /// Rows are picked FIFO (created_at, sale id) among Open rows that
    /// point at a COMPLETED or PARTIALLY_REFUNDED sale of the same cari. The
    /// allocated total never exceeds the collection amount, nor the open total
    /// reduced by the cari's positive balance.
    ///
    /// Each row's amount is claimed by a conditional UPDATE that only applies
    /// while the row is still Open. Only when the UPDATE changed exactly one row
    /// is the allocation audit row inserted. OpenSales/OpenTotal describe the pending
    /// rows present at allocation time, not only the rows that consumed this
    /// collection's amount.
    /// </summary>
    /// <param name="dryRun">Evaluate only: compute how much this payment
    /// WOULD allocate (Allocated) and the resulting counters without
    /// UPDATing credit_fiscal_pending or inserting credit_fiscal_allocations.</param>
    public static async Task<CollectionAllocation> AllocateCollectionAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        string tenantId,
        string cariId,
        string cariHareketId,
        long amount,
        string paymentMethod,
        DateTimeOffset now,
        CancellationToken ct,
        bool dryRun = false) {
        // A zero or negative collection allocates nothing and reports no open sales.
        if (amount <= 0) {
            return new CollectionAllocation(0, 0, 0);
        }

        var rows = (await conn.QueryAsync<OpenRow>(new CommandDefinition(
            @"SELECT p.sale_id AS SaleId, p.credit_amount AS CreditAmount, p.allocated_amount AS AllocatedAmount
  FROM credit_fiscal_pending p
  JOIN sales s ON s.id = p.sale_id
 WHERE p.tenant_id=@TenantId AND p.cari_id=@CariId AND p.status='Open' AND s.status IN ('Completed','PartiallyRefunded')
 ORDER BY p.created_at, p.sale_id",
            new { TenantId = tenantId, CariId = cariId }, tx, cancellationToken: ct))).AsList();
        // With no claimable rows the counters are zero too, even if the cari has Due rows.
        if (rows.Count == 0) {
            return new CollectionAllocation(0, 0, 0);
        }

        var openTotal = rows.Sum(r => Math.Max(0L, r.CreditAmount - r.AllocatedAmount));
        var baki = await CariLedger.GetBakiyeKurusAsync(conn, tx, cariId, ct);
        // The part of the open total still covered by the cari's positive balance is not allocated.
        var remaining = Math.Min(amount, Math.Max(0L, openTotal - Math.Max(0L, baki)));
        // Fully allocated rows still in Open count toward neither counter.
        var openSales = rows.Count(r => r.CreditAmount > r.AllocatedAmount);
        // Dry run stops before any claim. A real run on the same state allocates at most this
        // amount, and less when some rows leave Open before their UPDATE.
        if (dryRun) {
            return new CollectionAllocation(remaining, openSales, openTotal);
        }
        var allocated = 0L;
        foreach (var row in rows) {
            if (remaining <= 0L) {
                break;
            }
            var openAmount = row.CreditAmount - row.AllocatedAmount;
            if (openAmount <= 0L) {
                continue;
            }
            var take = Math.Min(openAmount, remaining);
            var fullyAllocated = row.AllocatedAmount + take >= row.CreditAmount;
            // Conditional claim: only count what the UPDATE actually claimed.
            var claimed = await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE credit_fiscal_pending
   SET allocated_amount = allocated_amount + @Take,
       status = @Status, due_at = CASE WHEN @BecomesDue = 1 THEN @Now ELSE due_at END,
       updated_at = @Now, row_version = row_version + 1
 WHERE sale_id=@SaleId AND cari_id=@CariId AND status='Open'",
                new {
                    Take = take,
                    Status = fullyAllocated ? Due : Open,
                    BecomesDue = fullyAllocated ? 1 : 0,
                    Now = now,
                    row.SaleId,
                    CariId = cariId
                }, tx, cancellationToken: ct));
            // Zero means the row left Open after it was read. Remaining is not reduced, so that
            // share moves on to the next row in FIFO order. A count above one also skips the audit
            // insert.
            if (claimed != 1) {
                continue;
            }
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO credit_fiscal_allocations
 (id, tenant_id, cari_hareket_id, sale_id, cari_id, amount, payment_method, reversed, created_at)
VALUES (@Id, @TenantId, @HareketId, @SaleId, @CariId, @Amount, @Method, 0, @Now)",
                new {
                    Id = Ulid.NewUlid(),
                    TenantId = tenantId,
                    HareketId = cariHareketId,
                    row.SaleId,
                    CariId = cariId,
                    Amount = take,
                    Method = paymentMethod,
                    Now = now
                }, tx, cancellationToken: ct));
            remaining -= take;
            allocated += take;
        }

        return new CollectionAllocation(allocated, openSales, openTotal);
    }

    /// <summary>
    /// Reverse the allocations a collection created: give the amounts back
    /// to their pending rows and mark the allocation audit rows reversed.
    ///
    /// Only rows in Open/Due/CardClosed/NotRequired/Invoiced are reversed. Invoiced
    /// rows keep their status; all other reversible rows go back to Open with their
    /// due date cleared (NotRequired rows also lose their last error).
    /// Fiscalized/Cancelled/Uncertain rows are never overwritten here.
    ///
    /// Returns the number of allocations that could not be reversed
    /// (their pending row was in a non-reversible state).
    /// </summary>
    public static async Task<int> ReverseAllocationsAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        string cariHareketId,
        DateTimeOffset now,
        CancellationToken ct) {
        // Gather the candidate allocations together with the pending row status.
        var rows = (await conn.QueryAsync<AllocationRow>(new CommandDefinition(
            @"SELECT a.id AS Id, a.sale_id AS SaleId, a.cari_id AS CariId, a.amount AS Amount, p.status AS Status
  FROM credit_fiscal_allocations a
  JOIN credit_fiscal_pending p ON p.sale_id = a.sale_id AND p.cari_id = a.cari_id
 WHERE a.cari_hareket_id=@HareketId AND a.reversed=0",
            new { HareketId = cariHareketId }, tx, cancellationToken: ct))).AsList();
        // The inner join drops allocations whose pending row no longer exists. They are neither
        // reversed nor counted in the result.
        var kept = 0;
        foreach (var row in rows) {
            var reversible = row.Status == Open || row.Status == Due
                             || row.Status == CardClosed || row.Status == NotRequired
                             || row.Status == Invoiced;
            // These allocations stay unreversed and make up the returned count.
            if (!reversible) {
                kept++;
                continue;
            }
            // Example: allocated 300 and reversing 500 clamps to 0, never negative. The CASEs read
            // the status from before this update, because status is assigned last. The WHERE
            // repeats the reversible set, so a row that changed since the SELECT is not
            // overwritten.
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE credit_fiscal_pending
   SET allocated_amount = CASE WHEN allocated_amount > @Amount THEN allocated_amount - @Amount ELSE 0 END,
       due_at = CASE WHEN status = 'Invoiced' THEN due_at ELSE NULL END,
       last_error_code = CASE WHEN status = 'NotRequired' THEN NULL ELSE last_error_code END,
       last_error_message = CASE WHEN status = 'NotRequired' THEN NULL ELSE last_error_message END,
       status = CASE WHEN status = 'Invoiced' THEN 'Invoiced' ELSE 'Open' END,
       updated_at = @Now, row_version = row_version + 1
 WHERE sale_id=@SaleId AND cari_id=@CariId AND status IN ('Open','Due','CardClosed','NotRequired','Invoiced')",
                new { row.Amount, Now = now, row.SaleId, CariId = row.CariId }, tx, cancellationToken: ct));
            // Once marked, a repeat call for the same hareket id no longer selects this
            // allocation.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE credit_fiscal_allocations SET reversed=1 WHERE id=@Id",
                new { row.Id }, tx, cancellationToken: ct));
        }

        return kept;
    }

    /// <summary>
    /// A sale return shrinks the uncollected receivable tied to the sale, so
    /// its Open/Due/Invoiced pending rows shrink by the customer-facing total of the
    /// returned items. Open/Due rows become Cancelled when nothing remains
    /// outstanding, Due when what remains is already fully allocated. Never
    /// touches Fiscalized/CardClosed/Cancelled rows — those represent real
    /// or deliberately settled fiscal duty.
    /// </summary>
    public static async Task ReduceForReturnAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        string saleId,
        string cariId,
        long amount,
        DateTimeOffset now,
        CancellationToken ct) {
        // A zero or negative return amount changes nothing.
        if (amount <= 0) {
            return;
        }

        // Example: credit 1000 with a return of 400 leaves 600, and a return of 1500 leaves 0.
        // Invoiced rows shrink too but keep their status until ReleaseInvoiceAsync decides it.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE credit_fiscal_pending
   SET credit_amount = CASE WHEN credit_amount > @Amount THEN credit_amount - @Amount ELSE 0 END,
       updated_at = @Now, row_version = row_version + 1
 WHERE sale_id=@SaleId AND cari_id=@CariId AND status IN ('Open','Due','Invoiced')",
            new { Amount = amount, Now = now, SaleId = saleId, CariId = cariId }, tx, cancellationToken: ct));

        // This must run after the reduction because it compares against the new credit amount.
        // Example: an Open row with credit 1000 and allocated 700 gets a return of 400. Credit
        // becomes 600, which is at most 700, so the row turns Due and allocated is capped at 600.
        // Credit 0 gives Cancelled and keeps due_at. Rows still short of their credit keep their
        // status.
        await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE credit_fiscal_pending
   SET status = CASE WHEN credit_amount <= 0 THEN 'Cancelled' ELSE 'Due' END,
       allocated_amount = CASE WHEN allocated_amount > credit_amount THEN credit_amount ELSE allocated_amount END,
       due_at = CASE WHEN credit_amount <= 0 THEN due_at ELSE @Now END
 WHERE sale_id=@SaleId AND cari_id=@CariId AND status IN ('Open','Due') AND allocated_amount >= credit_amount",
            new { Now = now, SaleId = saleId, CariId = cariId }, tx, cancellationToken: ct));
    }

    public sealed record InvoiceSale(string SaleId, long AmountMinor);

    /// <summary>
    /// Reserve the pending fiscal duty of sales being invoiced from the e-fatura office.
    /// Open rows whose credit amount matches the invoiced amount are set to Invoiced
    /// with the document's <see cref="InvoiceReference"/> inside the caller's transaction.
    /// Returns the problems found (list empty = reserved); when any sale has a problem,
    /// nothing is reserved. Rows already reserved by the same document are accepted as-is.
    /// Reservations are released later by <see cref="ReleaseInvoiceAsync"/>.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ReserveForInvoiceAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        string tenantId,
        string cariId,
        string documentId,
        IReadOnlyList<InvoiceSale> sales,
        DateTimeOffset now,
        CancellationToken ct) {
        var reference = InvoiceReference(documentId);
        var problems = new List<string>();
        var toReserve = new List<InvoiceSale>();

        // This first pass only checks. A problem on any sale leaves every row untouched.
        foreach (var sale in sales) {
            // A null row means no sale with this id for the tenant. A null Status means the sale
            // has no pending row for this cari and tenant.
            var row = await conn.QuerySingleOrDefaultAsync<ReserveRow>(new CommandDefinition(
                @"SELECT s.document_no AS DocumentNo, s.status AS SaleStatus, p.status AS Status, COALESCE(p.credit_amount, 0) AS CreditAmount,
       p.fiscal_reference AS FiscalReference,
       (SELECT COUNT(*) FROM sale_einvoice_documents e WHERE e.sale_id = s.id) AS EDocuments,
       (SELECT COUNT(*) FROM returns r WHERE r.original_sale_id = s.id) AS Returns
  FROM sales s
  LEFT JOIN credit_fiscal_pending p ON p.sale_id = s.id AND p.cari_id = @CariId AND p.tenant_id = @TenantId
 WHERE s.id = @SaleId AND s.tenant_id = @TenantId",
                new { SaleId = sale.SaleId, CariId = cariId, TenantId = tenantId }, tx, cancellationToken: ct));
            // An empty or missing document number falls back to the sale id in the messages.
            var docNo = row?.DocumentNo is { Length: > 0 } d ? d : sale.SaleId;
            // Arms match in order. A row already Invoiced under this reference passes before any
            // sale status check, and the amount check applies only to Open rows.
            string? problem = row switch {
                null => "satış bu kasada bulunamadı",
                { Status: Invoiced } => row.FiscalReference == reference
                    ? null
                    : "başka bir faturaya alınmış",
                { Status: null } => "fişi tahsilatı bekleyen veresiye kaydı yok (fişi satışta kesilmiş ya da bu carinin veresiyesi değil)",
                { SaleStatus: "PartiallyRefunded" } or { SaleStatus: "Completed", Returns: > 0 }
                    => "satışın iadesi var",
                { SaleStatus: not "Completed" } => "satış iptal edilmiş",
                { EDocuments: > 0 } => "satışın kasada kendi e-Belgesi var",
                { Status: Due } => "veresiyesi tahsil edilmiş, mali fişi kasada kesilecek",
                { Status: Uncertain } => "tahsilat fişinin cihaz sonucu belirsiz",
                { Status: Fiscalized } => "tahsilat fişi kesilmiş",
                { Status: Open, CreditAmount: var amount } when amount != sale.AmountMinor
                    => $"veresiye tutarı değişmiş (kasada {amount}, faturada {sale.AmountMinor} kuruş)",
                { Status: Open } => null,
                _ => "veresiye satırı kapanmış",
            };
            if (problem != null) {
                problems.Add($"{docNo}: {problem}");
            } else if (row?.Status == Open) {
                toReserve.Add(sale);
            }
        }

        if (problems.Count > 0) {
            return problems;
        }

        // The UPDATE repeats the Open and amount checks. A sale listed twice passes the first pass
        // both times, but its second UPDATE finds Invoiced and is reported. Updates already made
        // in this loop are not undone here and stay in the caller's transaction.
        foreach (var sale in toReserve) {
                var row = await conn.ExecuteAsync(new CommandDefinition(
                    @"UPDATE credit_fiscal_pending
   SET status = 'Invoiced', fiscal_reference = @Ref, updated_at = @Now, row_version = row_version + 1
 WHERE sale_id = @SaleId AND cari_id = @CariId AND tenant_id = @TenantId AND status = 'Open' AND credit_amount = @Amount",
                    new { Ref = reference, Now = now, sale.SaleId, CariId = cariId, TenantId = tenantId, Amount = sale.AmountMinor }, tx, cancellationToken: ct));
            if (row != 1) {
                problems.Add($"{sale.SaleId}: veresiye satırı bu sırada değişti");
            }
        }

        return problems;
    }

    /// <summary>
    /// Release the rows an office invoice document reserved: each row becomes
    /// Cancelled when nothing remains outstanding, Due when fully allocated,
    /// otherwise Open, and its invoice reference is cleared.
    /// Returns the number of released rows.
    /// </summary>
    public static Task<int> ReleaseInvoiceAsync(
        System.Data.IDbConnection conn,
        System.Data.IDbTransaction? tx,
        string tenantId,
        string documentId,
        DateTimeOffset now,
        CancellationToken ct) {
        // Credit is tested first, because allocated 0 >= credit 0 would otherwise read as Due.
        // Example: credit 500 with allocated 500 becomes Due at now, and allocated 200 becomes
        // Open with no due date. A second call for the same document finds no Invoiced rows and
        // returns 0.
        return conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE credit_fiscal_pending
   SET status = CASE WHEN credit_amount <= 0 THEN 'Cancelled' WHEN allocated_amount >= credit_amount THEN 'Due' ELSE 'Open' END,
       due_at = CASE WHEN credit_amount > 0 AND allocated_amount >= credit_amount THEN @Now ELSE NULL END,
       fiscal_reference = NULL, updated_at = @Now, row_version = row_version + 1
 WHERE tenant_id = @TenantId AND status = 'Invoiced' AND fiscal_reference = @Ref",
            new { TenantId = tenantId, Ref = InvoiceReference(documentId), Now = now }, tx, cancellationToken: ct));
    }

    /// <summary>Sale/cari keys of the cari's Due/Uncertain rows still awaiting fiscalization, oldest first.</summary>
    public static async Task<IReadOnlyList<(string SaleId, string CariId)>> DueRowsAsync(
        System.Data.IDbConnection conn,
        string tenantId,
        string cariId,
        CancellationToken ct) {
        // This runs without a transaction. Due rows whose sale is in another status are left out.
        var rows = await conn.QueryAsync<KeyRow>(new CommandDefinition(
            @"SELECT p.sale_id AS SaleId, p.cari_id AS CariId
  FROM credit_fiscal_pending p
  JOIN sales s ON s.id = p.sale_id
 WHERE p.tenant_id=@TenantId AND p.cari_id=@CariId AND p.status IN ('Due','Uncertain') AND s.status IN ('Completed','PartiallyRefunded')
 ORDER BY p.created_at, p.sale_id",
            new { TenantId = tenantId, CariId = cariId }, cancellationToken: ct));

        return rows.Select(r => (r.SaleId, r.CariId)).ToList();
    }

    /// <summary>Open/Due/Uncertain rows for the sales panel pending-fiscalization list.</summary>
    public static async Task<IReadOnlyList<PendingItem>> ListPendingAsync(
        System.Data.IDbConnection conn,
        string tenantId,
        string cariId,
        CancellationToken ct) {
        // The same sale status filter as in DueRowsAsync applies, so rows of other sales are not
        // listed.
        var rows = await conn.QueryAsync<PendingItem>(new CommandDefinition(
            @"SELECT p.sale_id AS SaleId, s.document_no AS DocumentNo, p.credit_amount AS CreditAmount,
       p.allocated_amount AS AllocatedAmount, p.status AS Status,
       p.last_error_code AS LastErrorCode, p.last_error_message AS LastErrorMessage
  FROM credit_fiscal_pending p
  JOIN sales s ON s.id = p.sale_id
 WHERE p.tenant_id=@TenantId AND p.cari_id=@CariId AND p.status IN ('Open','Due','Uncertain')
   AND s.status IN ('Completed','PartiallyRefunded')
 ORDER BY p.created_at, p.sale_id",
            new { TenantId = tenantId, CariId = cariId }, cancellationToken: ct));

        return rows.AsList();
    }
}
