/*
 * Drives on-demand snapshot resends. RequestSnapshotSectionsAsync maps each snapshot section to
 * its bootstrap sections through SnapshotSectionTables, rewinds their cloud_bootstrap_state rows
 * and marks the snapshot_sections row pending under a command id. AdvanceSnapshotProgressAsync
 * runs inside a caller's transaction as a bootstrap section progresses: it adds the processed
 * count and flips the snapshot row to SENT once every mapped bootstrap section is done.
 * GetSnapshotStatusAsync and MarkSnapshotFailedAsync read and fail those rows, each on its own
 * connection. The private row classes are Dapper mapping shapes, and DefaultBranchIdAsync resolves
 * a tenant's fallback branch, optionally cached per chunk.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.CloudSync;

/// <summary>
/// Cloud Event Backbone — master ilk dolum iskelesi ("paketin" omurgasi).
/// Yerel tablolardaki master veriyi kanonik olaylara çevirip sync_outbox'a basar.
/// Bölüm bölüm, sayfalı ilerleme cloud_bootstrap_state satırına kaydedilir (cursor + done).
///   1 tenant   : settings → TenantProfileUpserted
///   2 branches : branches → BranchUpserted
///   3 terminals: terminals → TerminalUpserted
/// </summary>
public sealed partial class BootstrapEnqueuer
{
    /// <summary>
    /// The same eight keys as SnapshotSectionTables, in a fixed order, which gives callers a stable
    /// list of valid snapshot section names.
    /// </summary>
    public static IReadOnlyList<string> SnapshotSectionNames { get; } = new[] {
        "catalog", PricesSection, "customers", "warehouses", "stock", RecipesSection, "modifiers", "settings",
    };

    /// <summary>Snapshot bölümü → yeniden baştan gönderilecek bootstrap bölümleri.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> SnapshotSectionTables = new Dictionary<string, string[]>
    {
        ["catalog"] = new[] { "categories", "products", "unit_conversions" },
        [PricesSection] = new[] { PricesSection },
        ["customers"] = new[] { "customers" },
        ["warehouses"] = new[] { "warehouses" },
        ["stock"] = new[] { "stock_movements" },
        [RecipesSection] = new[] { RecipesSection },
        ["modifiers"] = new[] { ModifierGroupsSection, ModifierOptionsSection },
        ["settings"] = new[] { "tenant", "branches", "terminals", "payment_methods", "kasa_hesap", "staff" },
    };

    /// <summary>
    /// Resets upload progress for each requested section and marks it pending under commandId, all
    /// in one transaction. Any failure rolls back every section and rethrows. Names not in
    /// SnapshotSectionTables are skipped silently, so an all-unknown list commits nothing.
    /// </summary>
    public async Task RequestSnapshotSectionsAsync(IReadOnlyList<string> sections, string commandId, DateTimeOffset now, CancellationToken ct)
    {
        // Every section's reset and its pending marker share one connection and one transaction,
        // so a request is applied as a whole or not at all.
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        try
        {
            foreach (var section in sections)
            {
                // Unknown names are ignored rather than rejected, so a mixed list still commits
                // the known sections.
                if (!SnapshotSectionTables.TryGetValue(section, out var tables)) continue;
                // Rewinding cursor_value to '' and done to 0 makes the bootstrap pass resend each
                // mapped table from its first page. This is a plain UPDATE, so a bootstrap section
                // with no cloud_bootstrap_state row is left without one.
                foreach (var t in tables)
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE cloud_bootstrap_state SET cursor_value='', done=0, updated_at=@Now WHERE section=@S",
                        new { S = t, Now = now }, tx, cancellationToken: ct));
                // Marked pending only after its tables are rewound. A name listed twice is simply
                // reset twice with the same values.
                await UpsertSnapshotSectionAsync(conn, tx, section, SnapshotStatePending, commandId, now, ct);
            }
            // Commit only after the loop finishes. Cancellation or any SQL error lands in the
            // catch, which rolls back and rethrows.
            tx.Commit();
        }
        catch { TransactionRetry.SafeRollback(tx); throw; }
    }

    /// <summary>
    /// Update-then-insert upsert: a re-request reuses the existing row, clears completed_at and
    /// last_error, and sets event_count back to 0, so counts start fresh for the new command id.
    /// </summary>
    private static async Task UpsertSnapshotSectionAsync(IDbConnection conn, IDbTransaction tx, string section, string state,
        string commandId, DateTimeOffset now, CancellationToken ct)
    {
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE snapshot_sections\r\n   SET state=@State, command_id=@CommandId, event_count=0, requested_at=@Now,\r\n       completed_at=NULL, last_error=NULL, updated_at=@Now\r\n WHERE section=@S",
            new { S = section, State = state, CommandId = commandId, Now = now }, tx, cancellationToken: ct));
        // Zero affected rows means the section was never requested before, so a new row is
        // inserted. completed_at and last_error are left to their column defaults.
        if (updated == 0)
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO snapshot_sections (section, state, command_id, event_count, requested_at, updated_at)\r\nVALUES (@S, @State, @CommandId, 0, @Now, @Now)",
                new { S = section, State = state, CommandId = commandId, Now = now }, tx, cancellationToken: ct));
    }

    /// <summary>Bootstrap bölümü ilerlerken onu içeren snapshot bölümlerinin sayacını artırır;
    /// eşlenen tüm bootstrap bölümleri done=1 olunca SENT.</summary>
    private async Task AdvanceSnapshotProgressAsync(IDbConnection conn, IDbTransaction tx, string bootstrapSection,
        int processed, DateTimeOffset now, CancellationToken ct)
    {
        // A bootstrap section is matched against every snapshot section, so each snapshot that
        // lists it gets its counter advanced.
        foreach (var (snapshotSection, bootstrapSections) in SnapshotSectionTables)
        {
            // Names are compared case-sensitively, so the bootstrap section name must match the
            // map's spelling exactly.
            if (!bootstrapSections.Contains(bootstrapSection, StringComparer.Ordinal)) continue;
            var state = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT state FROM snapshot_sections WHERE section=@S", new { S = snapshotSection }, tx, cancellationToken: ct));
            // A missing snapshot_sections row means this snapshot was never requested, so nothing
            // is counted. Any existing row is updated whatever its state, including SENT or
            // FAILED.
            if (state is null) continue;
            // Completion needs done=1 on every mapped bootstrap section. A missing state row reads
            // as null and counts as not done. For example, catalog with categories=1, products=1
            // and unit_conversions=0 stays unfinished.
            var allDone = true;
            foreach (var bs in bootstrapSections)
            {
                var done = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                    "SELECT done FROM cloud_bootstrap_state WHERE section=@S", new { S = bs }, tx, cancellationToken: ct));
                // The first unfinished section settles the answer, so the remaining sections are
                // not queried.
                if (done != 1) { allDone = false; break; }
            }
            // The count is always added. State and completed_at change only when allDone is 1, so
            // partial progress keeps the current state. For example, 200 processed on a row at 300
            // gives 500.
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE snapshot_sections
   SET event_count = event_count + @Processed,
       state = CASE WHEN @AllDone = 1 THEN 'SENT' ELSE state END,
       completed_at = CASE WHEN @AllDone = 1 THEN @Now ELSE completed_at END,
       updated_at = @Now
 WHERE section = @S",
                new { S = snapshotSection, Processed = (long)processed, AllDone = allDone ? 1 : 0, Now = now }, tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Returns every snapshot row sorted by section name, with the timestamps rendered as text
    /// through the SQL dialect so they map onto the status object's string-shaped fields.
    /// </summary>
    public async Task<IReadOnlyList<SnapshotSectionStatus>> GetSnapshotStatusAsync(CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        var rows = await conn.QueryAsync<SnapshotSectionStatus>(new CommandDefinition(
            $@"SELECT section AS Section, state AS State, command_id AS CommandId, event_count AS EventCount,
       {_dialect.TimestampAsText("requested_at")} AS RequestedAt,
       {_dialect.TimestampAsText("completed_at")} AS CompletedAt,
       last_error AS LastError
  FROM snapshot_sections
 ORDER BY section", cancellationToken: ct));
        // Materialized into a list so nothing depends on the connection after it is disposed.
        return rows.ToList();
    }

    /// <summary>
    /// Sets FAILED and records the error, leaving command_id, event_count and requested_at as they
    /// were. An unknown section matches no row and changes nothing.
    /// </summary>
    public async Task MarkSnapshotFailedAsync(string section, string error, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Errors are cut to their first 500 characters. For example, a 750-character message is
        // stored as characters 0 to 499.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE snapshot_sections SET state='FAILED', last_error=@Err, updated_at=@Now WHERE section=@S",
            new { S = section, Err = error.Length > 500 ? error[..500] : error, Now = now }, cancellationToken: ct));
    }

    /// <summary>
    /// Holds one bootstrap section's saved page cursor and its done flag (0 or 1).
    /// </summary>
    private sealed class BootstrapStateRow { public string Cursor { get; set; } = ""; public int Done { get; set; } }

    /// <summary>
    /// Sale header shape for Dapper, mapped from columns by property name. Non-null strings default
    /// to "" and nullable members accept NULL columns. Amounts are whole longs.
    /// </summary>
    private sealed class SaleRow
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string TerminalId { get; set; } = "";
        public string DocumentNo { get; set; } = "";
        public string Status { get; set; } = "";
        public long GrandTotal { get; set; }
        public string? ShiftId { get; set; }
        public string? UserId { get; set; }
        public string? CustomerId { get; set; }
        public long? SubtotalNet { get; set; }
        public long? TotalVat { get; set; }
        public long? TotalDiscount { get; set; }
        public string? FiscalStatus { get; set; }
        public string? SaleChannel { get; set; }
        public string? ExternalOrderRef { get; set; }
        public string? CashierName { get; set; }
        public string? TerminalCode { get; set; }
        public long? QueueNo { get; set; }
        public long? IkramTotal { get; set; }
        public string? CompletedAt { get; set; }
        public string? UpdatedAt { get; set; }
    }

    /// <summary>
    /// One sale line. LineNo gives its order within the sale identified by SaleId.
    /// </summary>
    private sealed class LineRow
    {
        public string Id { get; set; } = "";
        public string SaleId { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string ProductName { get; set; } = "";
        public long LineNo { get; set; }
        public string? CategoryName { get; set; }
        public string? CategoryId { get; set; }
        public long Quantity { get; set; }
        public string? Unit { get; set; }
        public long UnitPrice { get; set; }
        public long VatRateBp { get; set; }
        public string? TaxMode { get; set; }
        public long DiscountAmount { get; set; }
        public long LineNet { get; set; }
        public long VatAmount { get; set; }
        public long LineTotal { get; set; }
        public string? SourceBarcode { get; set; }
        public long? IkramAmount { get; set; }
    }

    /// <summary>
    /// One payment of a sale. ExternallyCollected and OkcDisi are numeric flags kept as longs.
    /// </summary>
    private sealed class PaymentRow
    {
        public string SaleId { get; set; } = "";
        public string Method { get; set; } = "";
        public long Amount { get; set; }
        public long ChangeGiven { get; set; }
        public string? Reference { get; set; }
        public string? CustomerId { get; set; }
        public long ExternallyCollected { get; set; }
        public string? OdenmezKisiId { get; set; }
        public string? OdenmezKisiAdi { get; set; }
        public string? PaymentMethodKod { get; set; }
        public long OkcDisi { get; set; }
    }

    /// <summary>
    /// Modifier selection: how many times (Count) an option was chosen on a given sale line.
    /// </summary>
    private sealed class ModifierRow
    {
        public string SaleLineId { get; set; } = "";
        public string OptionId { get; set; } = "";
        public long Count { get; set; }
    }

    /// <summary>
    /// Pairs a product id with its purchase price.
    /// </summary>
    private sealed class CostRow
    {
        public string ProductId { get; set; } = "";
        public long PurchasePrice { get; set; }
    }

    /// <summary>
    /// Return header tied to the sale it reverses through SaleId.
    /// </summary>
    private sealed class ReturnRow
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string TerminalId { get; set; } = "";
        public string SaleId { get; set; } = "";
        public long TotalAmount { get; set; }
        public string? PerformedBy { get; set; }
        public string? Source { get; set; }
        public string? Reason { get; set; }
        public string? ShiftId { get; set; }
        public string? CreatedAt { get; set; }
    }

    /// <summary>
    /// Totals of a refund split into four buckets, read as a single row.
    /// </summary>
    private sealed class RefundMixRow
    {
        public long Cash { get; set; }
        public long Card { get; set; }
        public long Credit { get; set; }
        public long Other { get; set; }
    }

    /// <summary>
    /// One returned line, pointing back to the sale line it reverses.
    /// </summary>
    private sealed class ReturnLineRow
    {
        public string OriginalSaleLineId { get; set; } = "";
        public string? ProductId { get; set; }
        public string VariantId { get; set; } = "";
        public long ReturnedQuantity { get; set; }
        public long UnitPrice { get; set; }
        public long TotalAmount { get; set; }
        public string Disposition { get; set; } = "";
    }

    /// <summary>
    /// Account movement row. TerminalId and UserId may be NULL, unlike TenantId and BranchId.
    /// </summary>
    private sealed class CariHareketRow
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string? TerminalId { get; set; }
        public string? UserId { get; set; }
        public string CariId { get; set; } = "";
        public string Yon { get; set; } = "";
        public long TutarKurus { get; set; }
        public string Kaynak { get; set; } = "";
        public string? KaynakId { get; set; }
        public string? TersKayitHedefId { get; set; }
        public string? Tarih { get; set; }
    }

    /// <summary>
    /// Cash-account movement row, with optional reference, shift and business-date columns.
    /// </summary>
    private sealed class KasaHareketRow
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string KasaHesapId { get; set; } = "";
        public string Yon { get; set; } = "";
        public long TutarKurus { get; set; }
        public string HareketTipi { get; set; } = "";
        public string HareketRolu { get; set; } = "";
        public string? ReferenceType { get; set; }
        public string? ReferenceId { get; set; }
        public string? ShiftId { get; set; }
        public string? BusinessDate { get; set; }
        public string? ActorUserId { get; set; }
        public string? CreatedAt { get; set; }
    }

    /// <summary>
    /// Stock movement row. ReversalOfMovementId can link it to an earlier movement, and the source
    /// sale fields tie it to a sale line.
    /// </summary>
    private sealed class MovementRow
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string WarehouseId { get; set; } = "";
        public string? ProductId { get; set; }
        public string? VariantId { get; set; }
        public string? ProductName { get; set; }
        public string? LotNo { get; set; }
        public string MovementType { get; set; } = "";
        public long Quantity { get; set; }
        public string Unit { get; set; } = "";
        public long UnitCost { get; set; }
        public long TotalCost { get; set; }
        public string? DocumentId { get; set; }
        public string? DocumentType { get; set; }
        public string? UserId { get; set; }
        public string? TerminalId { get; set; }
        public string? SourceEventId { get; set; }
        public string? ReversalOfMovementId { get; set; }
        public string? SourceSaleId { get; set; }
        public string? SourceSaleLineId { get; set; }
        public string? SupplierId { get; set; }
        public string? ReasonCode { get; set; }
        public string? Note { get; set; }
        public string? OccurredAt { get; set; }
    }

    /// <summary>
    /// The default branch is the tenant's oldest by created_at, with id breaking ties. A tenant
    /// without branches yields an empty string instead of null.
    /// </summary>
    private static async Task<string> DefaultBranchIdAsync(IDbConnection conn, IDbTransaction tx, string tenantId, CancellationToken ct)
        => await conn.ExecuteScalarAsync<string>(new CommandDefinition(
               "SELECT id FROM branches WHERE tenant_id=@T ORDER BY created_at, id LIMIT 1", new { T = tenantId }, tx, cancellationToken: ct))
           ?? string.Empty;

    /// <summary>
    /// The default branch of each tenant, looked up once per <paramref name="branchByTenant"/>, for
    /// chunks whose rows may belong to several tenants.
    /// </summary>
    private static async Task<string> DefaultBranchIdAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, Dictionary<string, string> branchByTenant, CancellationToken ct)
    {
        // The cache also keeps empty results, so a tenant without branches is queried only once.
        // For example, rows for tenants A, A, B cost two queries.
        if (!branchByTenant.TryGetValue(tenantId, out var branchId))
            branchByTenant[tenantId] = branchId = await DefaultBranchIdAsync(conn, tx, tenantId, ct);
        return branchId;
    }
}
