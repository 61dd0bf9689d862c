/*
 * Records part of an open restaurant check's balance as its own sale inside one serializable
 * transaction, and supplies helpers that reason about such partial sales.
 * CreatePartialSaleTxOnceAsync validates the check and the payment legs, splits the check's items
 * to cover the paid amount, and creates the sale through SalesService on the same connection and
 * transaction. It then writes the partial-sale header, one row per slice and one payment row per
 * leg, and recomputes the check totals before committing. ActivePartialSaleTotalAsync,
 * PartialSaleTotalProblemAsync and HasUnfiscalizedPartialSaleAsync read a check's 'Posted' partial
 * sales, while UndoUnfiscalizedSaleAsync and ReversePartialSaleAsync take a created sale back.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Devices;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.PaymentMethods;
using Drabeno.LocalCore.ProCari;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.LocalCore.Sales;
using Drabeno.Primitives;

using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.EInvoice;

using Drabeno.LocalCore.Loyalty;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    /// <summary>
    /// Makes a single attempt on its own connection. Every refusal rolls back and pairs an error
    /// result with a null sale, and success pairs a null result with the sale. An exception rolls
    /// back and is rethrown, so the caller decides what happens next.
    /// </summary>
    private static async Task<(IResult, SaleResult)> CreatePartialSaleTxOnceAsync(string id, string saleId,
        CreateCheckPartialSaleRequest request, AuthenticatedScope scope, IDbConnectionFactory factory, SqlDialect dialect,
        SalesService sales, DateTimeOffset now, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        // Serializable isolation keeps the check, its lines and its payments stable until commit,
        // so two concurrent partial payments cannot both be accepted against the same remaining
        // amount.
        using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            var check = await LoadCheckForUpdateAsync(conn, tx, scope, id, ct);
            if (check is null)
                return (Rollback(tx, NotFound()), null);
            // Only a lifecycle_status of exactly "Open" is accepted, so closed or cancelled checks
            // are refused before anything is written.
            if (check.lifecycle_status != "Open")
                return (Rollback(tx, Invalid("Bu adisyon açık değil.", "CHECK_NOT_OPEN")), null);

            // Counts the non-voided lines whose kitchen_status is still 'Pending', meaning they
            // have not yet been sent to the kitchen.
            var pendingCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM restaurant_check_lines WHERE check_id=@CheckId AND NOT is_voided AND kitchen_status='Pending'",
                new { CheckId = id }, tx, cancellationToken: ct));
            if (pendingCount > 0)
            {
                // A missing branch settings row yields null, and GetValueOrDefault turns that into
                // 0. Unsent lines therefore block payment unless the branch has the setting stored
                // as non-zero.
                var allowUnsent = (await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
                    "SELECT " + dialect.BoolAsInt("allow_close_with_unsent_lines") + " FROM branch_restaurant_settings WHERE branch_id=@BranchId",
                    new { BranchId = scope.BranchId }, tx, cancellationToken: ct))).GetValueOrDefault();
                if (allowUnsent == 0)
                    return (Rollback(tx, Invalid("Kaydedilmemiş ürün var. Önce \"Sipariş Kaydet\" ile mutfağa gönderin, sonra ödeme alın.", "UNSENT_LINES")), null);
            }

            var legs = request.Payments;
            // Only AppliedAmount counts toward the share. Tendered and change amounts are carried
            // per leg but are not summed here.
            var amount = legs.Sum(l => l.AppliedAmount);
            // The share must be strictly smaller than the stored remaining amount. With 10000
            // remaining, legs of 4000 and 6000 sum to 10000 and are refused, while 4000 alone
            // passes.
            if (amount >= check.remaining_amount)
                return (Rollback(tx, Invalid("Kısmi ödeme tutarı kalan bakiyeden küçük olmalıdır.", "PARTIAL_AMOUNT_NOT_PARTIAL")), null);

            // A check linked to any online marketplace order row for this tenant cannot take a
            // partial receipt.
            var marketplaceCount = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM online_marketplace_orders WHERE check_id=@Id AND tenant_id=@T",
                new { Id = id, T = scope.TenantId }, tx, cancellationToken: ct));
            if (marketplaceCount > 0)
                return (Rollback(tx, PartialUnavailable("Online platform siparişinde pay anında fiş kesilemez.")), null);

            // Any Pro Cari pricing loaded for the check blocks partial sales.
            var proCari = await ProCariCheckPricing.LoadForCloseAsync(conn, tx, id, ct);
            if (proCari is not null)
                return (Rollback(tx, PartialUnavailable("Pro Cari indirimli adisyonda pay anında fiş kesilemez.")), null);

            // A resolved loyalty redemption and a LoyaltyRedeemException both produce the same
            // refusal, so a redemption that cannot be resolved is treated like one that exists.
            try
            {
                var redemption = await LoyaltyRedemptionService.ResolveForCheckCloseAsync(conn, tx, scope.TenantId, id,
                    check.cari_id, check.grand_total, ct);
                if (redemption is not null)
                    return (Rollback(tx, PartialUnavailable("Puan kullanılan adisyonda pay anında fiş kesilemez.")), null);
            }
            catch (LoyaltyRedeemException)
            {
                return (Rollback(tx, PartialUnavailable("Puan kullanılan adisyonda pay anında fiş kesilemez.")), null);
            }

            // If even one leg's method or method kod falls outside the fiscal device according to
            // the tenant's kod list, the whole request is refused.
            var okcDisiKods = await OkcDisiPolicy.LoadSaleKodsAsync(conn, tx, scope.TenantId, ct);
            if (legs.Any(l => OkcDisiPolicy.IsOkcDisiLeg(okcDisiKods, l.Method, l.PaymentMethodKod)))
                return (Rollback(tx, PartialUnavailable("ÖKC dışı ödeme yönteminde pay anında fiş kesilmez.")), null);

            // Returns either a usable context or a reason it could not be built. The reason
            // becomes the refusal message.
            var (context, unavailableReason) = await LoadPartialSaleContextAsync(conn, tx, dialect, scope, id, check.grand_total, ct);
            if (context is null)
                return (Rollback(tx, PartialUnavailable(unavailableReason)), null);
            // This second check compares against the remaining amount derived from the context
            // items, not the stored column. Here an equal amount is allowed and only a larger one
            // is refused.
            if (amount > CheckPartialSaleSlicer.RemainingAmount(context.Items))
                return (Rollback(tx, Invalid("Kısmi ödeme tutarı kalan bakiyeden küçük olmalıdır.", "PARTIAL_AMOUNT_NOT_PARTIAL")), null);

            // Spreads the amount across the context items. Each slice keeps its item, quantity,
            // amount and the pieces that become sale lines.
            var slices = CheckPartialSaleSlicer.SliceShare(context.Items, amount);
            var saleLines = BuildPartialSaleLines(context, slices);
            var salePayments = legs.Select(l => new CreateSalePayment(l.Method, new MoneyMinor(l.TenderedAmount),
                new MoneyMinor(l.ChangeAmount), null, null, null, null, null, false, null,
                NormalizeOptional(l.PaymentMethodKod))).ToList();
            // The tenant's defer-until-fiscal flag is read inside the same transaction and passed
            // straight into the sale command.
            var deferUntilFiscal = await FiscalSaleFlow.IsDeferUntilFiscalEnabledAsync(conn, tx, scope.TenantId, ct);
            var command = new CreateSaleCommand(saleId, scope.TenantId, scope.BranchId, scope.TerminalId, scope.WarehouseId,
                scope.UserId, null, check.cari_id, new MoneyMinor(0), null, saleLines, salePayments, null, null, false,
                "restaurant", null, deferUntilFiscal, false, null, null, true, check.note, null, null, null, false);

            // The sale is created on this connection and transaction, so any later rollback
            // removes it together with the partial-sale rows.
            var saleResult = await sales.CreateSaleWithinTransactionAsync(command, conn, tx, now, ct);
            // The sale's priced total must match the share exactly in minor units. Any rounding
            // difference between the slicer and sale pricing aborts the whole attempt.
            if (saleResult.GrandTotal.Minor != amount)
                return (Rollback(tx, Invalid("Pay tutarı ile satış toplamı uyuşmuyor.", "FISCAL_TOTAL_MISMATCH")), null);

            // The header is written as 'Posted', which is the only status that
            // ActivePartialSaleTotalAsync and HasUnfiscalizedPartialSaleAsync count.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO restaurant_check_partial_sales
 (sale_id, tenant_id, branch_id, check_id, amount, status, created_by_user_id, created_at)
VALUES (@SaleId, @TenantId, @BranchId, @CheckId, @Amount, 'Posted', @UserId, @Now)",
                new
                {
                    SaleId = saleResult.SaleId,
                    TenantId = scope.TenantId,
                    BranchId = scope.BranchId,
                    CheckId = id,
                    Amount = amount,
                    UserId = scope.UserId,
                    Now = now
                }, tx, cancellationToken: ct));

            // One row is written per slice, not per piece, recording the source kind, source id,
            // quantity and amount so the share can be traced back to check items.
            foreach (var slice in slices)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO restaurant_check_partial_sale_lines (id, sale_id, source_kind, source_id, quantity, amount)
VALUES (@Id, @SaleId, @Kind, @SourceId, @Quantity, @Amount)",
                    new
                    {
                        Id = Ulid.NewUlid(now),
                        SaleId = saleResult.SaleId,
                        Kind = slice.Item.Kind,
                        SourceId = slice.Item.Id,
                        Quantity = slice.Quantity,
                        Amount = slice.Amount
                    }, tx, cancellationToken: ct));
            }

            // Each leg's client request id is the request id plus its index, for example "abc:0"
            // and "abc:1". Legs within one request therefore never share an id.
            for (var i = 0; i < legs.Count; i++)
            {
                var leg = legs[i];
                // Each payment id is generated from the same timestamp, and that id is also the
                // target of the change-log entry written below.
                var paymentId = Ulid.NewUlid(now);
                await conn.ExecuteAsync(new CommandDefinition(
                    @"INSERT INTO restaurant_check_payments
 (id, tenant_id, branch_id, check_id, payment_kind, method, tendered_amount, applied_amount,
  change_amount, received_by_user_id, received_at, client_request_id, row_version,
  externally_collected, payment_method_kod, partial_sale_id)
VALUES
 (@Id, @TenantId, @BranchId, @CheckId, 'Payment', @Method, @TenderedAmount, @AppliedAmount,
  @ChangeAmount, @UserId, @Now, @ClientRequestId, 1, 0, @PaymentMethodKod, @SaleId)",
                    new
                    {
                        Id = paymentId,
                        TenantId = scope.TenantId,
                        BranchId = scope.BranchId,
                        CheckId = id,
                        Method = leg.Method,
                        TenderedAmount = leg.TenderedAmount,
                        AppliedAmount = leg.AppliedAmount,
                        ChangeAmount = leg.ChangeAmount,
                        UserId = scope.UserId,
                        Now = now,
                        ClientRequestId = $"{request.ClientRequestId}:{i}",
                        PaymentMethodKod = NormalizeOptional(leg.PaymentMethodKod),
                        SaleId = saleResult.SaleId
                    }, tx, cancellationToken: ct));
                // A payment-level change-log entry is written for every leg, apart from the
                // check-level entry written after the loop.
                await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheckPayment", paymentId, "PaymentAdded", now, ct);
            }

            // Totals are recomputed only after all payment rows exist, so the check's figures
            // include this share before the commit.
            await RecomputeTotalsAsync(conn, tx, dialect, scope, id, now, ct);
            await InsertChangeLogAsync(conn, tx, scope, id, "RestaurantCheck", id, "PartialSaleCreated", now, ct);
            tx.Commit();
            return (null, saleResult);
        }
        catch
        {
            // Any exception, including cancellation, rolls back the open transaction and is
            // rethrown unchanged.
            TransactionRetry.SafeRollback(tx);
            throw;
        }
    }

    /// <summary>
    /// Sums the amount of 'Posted' partial sales for a check. COALESCE makes an empty set return 0,
    /// and AsLong keeps the SQL result typed as a long on every dialect.
    /// </summary>
    internal static async Task<long> ActivePartialSaleTotalAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        SqlDialect dialect, string checkId, CancellationToken ct)
    {
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT " + dialect.AsLong("COALESCE(SUM(amount),0)") + " FROM restaurant_check_partial_sales WHERE check_id=@Id AND status='Posted'",
            new { Id = checkId }, tx, cancellationToken: ct));
    }

    // Fişi kesilmiş paylar adisyonun toplamını karşılıyor ya da aşıyorsa 409 döner; yoksa null.
    internal static async Task<IResult> PartialSaleTotalProblemAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        SqlDialect dialect, string checkId, CancellationToken ct)
    {
        var sold = await ActivePartialSaleTotalAsync(conn, tx, dialect, checkId, ct);
        // With no posted share there is nothing the total could fall below, so no problem is
        // reported.
        if (sold <= 0)
            return null;
        var grandTotal = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT grand_total FROM restaurant_checks WHERE id=@Id",
            new { Id = checkId }, tx, cancellationToken: ct));
        // A sold total of 6000 against a grand total of 10000 is acceptable. A grand total of 6000
        // or less produces the conflict, because equality also counts as covered.
        if (grandTotal > sold)
            return null;
        return Results.Conflict(new
        {
            error = "Bu adisyonun fişi kesilmiş payları yeni toplamı karşılıyor ya da aşıyor; bu işlem yapılamaz. Önce adisyonu kapatın, düzeltmeyi Satışlar ekranından iade ile yapın.",
            code = "PARTIAL_FISCAL_EXCEEDS_TOTAL"
        });
    }

    /// <summary>
    /// Returns true when at least one posted partial sale of the check has a sale whose
    /// fiscal_status is neither 'FiscalCompleted' nor 'NotRequired'.
    /// </summary>
    internal static async Task<bool> HasUnfiscalizedPartialSaleAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction tx,
        string checkId, CancellationToken ct)
    {
        var count = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            @"SELECT COUNT(*) FROM restaurant_check_partial_sales ps JOIN sales s ON s.id = ps.sale_id
 WHERE ps.check_id=@Id AND ps.status='Posted' AND s.fiscal_status NOT IN ('FiscalCompleted','NotRequired')",
            new { Id = checkId }, tx, cancellationToken: ct));
        return count > 0;
    }

    /// <summary>
    /// Emits one sale line per piece, so a single slice can expand into several lines with
    /// different quantities, unit prices or discounts.
    /// </summary>
    private static List<CreateSaleLine> BuildPartialSaleLines(PartialSaleContext context,
        IReadOnlyList<CheckPartialSaleSlicer.Slice> slices)
    {
        var lines = new List<CreateSaleLine>();
        foreach (var slice in slices)
        {
            foreach (var piece in slice.Pieces)
            {
                if (slice.Item.Kind == "Charge")
                {
                    // Charge items are mapped to a product through ChargeProducts. The dictionary
                    // indexer throws if the charge id has no entry.
                    lines.Add(new CreateSaleLine(context.ChargeProducts[slice.Item.Id], new QuantityScaled(piece.Quantity),
                        new MoneyMinor(piece.UnitPrice), new MoneyMinor(piece.Discount), null, null, "", null, null,
                        null, null, null, null, null, true, false));
                }
                else
                {
                    var line = context.Lines[slice.Item.Id];
                    // Check lines keep their product, modifiers and note through WithCheckLine,
                    // and are always priced as VAT-inclusive.
                    var saleLine = line.WithCheckLine(new CreateSaleLine(line.product_id, new QuantityScaled(piece.Quantity),
                        new MoneyMinor(piece.UnitPrice), new MoneyMinor(piece.Discount), null,
                        context.ModifiersByLine.GetValueOrDefault(line.id), "", null, null, null, line.note, null,
                        null, null, null, false)) with { PriceIncludesVat = true };
                    // A comp (ikram) amount is attached only when the whole slice is zero-valued.
                    // It is capped by the piece's discount, so an ikram of 500 with a discount of
                    // 300 records 300.
                    if (slice.Amount == 0 && context.LineIkrams.TryGetValue(line.id, out var ikram) && ikram > 0)
                    {
                        saleLine = saleLine with
                        {
                            IkramAmount = new MoneyMinor(Math.Min(ikram, piece.Discount)),
                            IkramReason = context.LineIkramReasons.GetValueOrDefault(line.id)
                        };
                    }
                    lines.Add(saleLine);
                }
            }
        }
        return lines;
    }

    /// <summary>
    /// Yields a device unit price only for "Line" items found in the context. Charges and unknown
    /// ids give 0.
    /// </summary>
    private static long PartialDisplayUnitPrice(PartialSaleContext context, CheckPartialSaleSlicer.Item item)
    {
        if (item.Kind != "Line" || !context.Lines.TryGetValue(item.Id, out var line))
            return 0;
        return FiscalLinePricing.DeviceUnitPrice(line.unit_price, line.vat_rate_bp, line.tax_mode);
    }

    /// <summary>
    /// Tries to abandon the sale first and falls back to cancelling it with reason "PaymentFailed".
    /// If the fiscal device reports an open document, the device is optimized: "finalized" means
    /// the sale stands and its receipt number is returned, "cancelled" allows a second cancel
    /// attempt, and any other action leaves the sale as NotReversed. Any other exception except
    /// cancellation is logged and reported as NotReversed.
    /// </summary>
    private static async Task<(SaleUndoOutcome, string)> UndoUnfiscalizedSaleAsync(SalesService sales, FiscalCoordinator fiscal,
        ILogger log, AuthenticatedScope scope, string checkId, string saleId, string what, CancellationToken ct)
    {
        try
        {
            var abandoned = await sales.AbandonUnfiscalizedSaleAsync(saleId, ct);
            if (!abandoned)
            {
                try
                {
                    await sales.CancelSaleAsync(saleId, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, ct,
                        false, "PaymentFailed");
                }
                catch (SaleValidationException e) when (e.Code == "FISCAL_DEVICE_DOC_OPEN")
                {
                    var optimize = await fiscal.OptimizeDeviceAsync(scope.TenantId, scope.BranchId, scope.TerminalId, null, ct);
                    if (optimize.Action == "finalized")
                    {
                        log.LogWarning("{What} geri alması durduruldu: cihaz açık belgeyi TAMAMLADI (fiş {ReceiptNo}) → satış geçerli. check={CheckId} saleId={SaleId}",
                            what, optimize.FiscalReceiptNo, checkId, saleId);
                        return (SaleUndoOutcome.ReceiptFinalized, optimize.FiscalReceiptNo);
                    }
                    if (optimize.Action != "cancelled")
                    {
                        log.LogError("{What} geri alınamadı: cihaz belgesi çözülemedi ({Action}: {Message}). check={CheckId} saleId={SaleId}",
                            what, optimize.Action, optimize.Message, checkId, saleId);
                        return (SaleUndoOutcome.NotReversed, null);
                    }
                    // This second cancel runs only after the device reported its open document as
                    // cancelled.
                    await sales.CancelSaleAsync(saleId, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, ct,
                        false, "PaymentFailed");
                }
            }
            return (SaleUndoOutcome.Undone, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogError(ex, "{What} geri alınamadı (satış iptal edilemedi); satış 'Mali Fiş Bekliyor'da. check={CheckId} saleId={SaleId}",
                what, checkId, saleId);
            return (SaleUndoOutcome.NotReversed, null);
        }
    }

    /// <summary>
    /// Each attempt inside ExecuteWithSerializationRetryAsync creates its own connection and
    /// serializable transaction, so a rerun starts from fresh state. A failed attempt rolls back
    /// before its exception leaves the lambda.
    /// </summary>
    private static async Task ReversePartialSaleAsync(IDbConnectionFactory factory, SqlDialect dialect, AuthenticatedScope scope,
        string saleId, string reason, DateTimeOffset now, CancellationToken ct)
    {
        await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var cx = factory.Create();
            cx.Open();
            using var tx = cx.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                await ReversePartialSaleWithinTransactionAsync(cx, tx, dialect, scope.TenantId, scope.TerminalId,
                    scope.UserId, saleId, reason, now, ct);
                tx.Commit();
                return true;
            }
            catch
            {
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }, ct);
    }
}
