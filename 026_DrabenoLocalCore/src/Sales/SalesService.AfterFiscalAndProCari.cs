/*
 * Finalizes, abandons and inspects sales, and works out Pro Cari discounts when a sale is created.
 * Finalization runs in one serializable transaction. It writes stock movements and snapshot
 * deltas, cash and account ledger entries for payments, the buffered outbox envelope and a fiscal
 * verdict event, then marks the sale Completed, releases stock reservations and writes an audit
 * row. Abandoning a draft uses the same transaction pattern to cancel it, release reservations and
 * drop its buffered outbox row. The Pro Cari helpers build indexed order lines, run the discount
 * engine, check override and client-expectation rules, and spread the applied discount back onto
 * the command's lines by index.
 */
using Dapper;
using Drabeno.Drivers.ReceiptPrinter.EscPos;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.CloudSync.Outbox;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.ProCari;
using Drabeno.Primitives;
using Drabeno.Sync.Contracts;
using Drabeno.Sync.Contracts.Payloads;
using System.Data;
using System.Text.Json;

namespace Drabeno.LocalCore.Sales;

public sealed partial class SalesService : ISaleFinalizer
{
    /// <summary>
    /// Satışı tamamlar: stok düşer (+StockMovement), ödemeler Kasa/Cari
    /// hareketlerine işlenir, bekleyen outbox zarfı yazılır. Zaten Completed
    /// satış yeniden finalize edilmez.
    /// </summary>
    private async Task<SaleFinalizeOutcome> FinalizeInnerAsync(string saleId, CancellationToken ct)
    {
        // Each attempt opens its own connection, so everything below commits or rolls back as a
        // unit.
        using var conn = _factory.Create();
        conn.Open();
        // Serializable isolation keeps the status check and every write after it consistent, so
        // two concurrent finalizations of the same draft cannot both pass the Draft check.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var sale = await conn.QuerySingleOrDefaultAsync<SaleForFinalizeRow>(new CommandDefinition(
                @"SELECT id, tenant_id, branch_id, terminal_id, shift_id, user_id, document_no,
       status, grand_total, fiscal_status
  FROM sales WHERE id=@SaleId",
                new { SaleId = saleId }, tx, cancellationToken: ct));
            // Only a Draft sale proceeds. A missing sale, an already Completed sale and any other
            // status each map to a distinct outcome without writing anything.
            if (sale is null) return SaleFinalizeOutcome.NotFound;
            if (sale.status == "Completed") return SaleFinalizeOutcome.AlreadyFinalized;
            if (sale.status != "Draft") return SaleFinalizeOutcome.NotFinalizable;

            // One timestamp is used for every row written in this finalization, so movements,
            // ledger entries, the envelope and the audit row all share the same instant.
            var now = _clock.GetUtcNow();
            var scope = new AuthenticatedScope(sale.tenant_id, sale.branch_id, sale.terminal_id,
                string.Empty, sale.user_id);

            // 1) Stok — Kasa/Cari ile AYNI transaction.
            foreach (var effect in await StockReservationLedger.PlannedEffectsAsync(conn, tx, saleId, ct))
            {
                // A new id is made for each planned effect, and the same id is passed to the
                // snapshot upsert so the snapshot can point at the movement that changed it.
                var movementId = Ulid.NewUlid(now);
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO stock_movements
 (id, tenant_id, branch_id, warehouse_id, product_id, variant_id, movement_type, quantity, unit,
  unit_cost, total_cost, document_id, document_type, user_id, terminal_id,
  source_event_id, occurred_at, created_at)
VALUES
 (@Id, @TenantId, @BranchId, @WarehouseId, @ProductId, @VariantId, 'SALE', @Quantity, @Unit,
  @UnitCost, @TotalCost, @SaleId, 'SALE', @UserId, @TerminalId, @SourceEventId, @Now, @Now)",
                    new
                    {
                        Id = movementId, TenantId = sale.tenant_id, BranchId = sale.branch_id,
                        effect.WarehouseId, effect.ProductId, effect.VariantId,
                        Quantity = -effect.Quantity, effect.Unit,
                        effect.UnitCost, effect.TotalCost, SaleId = saleId,
                        UserId = sale.user_id, TerminalId = sale.terminal_id, effect.SourceEventId, Now = now
                    }, tx, cancellationToken: ct));
                await UpsertSnapshotAsync(conn, tx, sale.tenant_id, sale.branch_id,
                    effect.WarehouseId, effect.ProductId, -effect.Quantity,
                    movementId, now, ct, effect.VariantId);
            }

            // 2) Ödemeler → Kasa.
            var payments = (await conn.QueryAsync<PaymentForFinalizeRow>(new CommandDefinition(
                @"SELECT method, amount, change_given, customer_id
  FROM sale_payments WHERE sale_id=@SaleId ORDER BY id",
                new { SaleId = saleId }, tx, cancellationToken: ct))).AsList();
            var businessDate = await BusinessDay.ForBranchAsync(conn, tx, sale.branch_id, now, ct);
            for (var paymentIndex = 0; paymentIndex < payments.Count; paymentIndex++)
            {
                var p = payments[paymentIndex];
                // Net amount is the tendered amount minus change, in minor units; 10000 tendered
                // with 2000 change books 8000.
                var netKurus = p.amount - p.change_given;
                // Credit and IKRAM payments never reach the cash ledger, and zero or negative nets
                // are dropped. Credit payments are handled in the customer-account pass below.
                if (p.method == "CREDIT" || p.method == "IKRAM") continue;
                if (netKurus <= 0L) continue;
                var kasaHesapId = await Treasury.TreasuryLedger.ResolveKasaHesapIdAsync(
                    conn, tx, sale.tenant_id, sale.terminal_id, sale.branch_id, p.method, ct);
                // A payment method with no matching cash account is skipped without error, so that
                // amount is not booked to any cash account.
                if (kasaHesapId is null) continue; // eşleşen hesap yok
                // The entry id is derived from the sale id and the payment's position in the
                // id-ordered list. A retried finalization therefore produces the same ids. The
                // reference text joins method and index, for example CASH0.
                await Treasury.TreasuryLedger.TryInsertHareketAsync(conn, tx, _dialect, scope,
                    DeterministicPaymentHareketId(saleId, paymentIndex), kasaHesapId,
                    "GIRIS", netKurus, "SATIS",
                    p.method + paymentIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    "Sale", saleId,
                    sale.shift_id, null, businessDate, now, ct);
                // Nakit: vardiyaya kasa hesabı bağlanır (lazy bind).
                if (p.method == "CASH" && sale.shift_id is not null)
                    await Treasury.TreasuryLedger.LazyBindShiftKasaHesapAsync(
                        conn, tx, sale.shift_id, kasaHesapId, ct);
            }
            // Veresiye ödemeleri → Cari (müşteri başına tek hareket).
            var creditIndex = 0;
            // Credit payments without a customer id are ignored entirely. The rest are summed per
            // customer, so several credit payments for one customer become a single debt entry.
            foreach (var group in payments
                .Where(p => p.method == "CREDIT" && p.customer_id is not null)
                .GroupBy(p => p.customer_id!))
            {
                // The index is incremented before the net check, so a skipped group still uses up
                // its number and later groups keep the same deterministic ids.
                creditIndex++;
                long net = 0;
                foreach (var p in group) net += p.amount - p.change_given;
                if (net <= 0L) continue;
                await Cari.CariLedger.TryInsertHareketAsync(conn, tx, _dialect, scope,
                    DeterministicSaleHareketId(saleId, creditIndex), group.Key, now, "borc", net,
                    "satis", saleId, "Veresiye satış " + sale.document_no, now, ct);
            }

            // 3) Bekleyen outbox zarfı nihai fiscalStatus ile yazılır.
            var finalFiscalStatus = sale.fiscal_status == "NotRequired"
                ? "NotRequired" : "FiscalCompleted";
            // Filled only from the pending payload. It stays null when there is no pending row or
            // it has no string reason.
            string? deferredNotRequiredReason = null;
            var pending = await conn.QuerySingleOrDefaultAsync<PendingOutboxRow>(new CommandDefinition(
                "SELECT event_type, schema_version, payload_json FROM sale_pending_outbox WHERE sale_id=@SaleId",
                new { SaleId = saleId }, tx, cancellationToken: ct));
            if (pending is not null)
            {
                // If the payload cannot be parsed into an object, the original payload text is
                // written unchanged below.
                var obj = System.Text.Json.Nodes.JsonNode.Parse(pending.payload_json)?.AsObject();
                if (obj is not null)
                {
                    obj["fiscalStatus"] = finalFiscalStatus;
                    // The internal reason key is removed before publishing so it never reaches the
                    // outbox, but its string value is kept for the NotRequired event.
                    if (obj.Remove("_pendingNotRequiredReason", out var reasonNode)
                        && reasonNode is System.Text.Json.Nodes.JsonValue reasonValue
                        && reasonValue.TryGetValue<string>(out var parsedReason))
                        deferredNotRequiredReason = parsedReason;
                }
                // The envelope uses the sale id as its id, with the schema version read back from
                // the pending row.
                await OutboxWriter.WriteAsync(conn, tx, _dialect,
                    new OutboxEnvelope(saleId, sale.tenant_id, sale.branch_id, sale.terminal_id,
                        "Sale", saleId, pending.event_type, (int)pending.schema_version,
                        null, obj?.ToJsonString() ?? pending.payload_json,
                        now, null, null, false), ct);
                // The buffered row is deleted in the same transaction, so a committed finalization
                // never leaves a pending copy behind.
                await conn.ExecuteAsync(new CommandDefinition(
                    "DELETE FROM sale_pending_outbox WHERE sale_id=@SaleId",
                    new { SaleId = saleId }, tx, cancellationToken: ct));
            }
            // Fiş hükmü olayı.
            if (finalFiscalStatus == "NotRequired")
            {
                // e-Belge varsa gerekçe E_DOCUMENT, yoksa ertelenmiş gerekçe.
                var hasEInvoice = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM sale_einvoice_documents WHERE sale_id=@SaleId",
                    new { SaleId = saleId }, tx, cancellationToken: ct)) > 0;
                // An existing e-document row takes precedence and forces the reason E_DOCUMENT;
                // otherwise the deferred reason is used, which may be null.
                var notRequiredReason = hasEInvoice ? "E_DOCUMENT" : deferredNotRequiredReason;
                await Fiscal.FiscalCoordinator.WriteSaleFiscalNotRequiredEventAsync(conn, tx, _dialect,
                    sale.tenant_id, sale.branch_id, sale.terminal_id, saleId, notRequiredReason, now, ct);
            }
            else if (sale.fiscal_status == "FiscalCompleted")
            {
                // A sale whose stored fiscal status is neither NotRequired nor FiscalCompleted
                // gets no fiscal event here, even though its envelope says FiscalCompleted.
                await Fiscal.FiscalCoordinator.WriteSaleFiscalCompletedEventAsync(conn, tx, _dialect,
                    saleId, sale.tenant_id, sale.branch_id, sale.terminal_id, now, ct);
            }

            // The status change comes after all ledger and outbox writes but inside the same
            // transaction, so readers never see Completed without them.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE sales SET status='Completed', completed_at=@Now, updated_at=@Now WHERE id=@SaleId",
                new { SaleId = saleId, Now = now }, tx, cancellationToken: ct));
            // The cache is invalidated here and again after commit.
            FiscalPendingCountCache.Invalidate(sale.tenant_id);

            // Reservations are released only after the real stock movements are written above,
            // within the same transaction.
            await StockReservationLedger.ReleaseAsync(conn, tx, saleId, ct);
            await RecordProCariCompletionAsync(conn, tx, saleId, now, ct);

            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO audit_logs
 (id, tenant_id, branch_id, terminal_id, user_id, action, entity_type, entity_id, new_value, created_at)
