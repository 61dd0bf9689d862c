/*
 * Derives per-generation keys for cancellation and reinstatement records, and turns a cancelled
 * sale back into a completed one inside one serializable transaction. The reversal counts earlier
 * 'sale.cancel' audit entries to find which cancellation generation to undo. For stock movements,
 * cash (kasa) entries and account (cari) entries, it looks up the cancel row stored under
 * CancelKey and writes a counter row under UncancelKey, skipping items that have no cancel row. It
 * then restores the sale status, queues a SaleReinstated outbox message and an audit entry
 * carrying the same JSON payload, commits, and reports the status change to online order handling.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Treasury;
using Drabeno.Sync.Contracts.Wire;

namespace Drabeno.LocalCore.Sales;

public sealed partial class SalesService
{
    // Sunucunun CancelBelgeCloseV2 iptal anahtarlarıyla birebir aynı formül
    // (bkz. cancel-belge.step.ts kasaAction/cariAction + source_event_id): bu
    // jenerasyonda (n>=2) kesilen her iptal mali fişi için hareket/cari temel
    // anahtara `:N` eki eklenir.
    internal static string CancelKey(int generation, string id) =>
        generation > 1 ? Ulid.Derive($"CANCEL:{generation}", id) : Ulid.Derive("CANCEL", id);

    /// <summary>
    /// Counterpart of CancelKey for reinstating rows: generation 1 uses the plain "UNCANCEL" prefix
    /// and generation 3 uses "UNCANCEL:3". The reversal builds these keys from the same generation
    /// and id it used to locate the cancel rows.
    /// </summary>
    internal static string UncancelKey(int generation, string id) =>
        generation > 1 ? Ulid.Derive($"UNCANCEL:{generation}", id) : Ulid.Derive("UNCANCEL", id);

    /// <summary>
    /// Suffix appended to reinstated cash roles: empty for generation 1 and "2" for generation 2,
    /// so a role R becomes "R-GERIAL" or "R-GERIAL2".
    /// </summary>
    private static string GenerationSuffix(int generation) =>
        generation > 1 ? generation.ToString(CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>
    /// Public entry point; the real work in CancelDocumentInnerAsync is passed as a delegate to
    /// ExecuteWithSerializationRetryAsync together with the token.
    /// </summary>
    public Task<CancelDocumentResult> CancelDocumentAsync(CancelDocumentCommand cmd, CancellationToken ct)
        => ExecuteWithSerializationRetryAsync(() => CancelDocumentInnerAsync(cmd, ct), ct);

    private async Task ReverseCancellationInnerAsync(
        string saleId, string tenantId, string branchId, string terminalId, string userId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        // Serializable isolation keeps the status check, the generation count and the existence
        // lookups consistent with the inserts that depend on them.
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var status = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT status FROM sales WHERE id=@SaleId AND tenant_id=@TenantId AND branch_id=@BranchId",
                new { SaleId = saleId, TenantId = tenantId, BranchId = branchId }, tx, cancellationToken: ct));
            if (status == null) throw new SaleValidationException("Satış bulunamadı.", "SALE_NOT_FOUND");
            // A sale that is not cancelled is left as it is, so calling this on an already
            // reinstated sale only commits an empty transaction.
            if (status != "Cancelled") { tx.Commit(); return; }

            var now = _clock.GetUtcNow();
            var generation = await NextCancelGenerationAsync(conn, tx, saleId, ct);
            // generation is one more than the number of logged cancellations, so gen equals that
            // count: one cancellation gives generation 2 and gen 1, and two give generation 3 and
            // gen 2. Math.Max keeps gen at 1 when no cancellation was logged.
            var gen = Math.Max(1, generation - 1); // son kesilmiş iptalin jenerasyonu

            var originals = await conn.QueryAsync<OriginalMovementRow>(new CommandDefinition(
                """
                SELECT id, warehouse_id, product_id, variant_id, quantity, unit
                FROM stock_movements WHERE document_id=@SaleId AND movement_type='SALE'
                """, new { SaleId = saleId }, tx, cancellationToken: ct));
            var reinstateStock = new List<StockComponentV2Wire>();
            foreach (var o in originals)
            {
                // Both keys are derived from the original movement id, so the lookups below find
                // only rows written for this same movement in generation gen.
                var uncancelEventId = UncancelKey(gen, o.id);
                var existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT id FROM stock_movements WHERE source_event_id=@Sid", new { Sid = uncancelEventId }, tx, cancellationToken: ct));
                // An existing uncancel movement means this original was already reinstated in this
                // generation, so a rerun inserts nothing twice.
                if (existing != null) continue;
                var cancelEventId = CancelKey(gen, o.id);
                var cancelReinsert = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT id FROM stock_movements WHERE source_event_id=@Sid", new { Sid = cancelEventId }, tx, cancellationToken: ct));
                // Without a cancel movement there is nothing to undo for this original.
                if (cancelReinsert == null) continue;
                var movementId = Ulid.NewUlid(now);
                // The new movement repeats the original quantity and sign at zero cost, and points
                // to the cancel movement through reversal_of_movement_id.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO stock_movements
                     (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,
                      unit_cost, total_cost, document_id, document_type, user_id, terminal_id,
                      source_event_id, reversal_of_movement_id, source_sale_id, source_sale_line_id,
                      occurred_at, created_at)
                    VALUES
                     (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, 'SALE', @Quantity, @Unit,
                      0, 0, @SaleId, 'SALE_UNCANCEL', @UserId, @TerminalId,
                      @SourceEventId, @ReversalOfMovementId, @SourceSaleId, NULL,
                      @Now, @Now)
                    """,
                    new
                    {
                        Id = movementId, TenantId = tenantId, BranchId = branchId, WarehouseId = o.warehouse_id,
                        ProductId = o.product_id, VariantId = o.variant_id, Quantity = o.quantity, Unit = o.unit,
                        SaleId = saleId, UserId = userId, TerminalId = terminalId, SourceEventId = uncancelEventId,
                        ReversalOfMovementId = cancelReinsert, SourceSaleId = saleId, Now = now
                    }, tx, cancellationToken: ct));
                await UpsertSnapshotAsync(conn, tx, tenantId, branchId, o.warehouse_id, o.product_id, o.quantity, movementId, now, ct, o.variant_id);
                // Only outgoing movements (negative quantity) are reported in the payload, with
                // the sign flipped: a movement of -3 yields a component quantity of 3. An empty
                // variant id is sent as null.
                if (o.quantity < 0)
                    reinstateStock.Add(new StockComponentV2Wire(o.product_id, string.IsNullOrEmpty(o.variant_id) ? null : o.variant_id, -o.quantity, o.warehouse_id));
            }

            // Roles containing -IPTAL or -GERIAL are filtered out, so only the sale's own cash
            // entries are considered and earlier cancel or reinstate rows are not.
            var kasaRows = await conn.QueryAsync<KasaHareketForCancelRow>(new CommandDefinition(
                """
                SELECT id, kasa_hesap_id, yon, tutar_kurus, hareket_rolu, reference_type
                FROM kasa_hareket
                WHERE reference_type IN ('Sale', @AltRef) AND reference_id=@SaleId
                  AND hareket_rolu NOT LIKE '%-IPTAL%' AND hareket_rolu NOT LIKE '%-GERIAL%'
                """, new { SaleId = saleId, AltRef = "SaleAlternativeCompletion" }, tx, cancellationToken: ct));
            foreach (var kasa in kasaRows)
            {
                var reapplyId = CancelKey(gen, kasa.id);
                // A cash entry is reversed only when its cancel row exists under CancelKey for
                // this generation.
                if (!await KasaHareketExistsAsync(conn, tx, reapplyId, ct)) continue;
                var scope = new AuthenticatedScope(tenantId, branchId, terminalId, string.Empty, userId);
                // The counter entry copies the direction and amount of the original, and
                // tersKayitHedefId points at the cancel row it offsets. The business day is
                // resolved for the branch at each entry.
                await TreasuryLedger.TryInsertHareketAsync(conn, tx, _dialect, scope,
                    UncancelKey(gen, kasa.id), kasa.kasa_hesap_id, kasa.yon, kasa.tutar_kurus, "DUZELTME",
                    kasa.hareket_rolu + "-GERIAL" + GenerationSuffix(gen), kasa.reference_type, saleId, null,
                    "Satış iptali geri alındı (mali fiş kesildi): " + saleId, await BusinessDay.ForBranchAsync(conn, tx, branchId, now, ct), now, ct,
                    tersKayitHedefId: reapplyId);
            }

            var cariRows = await conn.QueryAsync<CariHareketForCancelRow>(new CommandDefinition(
                "SELECT id, cari_id, yon, tutar_kurus FROM cari_hareket WHERE kaynak='satis' AND kaynak_id=@SaleId",
                new { SaleId = saleId }, tx, cancellationToken: ct));
            foreach (var cari in cariRows)
            {
                // Same rule as for cash: an account entry is reversed only when a cancel row
                // exists under CancelKey(gen, id).
                var cancelExists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM cari_hareket WHERE id=@Id", new { Id = CancelKey(gen, cari.id) }, tx, cancellationToken: ct));
                if (cancelExists == 0) continue;
                var scope = new AuthenticatedScope(tenantId, branchId, terminalId, string.Empty, userId);
                await CariLedger.TryInsertHareketAsync(conn, tx, _dialect, scope, UncancelKey(gen, cari.id),
                    cari.cari_id, now, cari.yon, cari.tutar_kurus, "manuel", saleId, "Satış iptali geri alındı (mali fiş kesildi): " + saleId, now, ct);
            }

            // cancel_kind is cleared together with the status, so the sale no longer carries any
            // cancellation marker.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE sales SET status='Completed', cancel_kind=NULL, updated_at=@Now WHERE id=@SaleId",
                new { SaleId = saleId, Now = now }, tx, cancellationToken: ct));
            // The fiscal pending count is invalidated here and again after commit, once the new
            // status is visible.
            FiscalPendingCountCache.Invalidate(tenantId);

            var saleLinesJson = await conn.QueryAsync<UncancelLineRow>(new CommandDefinition(
                "SELECT product_id, quantity, unit_price, line_total FROM sale_lines WHERE sale_id=@Id ORDER BY line_no", new { Id = saleId }, tx, cancellationToken: ct));
            var salePaymentsJson = await conn.QueryAsync<UncancelPaymentRow>(new CommandDefinition(
                "SELECT method, amount, change_given FROM sale_payments WHERE sale_id=@Id", new { Id = saleId }, tx, cancellationToken: ct));
            // paymentTotals nets change per method: for example, payments of 100 with 20 change
            // and 50 with none give a net of 130. cancelledAt carries the time of this
            // reinstatement.
            var payload = JsonSerializer.Serialize(new
            {
                saleId,
                lineQuantities = saleLinesJson.Select(l => new { productId = l.product_id, quantity = l.quantity, unitPrice = l.unit_price, lineTotal = l.line_total }),
                paymentTotals = salePaymentsJson.GroupBy(p => p.method).Select(g => new { method = g.Key, net = g.Sum(p => p.amount - p.change_given) }),
                cancelledAt = now,
                userId,
                stockComponents = reinstateStock
            });
            // The outbox id is UncancelKey over the sale id, so each generation's reinstatement
            // message gets its own key.
            await OutboxWriter.WriteAsync(conn, tx, _dialect, new OutboxEnvelope(
                UncancelKey(gen, saleId), tenantId, branchId, terminalId, "Sale", saleId, "SaleReinstated", 1, null, payload, now, null, null, false), ct);

            // The audit action is 'sale.uncancel', which NextCancelGenerationAsync does not count,
            // so reinstating a sale does not change the generation a later cancellation receives.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO audit_logs
                 (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, created_at)
                VALUES
                 (@Id, @TenantId, @BranchId, @TerminalId, @UserId, 'sale.uncancel', 'Sale', @SaleId, @NewValue, @Now)
                """,
                new { Id = Ulid.NewUlid(now), TenantId = tenantId, BranchId = branchId, TerminalId = terminalId, UserId = userId, SaleId = saleId, NewValue = payload, Now = now }, tx, cancellationToken: ct));
            tx.Commit();
            FiscalPendingCountCache.Invalidate(tenantId);
            // The online order notification runs after commit and receives the connection factory
            // rather than this transaction.
            await OnlineOrderEvents.TryOnSaleStatusChangedAsync(_factory, _dialect, tenantId, terminalId, saleId, now, ct);
        }
        catch { SafeRollback(tx); throw; }
    }

    /// <summary>
    /// Counts the logged cancellations of the sale inside the caller's transaction and adds one: no
    /// prior cancellation gives 1, and two give 3.
    /// </summary>
    private static async Task<int> NextCancelGenerationAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, string saleId, CancellationToken ct)
    {
        var committedCancellations = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM audit_logs WHERE entity_type='Sale' AND entity_id=@SaleId AND action='sale.cancel'",
            new { SaleId = saleId }, tx, cancellationToken: ct));
        return 1 + (int)committedCancellations;
    }

    private static async Task<bool> KasaHareketExistsAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx, string id, CancellationToken ct)
    {
        // Tests for a cash entry by exact id, the key produced by CancelKey at the call site.
        var n = await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM kasa_hareket WHERE id=@Id", new { Id = id }, tx, cancellationToken: ct));
        return n > 0;
    }
}
