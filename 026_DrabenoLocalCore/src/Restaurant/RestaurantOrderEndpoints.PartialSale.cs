/*
 * Takes part of an open restaurant check as its own sale and prints a fiscal receipt for it at
 * once. If the receipt is certain not to have been issued, the sale is undone and its payment
 * share reversed. CreatePartialSaleAsync runs the core inside RunCheckMutationAsync under a
 * Settlement lease and shares one IrreversibleStep with it, so replay stops once the fiscal call
 * begins. The core first looks for a replay record, then checks the payment legs, the request
 * origin, the payment channels, the device and a fiscal preflight, creates the sale in a retried
 * transaction, calls the fiscal coordinator, and finally finalizes, reverses or reports the sale
 * as pending. SplitParkedSaleDiscounts is a separate calculation that spreads a parked check's
 * discounts over sale lines, keeping the whole amount.
 */
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Diagnostics;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.PaymentMethods;
using Drabeno.LocalCore.Sales;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    // Seçili adisyon pay kayıtlarının indirim kısmını satış satırlarına dağıtır:
    // önce her satırın kendi pay indirimi düşülür; satır indirimine sığmayan kalan
    // geri kalan satırlarda kalan miktarla orantısal pay alır.
    internal static long[] SplitParkedSaleDiscounts(
        IReadOnlyList<long> lineTotals, IReadOnlyList<long> parkedLineTotals, long parkedTotal)
    {
        var n = lineTotals.Count;
        var shares = new long[n];
        var remaining = new long[n];
        for (var i = 0; i < n; i++)
        {
            // A line's own discount is how far its total exceeds its parked total, held between
            // zero and the line total (zero for a non-positive line); remaining is what stays open
            // to the check-level discount.
            shares[i] = Math.Clamp(lineTotals[i] - parkedLineTotals[i], 0L, Math.Max(0L, lineTotals[i]));
            remaining[i] = lineTotals[i] - shares[i];
        }
        var totalRemaining = remaining.Sum();
        // The check-level discount is the gap between the parked line totals and the parked total,
        // capped at what the lines still have. The cap is zero whenever totalRemaining is zero or
        // less, so the early return keeps the division below from getting a zero divisor.
        var leftoverDiscount = Math.Clamp(parkedLineTotals.Sum() - parkedTotal, 0L, Math.Max(0L, totalRemaining));
        if (leftoverDiscount == 0) return shares;

        // Her satır kendi payını alır; bölüm şaşarsa tavana doğru artan
        // büyüklük sırasıyla kalan birimler tamamlanır, tüm tutar korunur.
        var allocated = 0L;
        var extra = new long[n];
        for (var i = 0; i < n; i++)
        {
            // Each line first gets the floor of its proportional share; every floor drops less
            // than one unit, and the units lost this way are handed out below.
            extra[i] = (long)decimal.Floor((decimal)leftoverDiscount * remaining[i] / totalRemaining);
            allocated += extra[i];
        }
        // Lines with the most headroom (remaining minus extra) get spare units first. The loop
        // walks that order round-robin, adds one unit per visit, skips lines already full, and
        // stops when the leftover is placed or after two passes.
        var order = Enumerable.Range(0, n).OrderByDescending(i => remaining[i] - extra[i]).ToList();
        for (var round = 0; allocated < leftoverDiscount && round < order.Count * 2; round++)
        {
            var i = order[round % order.Count];
            if (extra[i] < remaining[i])
            {
                extra[i]++;
                allocated++;
            }
        }
        // Each result is the line's own discount plus its part of the check-level discount.
        for (var i = 0; i < n; i++) shares[i] += extra[i];
        return shares;
    }

    // Makineden okunabilir mali-erişilmezlik iskeleti: istemci do-not-retry kuralını
    // düz metin başlangıcı yerine code' dan uygular.
    private static IResult PartialUnavailable(string message)
        => Results.Json(new { error = message, code = PartialFiscalUnavailableCode }, statusCode: 409);

    private static async Task<IResult> CreatePartialSaleAsync(
        string id, CreateCheckPartialSaleRequest request, System.Security.Claims.ClaimsPrincipal user,
        HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect, SalesService sales,
        FiscalCoordinator fiscal, TimeProvider clock, ILogger<Program> log, CancellationToken ct)
    {
        // Geri alınamaz adım başladıktan sonra aynı istek yeniden oynatılmaz.
        var irreversible = new IrreversibleStep();
        // The same IrreversibleStep instance goes to the wrapper and to the core, which calls
        // Begin just before the fiscal call. No inner retry is asked for at this level, and
        // statements are limited to 20 seconds.
        return await RunCheckMutationAsync(http, [id],
            () => CreatePartialSaleCoreAsync(
                id, request, user, http, factory, dialect, sales, fiscal, clock, log, ct, irreversible),
            ct, hasInnerRetry: false, operation: null, statementTimeoutSeconds: 20,
            irreversibleStep: irreversible, CheckLeaseKind.Settlement);
    }

    private static async Task<IResult> CreatePartialSaleCoreAsync(
        string id, CreateCheckPartialSaleRequest request, System.Security.Claims.ClaimsPrincipal user,
        HttpContext http,
        IDbConnectionFactory factory, SqlDialect dialect, SalesService sales,
        FiscalCoordinator fiscal, TimeProvider clock, ILogger<Program> log, CancellationToken ct,
        IrreversibleStep irreversible)
    {
        var scope = Auth.AuthenticatedScope.From(user);
        // The time is read once and every transaction attempt below uses it.
        var now = clock.GetUtcNow();

        if (string.IsNullOrWhiteSpace(request.ClientRequestId)) return Invalid("İstek kimliği zorunludur.");

        var legs = request.Payments;
        if (legs is not { Count: > 0 }) return Invalid("Ödeme bilgisi zorunludur.");

        // Aynı istek yeniden gelirse önceki sonuç döndürülür; bu denetim mali kapılardan
        // (cihaz durumu, mali ön denetim) ÖNCE yapılır.
        var saleId = PartialSaleId(id, request.ClientRequestId);
        // The sale id depends only on the check id and the client request id, so a resent request
        // finds its own row. Because this runs before the fiscal gates, a request that already
        // went through still gets its answer even if the device has since been turned off.
        using (var replayConn = factory.Create())
        {
            replayConn.Open();
            var existing = await replayConn.QuerySingleOrDefaultAsync<string>(new CommandDefinition(
                "SELECT status FROM restaurant_check_partial_sales WHERE sale_id=@SaleId AND tenant_id=@TenantId",
                new { SaleId = saleId, TenantId = scope.TenantId }, cancellationToken: ct));
            if (existing is not null)
            {
                // Kayıtlı satışın mali durumu da döndürülür.
                var fiscalStatusOfLeg = await replayConn.ExecuteScalarAsync<string>(new CommandDefinition(
                    "SELECT fiscal_status FROM sales WHERE id=@Id",
                    new { Id = saleId }, cancellationToken: ct));
                // When no sales row exists the scalar is null, which counts as not completed.
                var fiscalCompleted = fiscalStatusOfLeg is "FiscalCompleted" or "NotRequired";
                var checkFull = await LoadCheckDetailAsync(replayConn, null, scope, id, ct);
                // saleId is returned only for a Posted record, and needsFiscalCompletion is true
                // only for a Posted sale whose fiscal status is neither FiscalCompleted nor
                // NotRequired.
                return Results.Ok(new
                {
                    saleId = existing == "Posted" ? saleId : null,
                    fiscalStatus = fiscalStatusOfLeg,
                    // Posted olmayan kayıt geri alınmıştır.
                    reversed = existing != "Posted",
                    replayed = true,
                    needsFiscalCompletion = existing == "Posted" && !fiscalCompleted,
                    check = checkFull,
                });
            }
        }

        // Pay anında fiş yalnız nakit ve kart ödemesiyle kesilir.
        foreach (var l in legs)
        {
            // The method check comes before the permission check, so a leg that is neither cash
            // nor card gets the 409 body with its code instead of a 403. Example of amounts that
            // pass below: tendered 200, change 50, applied 150.
            if (l.Method is not ("CASH" or "CARD"))
                return PartialUnavailable("Bu ödeme yöntemiyle pay anında fiş kesilemez; ödeme adisyona yazılır.");
            // Her bacak için ödeme yönteminin yetkisi aranır; yetkisi tanımsız yöntem reddedilir.
            var need = Permissions.ForPaymentMethod(l.Method);
            if (need is null || !Permissions.Has(user, need)) return Results.Forbid();
            // Negatif ya da birbiriyle tutmayan tutarlar reddedilir.
            if (l.AppliedAmount <= 0 || l.ChangeAmount < 0 || l.ChangeAmount > l.TenderedAmount
                || l.TenderedAmount - l.ChangeAmount != l.AppliedAmount)
                return Invalid("Ödeme tutarları geçersiz.");
            // Para üstü yalnız nakitte anlamlıdır.
            if (l.ChangeAmount > 0 && l.Method != "CASH")
                return Invalid("Para üstü yalnız nakit ödemede verilebilir.");
        }

        // LAN üzerinden gelen garson isteği pay anında fiş kesemez.
        if (http.Items.ContainsKey(WaiterLanOriginItemKey))
            return PartialUnavailable("Pay anında fiş yalnız kasadan kesilebilir.");

        // Ödeme kanalı erişkinliği: pasif kanal ödeme satırına alınmaz.
        var methods = legs.Select(l => l.Method).Distinct(StringComparer.Ordinal).ToArray();
        // Methods are de-duplicated first, so two cash legs cause one lookup. Kod validation, by
        // contrast, gets every leg as a method and kod pair.
        if (await PaymentMethodAvailability.FindInactiveAsync(factory, dialect,
                scope.TenantId, methods, ct) is { } inactiveMethod)
            return PaymentMethodAvailability.InactiveResult(inactiveMethod);
        // Seçilen ödeme yöntemi kodları doğrulanır.
        if (await PaymentMethodAvailability.ValidateSelectedKodsAsync(factory, dialect,
                scope.TenantId, legs.Select(l => (l.Method, l.PaymentMethodKod)).ToArray(), ct) is {} kodRejection)
            return kodRejection;

        // Mali kapı: bu kasada mali cihaz etkin değilse pay fişi kesilmez.
        var device = await fiscal.DescribeDeviceAsync(scope.TenantId, scope.BranchId, scope.TerminalId, ct: ct);
        // Both conditions must hold: integration is on and the mode is exactly "device". Any other
        // mode sends the payment back to the check.
        if (!device.IntegrationEnabled || device.FiscalMode != "device")
            return PartialUnavailable("Bu kasada mali cihaz aktif değil; ödeme adisyona yazılır.");

        // Mali kapı: KDV tanımsızlığı olan satış mali akışa hiç alınmaz, fiş cihaz katında reddedilip sonsuza dek kalırdı.
        using (var fpConn = factory.Create())
        {
            fpConn.Open();
            // Only rates from lines that are not voided go to the preflight, so a voided line with
            // an undefined rate does not block the sale.
            var vatRates = (await fpConn.QueryAsync<int>(new CommandDefinition(
                "SELECT DISTINCT vat_rate_bp FROM restaurant_check_lines WHERE check_id=@CheckId AND NOT is_voided",
                new { CheckId = id }, cancellationToken: ct))).AsList();
            var pre = await fiscal.PreflightAsync(scope.TenantId, scope.BranchId, scope.TerminalId, vatRates, ct);
            // Only the "blocked" verdict stops the sale. The 409 response gives the client the
            // preflight's reason, pending document number and undefined rates.
            if (pre.Verdict == "blocked")
                return Results.Json(new
                {
                    error = pre.Message, code = "FISCAL_NOT_READY",
                    fiscalError = pre.Reason, pendingSaleDocumentNo = pre.PendingSaleDocumentNo,
                    undefinedVatRates = pre.UndefinedVatRates,
                }, statusCode: 409);
        }

        // Satış iç yeniden deneme ile oluşturulur; erken yanıt varsa o döndürülür.
        Sales.SaleResult? saleResult = null;
        // saleResult is cleared at the start of each attempt so a failed attempt cannot leave its
        // result behind. A non-null early result ends the request; otherwise the last attempt's
        // saleResult is used below.
        var earlyInner = await RetryInnerAsync(http, async () =>
        {
            saleResult = null;
            var (early, inner) = await CreatePartialSaleTxOnceAsync(
                id, saleId, request, scope, factory, dialect, sales, now, ct);
            saleResult = inner;
            return early;
        }, ct);
        if (earlyInner is not null) return earlyInner;

        // Mali adımdan sonra istek artık yeniden oynatılmaz.
        irreversible.Begin();

        // Grand total in minor units; it appears in both the reversed and the normal response.
        var amount = saleResult!.GrandTotal.Minor;

        FiscalOutcome outcome;
        try
        {
            // If the fiscal call throws, the error is logged and treated as FiscalPending, so the
            // sale stays and is reported as pending instead of failing the request.
            outcome = await fiscal.ProcessSaleAsync(saleId, ct);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Kısmi ödeme fişi: mali adım beklenmedik hata; satış 'Mali Fiş Bekliyor'da. check={CheckId} saleId={SaleId}", id, saleId);
            outcome = new FiscalOutcome("FiscalPending");
        }

        var fiscalStatus = outcome.FiscalStatus;
        var fiscalReceiptNo = outcome.ReceiptNo;
        // Mali adım başarılıysa satış kesinleştirilir.
        var none = CancellationToken.None;
        // From here on CancellationToken.None is used, so cancelling the request cannot stop
        // finalize, undo or reversal part way through after the fiscal call.
        await Fiscal.FiscalSaleFlow.FinalizeIfFiscalSucceededAsync(sales, log, saleId, fiscalStatus, none);

        // Fişin kesilmediği kesinse satış geri alınır ve pay ödemesi tersine çevrilir.
        if (Fiscal.FiscalSaleFlow.ReceiptCertainlyNotIssued(outcome))
        {
            // Undone means the sale was cancelled. ReceiptFinalized means the device did issue a
            // receipt, and reason then holds its number. Any other result leaves the sale as it is
            // and falls through to the normal response.
            var (undo, reason) = await UndoUnfiscalizedSaleAsync(sales, fiscal, log, scope, id, saleId, "Kısmi ödeme fişi", none);
            if (undo == SaleUndoOutcome.Undone)
            {
                try
                {
                    await ReversePartialSaleAsync(factory, dialect, scope, saleId,
                        "Mali fiş kesilemedi", clock.GetUtcNow(), none);
                }
                catch (Exception ex)
                {
                    // Ters kayıt bir kez daha denenir.
                    log.LogCritical(ex, "Kısmi ödeme geri alması YARIM kaldı (yeniden deneniyor): satış iptal, pay adisyonda. check={CheckId} saleId={SaleId}", id, saleId);
                    // A second failure is not caught and leaves the request as an exception.
                    await ReversePartialSaleAsync(factory, dialect, scope, saleId,
                        "Mali fiş kesilemedi", clock.GetUtcNow(), none);
                }
                using var detailConn2 = factory.Create();
                detailConn2.Open();
                var check2 = await LoadCheckDetailAsync(detailConn2, null, scope, id, none);
                // The error text is chosen in order: cancelled on the device, then a required Z
                // report, then a generic message.
                return Results.Ok(new
                {
                    saleId = (string?)null,
                    saleDocumentNo = (string?)null,
                    amount,
                    fiscalStatus,
                    fiscalReceiptNo = (string?)null,
                    reversed = true,
                    needsFiscalCompletion = false,
                    error = fiscalStatus == "FiscalCancelledByUser" || outcome.Condition == FiscalCondition.CancelledByUser
                        ? "İşlem cihazda iptal edildi; ödeme alınmadı, adisyon değişmedi."
                        : (outcome.Condition == FiscalCondition.ZReportRequired
                            ? "Yazarkasa Z raporu istiyor; ödeme alınmadı. Z raporunu alıp ödemeyi yeniden alın."
                            : "Mali fiş kesilemedi; ödeme alınmadı, adisyon değişmedi."),
                    errorCode = outcome.ErrorCode,
                    cardFailureStreak = outcome.CardFailureStreak,
                    check = check2,
                });
            }
            if (undo == SaleUndoOutcome.ReceiptFinalized)
            {
                // Fiş aslında kesilmiş: satış fişli olarak kesinleştirilir.
                fiscalStatus = "FiscalCompleted";
                fiscalReceiptNo = reason;
                // Finalize runs again because the first call saw the failed status, not
                // FiscalCompleted.
                await Fiscal.FiscalSaleFlow.FinalizeIfFiscalSucceededAsync(sales, log, saleId, fiscalStatus, none);
            }
            // Diğer dallarda satış geri alınamadı; aşağıdaki yanıt sürer.
        }

        using (var detailConn = factory.Create())
        {
            detailConn.Open();
            var check = await LoadCheckDetailAsync(detailConn, null, scope, id, none);
            // NotRequired counts as complete, like FiscalCompleted. When the ReceiptFinalized
            // branch has changed the status, the mock check gets a new outcome with the corrected
            // status and receipt number instead of the original one.
            var completed = fiscalStatus is "FiscalCompleted" or "NotRequired";
            // Deneme mali cihazının fişi ödeme ekranında ayrıca işaretlenir.
            var mock = await MockFiscalReceipt.IsMockReceiptAsync(
                outcome.FiscalStatus == fiscalStatus
                    ? outcome
                    : new FiscalOutcome(fiscalStatus, fiscalReceiptNo),
                factory, saleId, log, none);
            // error is null when complete. The device-not-ready message is used only when
            // DeviceNotReady is set and the certainty is also "DeviceNotReady"; otherwise the
            // message points to the pending list.
            return Results.Ok(new
            {
                saleId,
                saleDocumentNo = saleResult.DocumentNo,
                amount,
                fiscalStatus,
                fiscalReceiptNo,
                mockReceipt = mock,
                reversed = false,
                needsFiscalCompletion = !completed,
                error = completed ? null
                    : outcome.DeviceNotReady && outcome.OutcomeCertainty == "DeviceNotReady"
                        ? DeviceNotReadyMessage(outcome)
                        : "Mali fiş tamamlanamadı; ödeme adisyona yazıldı ve satış 'Mali Fiş Bekliyor' listesinde. Oradan fişi yeniden kesin ya da satışı iptal edin.",
                // Fiş tamamlanmadıysa neden sınıfı ve kart hatası serisi de döndürülür.
                errorCode = completed ? null : outcome.ErrorCode,
                outcomeCertainty = completed ? null : outcome.OutcomeCertainty,
                cardFailureStreak = completed ? null : outcome.CardFailureStreak,
                check,
            });
        }
    }

    // İstemci isteği başına belirleyici kısmi satış kimliği: aynı ödeme isteği hep aynı satışa eşlenir.
    internal static string PartialSaleId(string checkId, string clientRequestId)
        => Ulid.Derive("CHECK-PARTIAL-SALE", $"{checkId}:{clientRequestId}");
}