VALUES
 (@Id, @TenantId, @BranchId, @TerminalId, @UserId, 'sale.finalize', 'Sale', @SaleId, @NewValue, @Now)",
                new
                {
                    Id = Ulid.NewUlid(now), TenantId = sale.tenant_id, BranchId = sale.branch_id,
                    TerminalId = sale.terminal_id, UserId = sale.user_id, SaleId = saleId,
                    NewValue = JsonSerializer.Serialize(new { documentNo = sale.document_no, sale.grand_total }),
                    Now = now
                }, tx, cancellationToken: ct));

            // Nothing is visible to other connections until this commit; any exception before it
            // goes to the rollback path.
            tx.Commit();
            FiscalPendingCountCache.Invalidate(sale.tenant_id);
            return SaleFinalizeOutcome.Finalized;
        }
        catch
        {
            // Rolls back and rethrows the original exception, so callers see the failure
            // unchanged.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Ödemesi başarısız olan / vazgeçilen taslak satışı iptal eder ve stok
    /// rezervasyonunu bırakır. Satış yoksa veya Draft değilse false; zaten
    /// iptal edilmişse true döner.
    /// </summary>
    public Task<bool> AbandonUnfiscalizedSaleAsync(string saleId, CancellationToken ct)
        => ExecuteWithSerializationRetryAsync(
            () => AbandonInnerAsync(saleId, ct), ct);

    /// <summary>
    /// Wrapped by ExecuteWithSerializationRetryAsync in the public method; each attempt runs in a
    /// fresh serializable transaction.
    /// </summary>
    private async Task<bool> AbandonInnerAsync(string saleId, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var status = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT status FROM sales WHERE id=@SaleId",
                new { SaleId = saleId }, tx, cancellationToken: ct));
            // An unknown sale returns false without writing anything.
            if (status is null) return false;
            if (status == "Cancelled")
            {
                // Already cancelled counts as success, which makes repeated abandon calls
                // idempotent; the transaction has no writes to commit.
                tx.Commit();
                return true;
            }
            // Completed and every other non-Draft status are refused with false, and nothing is
            // written.
            if (status != "Draft") return false; // Completed vb.: iptal edilmez
            // The caller has already confirmed Draft status inside this transaction, which the
            // helper requires.
            await AbandonDraftWithinTxAsync(conn, tx, saleId, _clock.GetUtcNow(), ct);
            tx.Commit();
            return true;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Draft satış iptalinin ortak tx gövdesi: status + cancel_kind kolonu,
    /// StockReservationLedger.Release, pending_outbox temizliği — AYNI tx.
    /// Yalnız Draft varsayılır (çağıran).
    /// </summary>
    private static async Task AbandonDraftWithinTxAsync(
        IDbConnection conn, IDbTransaction tx, string saleId, DateTimeOffset now,
        CancellationToken ct, string cancelKind = "PaymentFailed")
    {
        // The cancel kind defaults to PaymentFailed and is passed through
        // SaleCancelKinds.Normalize before storing.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sales SET status='Cancelled', cancel_kind=@CancelKind, updated_at=@Now WHERE id=@SaleId",
            new { SaleId = saleId, Now = now,
                  CancelKind = SaleCancelKinds.Normalize(cancelKind) },
            tx, cancellationToken: ct));
        // Releasing reservations in the same transaction as the status change means a cancelled
        // draft never keeps stock held.
        await StockReservationLedger.ReleaseAsync(conn, tx, saleId, ct);
        // Bekleyen tampon outbox satırı da silinir.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM sale_pending_outbox WHERE sale_id=@SaleId",
            new { SaleId = saleId }, tx, cancellationToken: ct));
    }

    /// <summary>Satışta harici tahsil edilmiş (ya da ÖKC dışı kart) ödeme var mı?</summary>
    public async Task<bool> HasExternallyCollectedCardAsync(string saleId, CancellationToken ct)
    {
        // Runs without a transaction because it only reads.
        using var conn = _factory.Create();
        conn.Open();
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM sale_payments WHERE sale_id=@SaleId AND (externally_collected=1 OR (okc_disi=1 AND method='CARD'))",
            new { SaleId = saleId }, cancellationToken: ct));
        // True when at least one payment was collected outside the system, or is a CARD payment
        // flagged okc_disi.
        return count > 0;
    }

    /// <summary>
    /// Each order line's key is its index in the input list as an invariant string.
    /// ApplyProCariAsync later parses these keys back to find the sale line to update.
    /// </summary>
    internal static IReadOnlyList<ProCariOrderLine> BuildProCariOrderLines(
        IReadOnlyList<CreateSaleLine> lines,
        IReadOnlyDictionary<string, ProductRow> products)
    {
        var orderLines = new List<ProCariOrderLine>(lines.Count);
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // A product missing from the dictionary leaves product null, so the category is null
            // and the price falls back to 0.
            products.TryGetValue(line.ProductId, out var product);
            // An explicit override price wins, then the product's effective price, then zero.
            var unitPrice = line.UnitPriceOverride?.Minor ?? product?.effective_price ?? 0L;
            var lineGross = MoneyMath.MultiplyByQuantity(new MoneyMinor(unitPrice), line.Quantity).Minor;
            orderLines.Add(new ProCariOrderLine(
                i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                line.ProductId,
                product?.category_id,
                lineGross,
                Math.Min(line.DiscountAmount.Minor, Math.Max(0L, lineGross))));
        }
        return orderLines;
    }

    /// <summary>
    /// Returns the command unchanged or with Pro Cari discounts added to its lines, along with the
    /// rule, calculation and override details.
    /// </summary>
    private async Task<ProCariSaleOutcome> ApplyProCariAsync(
        CreateSaleCommand cmd,
        IDbConnection conn,
        IDbTransaction tx,
        IReadOnlyDictionary<string, ProductRow> products,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Sales without a customer skip Pro Cari entirely.
        if (string.IsNullOrWhiteSpace(cmd.CustomerId))
            return ProCariSaleOutcome.None(cmd);
        // resolve clock kesimi = created_at clock kesimi (aynı TimeProvider).
        var context = await ProCariStore.ResolveAsync(conn, tx, _dialect,
            cmd.TenantId, cmd.CustomerId, now, _clock.LocalTimeZone, ct);
        // A null context means the customer has no Pro Cari rule at this moment. An override
        // request then fails, while a plain request continues without a discount.
        if (context is null)
        {
            // Cari Pro Cari değilse override isteği reddedilir; override yoksa indirimsiz devam.
            if (cmd.ProCari?.Override is not null)
                throw new SaleValidationException("Bu cari Pro Cari değil.", "PRO_CARI_NOT_PRO");
            return ProCariSaleOutcome.None(cmd);
        }

        // Önceden hesaplanmış sonuç varsa olduğu gibi kullanılır.
        var preComputed = cmd.ProCari?.Precomputed;
        // A precomputed result is returned as is, skipping the engine, the override checks, the
        // combination check and the expected-amount check, and the command's lines are left
        // unchanged.
        if (preComputed is not null)
        {
            return new ProCariSaleOutcome(
                cmd,
                context,
                preComputed.Rule,
                preComputed.Calculation,
                preComputed.AppliedAmount,
                preComputed.OverrideKind,
                preComputed.OverrideByUserId,
                preComputed.OverrideReason);
        }

        // Aksi halde indirim motorla hesaplanır.
        var request = cmd.ProCari;
        if (request is null || !request.Apply)
            return ProCariSaleOutcome.None(cmd) with { Context = context };

        var branchId = cmd.BranchId;
        var channel = ProCariChannelMapper.Normalize(
            request.Channel,
            ProCariChannelMapper.FromSaleChannel(cmd.SaleChannel));
        var sourceAt = now;
        var orderLines = BuildProCariOrderLines(cmd.Lines, products);
        var order = new ProCariOrder(branchId, channel, sourceAt, orderLines, cmd.TotalDiscount.Minor);
        // The engine sees the lines' own discounts plus the command's total discount, which it can
        // compare against its own result.
        var calculation = ProCariDiscountEngine.Calculate(context.Rule, context.Stats, order);

        var kind = "NONE";
        var applied = calculation.DiscountAmount;
        // An override always needs a non-blank reason. REMOVED sets the discount to zero; CHANGED
        // is accepted only for an amount from 0 up to the calculated discount. Anything else is
        // rejected.
        if (request.Override is { } ovr)
        {
            if (string.IsNullOrWhiteSpace(ovr.Reason))
                throw new SaleValidationException("Pro Cari indirimini değiştirmek için sebep zorunludur.", "PRO_CARI_OVERRIDE_REASON_REQUIRED");
            switch (ovr.Kind)
            {
                case "REMOVED":
                    applied = 0L;
                    kind = "REMOVED";
                    break;
                case "CHANGED" when ovr.Amount is { } changedAmount
                    && changedAmount >= 0L && changedAmount <= calculation.DiscountAmount:
                    applied = changedAmount;
                    kind = "CHANGED";
                    break;
                default:
                    throw new SaleValidationException(
                        "Pro Cari indirimi yalnız kaldırılabilir ya da hesaplanan tutarın altına indirilebilir.",
                        "PRO_CARI_OVERRIDE_INVALID");
            }
        }

        // A rule that cannot combine with other discounts fails whenever another discount exists,
        // unless the Pro Cari discount was removed. A CHANGED override does not lift this.
        if (calculation.BlocksOtherDiscounts
            && calculation.OtherDiscount > 0L
            && kind is not "REMOVED")
        {
            throw new SaleValidationException(
                $"'{calculation.RuleName}' kuralı diğer indirimlerle birleşmez. Manuel indirimi kaldırın ya da Pro Cari indirimini kaldırın.",
                "PRO_CARI_OTHER_DISCOUNT_NOT_ALLOWED");
        }

        // İstemcinin beklediği indirim değiştiyse reddedilir.
        if (request.ExpectedDiscountAmount is { } expectedDiscountAmount
            && expectedDiscountAmount != applied)
        {
            throw new SaleValidationException(
                $"Pro Cari indirimi güncellendi ({ProCariDiscountEngine.FormatMoney(applied)}). Toplamı kontrol edip tekrar deneyin.",
                "PRO_CARI_DISCOUNT_CHANGED");
        }

        // Lines are copied so the original command is not changed; only allocated lines get extra
        // discount.
        var lines = cmd.Lines.ToList();
        if (applied > 0L)
        {
            // The engine's allocations are used directly when the full discount applies. A reduced
            // CHANGED amount is spread again over the same lines.
            var allocations = applied == calculation.DiscountAmount
                ? calculation.Allocations
                : Reallocate(calculation.Allocations, applied);
            foreach (var allocation in allocations)
            {
                // The allocation key is the line index written by BuildProCariOrderLines, so it
                // points at the same position in this list.
                var index = int.Parse(allocation.Key, System.Globalization.CultureInfo.InvariantCulture);
                lines[index] = lines[index] with
                {
                    DiscountAmount = lines[index].DiscountAmount + new MoneyMinor(allocation.Amount),
                };
            }
        }

        // The returned command carries the updated lines, and the override reason is stored
        // trimmed.
        return new ProCariSaleOutcome(
            cmd with { Lines = lines },
            context,
            context.Rule,
            calculation,
            applied,
            kind,
            request.Override?.UserId,
            request.Override?.Reason?.Trim());
    }

    private static IReadOnlyList<ProCariLineAllocation> Reallocate(
        IReadOnlyList<ProCariLineAllocation> original,
        long amount)
    {
        // Nothing to spread for a zero amount or an empty allocation list.
        if (amount <= 0L || original.Count == 0)
            return Array.Empty<ProCariLineAllocation>();
        // The original per-line amounts are passed to MoneyMath.Allocate as weights, and each
        // share keeps its line's key. Lines whose share comes out as zero are dropped.
        var shares = MoneyMath.Allocate(new MoneyMinor(amount), original.Select(a => a.Amount).ToList());
        return original
            .Select((allocation, index) => new ProCariLineAllocation(allocation.Key, shares[index].Minor))
            .Where(allocation => allocation.Amount > 0L)
            .ToList();
    }
}
