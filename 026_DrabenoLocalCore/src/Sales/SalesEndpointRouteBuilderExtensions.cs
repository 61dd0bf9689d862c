/*
 * Exposes the sales HTTP endpoints: creating a sale, following up sales whose fiscal receipt did
 * not complete cleanly, listing such sales for the caller's terminal, and cancelling documents.
 * POST /sales runs cheap request checks first, then permission, payment-method and e-document
 * checks, and reads tenant settings. It then creates the sale through SalesService and drives the
 * fiscal device through FiscalCoordinator. From the outcome it finalizes, auto-voids or queues the
 * sale before enqueueing receipt, preparation and label jobs. The recover, reprint,
 * alternative-completion and operator-decision endpoints share the private helpers below for
 * terminal ownership checks, device-cancel reconciliation and draft abandonment.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.EInvoice;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.FieldSales;
using Drabeno.LocalCore.Labels.SaleLabels;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.PaymentMethods;
using Drabeno.LocalCore.Printing;
using Drabeno.LocalCore.Pos;
using Drabeno.LocalCore.Pos.ParkedSales;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Holds only the route registrations and their private helpers; no state is kept between requests,
/// as every handler gets its services from dependency injection.
/// </summary>
public static class SalesEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Registers every route once at startup and returns the same app so the call can be chained;
    /// no handler body runs here.
    /// </summary>
    public static WebApplication MapSalesEndpoints(this WebApplication app)
    {
        // Creates a sale at the till. Order matters: request shape is checked before any database
        // work, permissions before payment-method lookups, and manager approval before the sale is
        // written, so a rejected request leaves no sale behind. Once CreateSaleAsync has run,
        // failures in fiscal, printing or kitchen steps are logged and folded into the response
        // rather than undoing the request.
        app.MapPost("/sales", async (CreateSaleRequest request, HttpContext http, SalesService sales, FiscalCoordinator fiscal, PrintQueueService printQueue, PostPaymentKitchenTrigger kitchenTrigger, SaleLabelService saleLabels, AuthService auth, IDbConnectionFactory dbFactory, TimeProvider clock, EInvoiceSaleChannel eInvoiceChannel, SaleEInvoiceDocumentStore eInvoiceDocs, EInvoiceWorkerSignal eInvoiceSignal, ILogger<Program> log, CancellationToken ct) =>
        {
            // Tenant, branch, terminal and user come from the authenticated claims, not the body,
            // and every later lookup and job is keyed by this scope.
            var scope = AuthenticatedScope.From(http.User);
            // A missing header reads as an empty string here. The key travels into the command so
            // that a resent request returns the already created sale (WasAlreadyCreated) instead
            // of booking it twice.
            var idempotencyKey = http.Request.Headers["Idempotency-Key"].ToString();
            // Whitespace-only keys are rejected like missing ones, so two blank retries can never
            // be matched to each other.
            if (string.IsNullOrWhiteSpace(idempotencyKey))
                return Results.BadRequest(new { error = "Idempotency-Key başlığı zorunludur." });
            // Eksik satır/ödeme ve eksi tutarlar 400 ile reddedilir.
            if (request.Lines == null || request.Payments == null || request.Lines.Count == 0
                || request.TotalDiscount < 0
                || request.Lines.Any(line => line.Quantity <= 0 || line.DiscountAmount < 0 || line.UnitPriceOverride < 0 || line.IkramAmount < 0 || line.IkramAmount > line.DiscountAmount)
                || request.Payments.Any(payment => payment.Amount < 0 || payment.ChangeGiven < 0 || payment.ChangeGiven > payment.Amount))
                return Results.BadRequest(new { error = "Satış tutarları veya miktarları geçersiz.", code = "INVALID_SALE_REQUEST" });
            // Only a strictly positive discount needs "discount.apply"; lines with zero discount
            // and a zero total discount pass without it.
            if (request.TotalDiscount > 0 || request.Lines.Any(line => line.DiscountAmount > 0))
                if (!Permissions.Has(http.User, "discount.apply"))
                    return Results.Forbid();

            // A blank or whitespace redemption id is treated as no redemption, so no loyalty
            // permission is needed.
            if (!string.IsNullOrWhiteSpace(request.LoyaltyRedemptionId) && !Permissions.Has(http.User, "loyalty.redeem"))
                return Results.Forbid();

            // Elle fiyat: 2. satış fiyatı değilse fiyat değiştirme yetkisi gerekir; park edilmiş satışın
            // fiyatlarıyla eşleşen fiyatlar yetkisiz de geçer.
            if (request.Lines.Any(line => line.UnitPriceOverride.HasValue)
                && !Permissions.Has(http.User, "product.price.change"))
            {
                // This connection is opened only when some line overrides the price and the user
                // lacks "product.price.change"; it is disposed at the end of the block.
                using var guardConn = dbFactory.Create();
                guardConn.Open();
                // Each tuple is (ProductId, VariantId, price), with a null variant turned into an
                // empty string; the variant is kept for the parked-sale comparison below.
                var overrides = request.Lines
                    .Where(line => line.UnitPriceOverride.HasValue)
                    .Select(line => (line.ProductId, line.VariantId ?? string.Empty, line.UnitPriceOverride!.Value))
                    .ToList();
                // The second-price check receives only product and price, without the variant, and
                // returns the pairs that are not a second sale price of that product.
                var notSecondPrices = await SecondSalePriceGuard.ExceptSecondPricesAsync(guardConn, scope, overrides.Select(o => (o.ProductId, o.Item3)).ToList(), ct);
                // A set makes the membership test below constant time per line.
                var notSecond = notSecondPrices.ToHashSet();
                // Example: overrides of 50 and 40 on two products where 40 is the second sale
                // price of its product leave only the 50 line as unapproved.
                var unapproved = overrides.Where(o => notSecond.Contains((o.ProductId, o.Item3))).ToList();
                // When every override was a second sale price the list is empty and the
                // parked-sale check is skipped; otherwise the remaining overrides must match the
                // referenced parked sales at the current clock time, or the request is refused.
                if (unapproved.Count > 0
                    && !await ParkedSalePriceGuard.OverridesMatchParkedPricesAsync(guardConn, scope, request.ParkedSaleIds, unapproved, clock.GetUtcNow(), ct))
                    return Results.Forbid();
            }

            // Unlike the bare Forbid results above, this refusal returns a JSON body with a code
            // so the till can show why.
            if (request.ProCari?.Override is not null && !Permissions.Has(http.User, "pro_cari.override_discount"))
                return Results.Json(new { error = "Pro Cari indirimini değiştirme yetkiniz yok.", code = "PRO_CARI_OVERRIDE_FORBIDDEN" }, statusCode: StatusCodes.Status403Forbidden);

            // Per-method yetki — bilinmeyen yöntem reddedilir.
            foreach (var p in request.Payments)
            {
                // A method with no mapped permission is unknown and yields 400 before any
                // permission test; the loop stops at the first failing payment leg.
                var needed = Permissions.ForPaymentMethod(p.Method);
                if (needed is null) return Results.BadRequest(new { error = "Geçersiz ödeme yöntemi.", code = "INVALID_PAYMENT_METHOD" });
                if (!Permissions.Has(http.User, needed)) return Results.Forbid();
            }
            // Rejects the request when any requested method is inactive for the tenant; the first
            // inactive one found shapes the response.
            var badMethod = await PaymentMethodAvailability.FindInactiveAsync(dbFactory, http.RequestServices.GetRequiredService<SqlDialect>(), scope.TenantId, request.Payments.Select(p => p.Method), ct);
            if (badMethod is not null) return PaymentMethodAvailability.InactiveResult(badMethod);
            // Checks each (method, code) pair against the tenant's configured codes; a non-null
            // result is already the error response.
            var badKodResult = await PaymentMethodAvailability.ValidateSelectedKodsAsync(dbFactory, http.RequestServices.GetRequiredService<SqlDialect>(), scope.TenantId, request.Payments.Select(p => (p.Method, p.PaymentMethodKod)), ct);
            if (badKodResult is not null) return badKodResult;
            // Birden fazla veresiye hesabı, ikiden fazla ödeme ya da dağıtımlı ödeme gelişmiş bölünmüş ödeme yetkisi ister.
            var creditCustomerCount = request.Payments.Where(p => p.Method == "CREDIT" && !string.IsNullOrWhiteSpace(p.CustomerId)).Select(p => p.CustomerId).Distinct(StringComparer.Ordinal).Count();
            // More than two legs or any leg with allocations always needs the advanced permission;
            // otherwise only two credit legs for different customers do. Example: cash plus card
            // gives false, three legs give true, credit for A plus credit for B gives true.
            var splitKapisi = request.Payments.Count <= 2 && !request.Payments.Any(p => p.Allocations is { Count: > 0 }) ? creditCustomerCount > 1 : true;
            if (splitKapisi && !Permissions.Has(http.User, "payment.split_payment.advanced"))
                return Results.Forbid();

            // Faturalı satış: müşteri doğrulanır, e-Belge kanalı ve planı burada çözülür.
            Drabeno.DeviceSdk.Fiscal.FiscalInvoiceCustomer? invoiceCustomer = null;
            // Stays null unless the sale has an invoice customer and its channel routes through
            // the e-document provider.
            SaleEInvoicePlan? eInvoicePlan = null;
            // The whole block runs only for invoiced sales; plain sales skip channel resolution
            // entirely.
            if (request.InvoiceCustomer is not null)
            {
                // The channel is resolved from the selected fiscal device profile, so its device,
                // route and settings all come from that one profile.
                var invChannel = await eInvoiceChannel.ResolveAsync(scope, request.FiscalDeviceProfileId, ct);
                // The route flag is passed to the validation so customer rules follow the channel
                // that will issue the document.
                var econnectKural = invChannel.Route == EInvoiceSaleRoute.EConnect;
                // Validate returns either a normalized customer or an error message, never an
                // error together with a customer.
                var (normalized, validationError) = FiscalInvoiceCustomers.Validate(request.InvoiceCustomer, econnectKural);
                if (validationError is not null)
                    return Results.BadRequest(new { error = validationError, code = "INVOICE_CUSTOMER_INVALID" });
                invoiceCustomer = normalized!; // Validate: hata yoksa normalized dolu
                // Checked after customer validation, so an invalid customer is reported before a
                // forbidden credit leg.
                if (request.Payments.Any(p => string.Equals(p.Method, "CREDIT", StringComparison.Ordinal)))
                    return Results.BadRequest(new { error = "Faturalı satışta veresiye (cari) ödeme kullanılamaz.", code = "INVOICE_CREDIT_NOT_ALLOWED" });
                // The device's own reason text is returned with 409 when it cannot issue a
                // customer invoice.
                if (invChannel.Route == EInvoiceSaleRoute.Unavailable)
                    return Results.Json(new { error = invChannel.Device.CustomerInvoiceUnavailableReason, code = "FISCAL_INVOICE_NOT_SUPPORTED" }, statusCode: StatusCodes.Status409Conflict);
                if (econnectKural)
                {
                    // The plan is built from the request's e-document options, the normalized
                    // customer and the channel settings; a build error already knows its HTTP
                    // result.
                    var (plan, eInvoiceError) = EInvoiceSaleChannel.BuildPlan(request.EInvoice, invoiceCustomer, invChannel.Settings);
                    if (eInvoiceError is not null) return eInvoiceError.ToResult();
                    // The card-leg restriction applies only when the selected device takes card
                    // payments itself.
                    if (EInvoiceSaleChannel.DeviceTakesCards(invChannel.Device))
                    {
                        // The codes marking legs collected outside the register are loaded in a
                        // short-lived connection and used after it is disposed.
                        IReadOnlySet<string> okcDisiKods;
                        using (var cardGuardConn = dbFactory.Create())
                        {
                            cardGuardConn.Open();
                            okcDisiKods = await OkcDisiPolicy.LoadSaleKodsAsync(cardGuardConn, null, scope.TenantId, ct);
                        }
                        // Any leg that would be charged on the register's own card terminal
                        // rejects the sale with 409; legs whose method and code are marked as
                        // outside the register pass.
                        if (request.Payments.Any(p => EInvoiceSaleChannel.IsOkcCardLeg(p.Method, false, OkcDisiPolicy.IsOkcDisiLeg(okcDisiKods, p.Method, p.PaymentMethodKod))))
                            return Results.Json(new { error = "e-Belge (e-Arşiv / e-Fatura) satışında kart ödemesi yazarkasanın (ÖKC) kart terminalinden alınamaz. Kart ödemesini harici POS cihazından alın ya da ödeme türünü değiştirin.", code = "EINVOICE_CARD_VIA_OKC" }, statusCode: StatusCodes.Status409Conflict);
                    }
                    // The plan is stored only after every e-document check has passed, so later
                    // code sees it only for valid e-document sales.
                    eInvoicePlan = plan;
                }
            }

            // Yönetici onayı: onaylayanın kimliği doğrulanır ve id'si satışa yazılır.
            string? managerApprovedByUserId = null;
            // Approval is optional; without it the sale is created with no approver id.
            if (request.ManagerApproval is not null)
            {
                // The approver's credentials are checked in full, with remote address, trace id
                // and username passed as the login audit context.
                var approverUser = await auth.AuthenticateAsync(new LoginRequest(request.ManagerApproval.Username, request.ManagerApproval.Password), new LoginAuditContext(http.Connection.RemoteIpAddress?.ToString(), http.TraceIdentifier, request.ManagerApproval.Username), ct);
                // Wrong approver credentials give 401, separate from the cashier's own
                // authorization.
                if (approverUser is null)
                    return Results.Json(new { error = "Yönetici kullanıcı adı veya şifresi hatalı.", code = "MANAGER_APPROVAL_INVALID_CREDENTIALS" }, statusCode: StatusCodes.Status401Unauthorized);
                // A principal is built so the approver's permissions are tested with the same
                // Permissions calls used for the request user.
                var approverPrincipal = approverUser.CreatePrincipal();
                // Onaylayan yönetici olmalı ya da cari limiti veya eksi stok onay yetkisine sahip olmalı.
                if (!Permissions.IsManager(approverPrincipal) && !Permissions.Has(approverPrincipal, "cari.credit_limit.exceed_approve") && !Permissions.Has(approverPrincipal, "stock.negative.exceed_approve"))
                    return Results.Json(new { error = "Bu kullanıcının onaylama yetkisi yok.", code = "MANAGER_APPROVAL_INSUFFICIENT_PERMISSION" }, statusCode: StatusCodes.Status403Forbidden);
                // The approver id is taken only after the permission check, so an approver lacking
                // rights never reaches the command.
                managerApprovedByUserId = approverUser.UserId;
            }

            // Both settings are read before the sale is created because they shape the command and
            // the post-fiscal flow.
            bool deferUntilFiscal, terminalUsesSelfServiceQueue;
            // The settings connection is closed before CreateSaleAsync opens its own.
            using (var settingsConn = dbFactory.Create())
            {
                settingsConn.Open();
                // When set, the code below finalizes the sale only after a FiscalCompleted or
                // NotRequired outcome, and failed outcomes go through the auto-void path with this
                // flag.
                deferUntilFiscal = await FiscalSaleFlow.IsDeferUntilFiscalEnabledAsync(settingsConn, null, scope.TenantId, ct);
                terminalUsesSelfServiceQueue = await PosTerminalSettingsQueries.IsSelfServiceQueueNoEnabledAsync(settingsConn, scope, ct);
            }

            // Only SaleValidationException is turned into 400; any other exception leaves the
            // handler.
            try
            {
                // The with expression returns a copy of the command record with
                // EnforceRequiredModifiers set, so modifier rules are enforced on this till path.
                var command = request.ToCommand(idempotencyKey, scope, managerApprovedByUserId, managerApprovedByUserId, deferUntilFiscal, terminalUsesSelfServiceQueue, invoiceCustomer, eInvoicePlan) with { EnforceRequiredModifiers = true }; // Kasa yolu: zorunlu modifier'lar doğrulanır
                // With a key seen before, the result reports WasAlreadyCreated and carries the
                // stored sale values.
                var result = await sales.CreateSaleAsync(command, ct);
                // A replay whose sale is still FiscalPending falls through and runs fiscal
                // processing again; any other replay returns the stored outcome without touching
                // the device.
                if (result.WasAlreadyCreated && result.FiscalStatus != "FiscalPending")
                {
                    // A deferred e-document sale replayed with NotRequired may not have been
                    // finalized yet, so finalization is retried and the e-document worker woken; a
                    // failure is logged and the replay still answers.
                    if (deferUntilFiscal && eInvoicePlan is not null && result.FiscalStatus == "NotRequired")
                        try { await sales.FinalizeSaleAfterFiscalSuccessAsync(result.SaleId, ct); eInvoiceSignal.Notify(); } // Replay: tamamlanmadıysa tamamla
                        catch (Exception ex) { log.LogError(ex, "Replay: e-Belge satışı finalize edilemedi; satış 'Draft' kalabilir. saleId={SaleId}", result.SaleId); }
                    // Preparation jobs are re-triggered on replay; the trigger result is what the
                    // replay reports.
                    IReadOnlyList<PrintJobSummary> existingPreparationJobs;
                    // A trigger failure is logged and replaced by an empty list so the replay
                    // response is still sent.
                    try { existingPreparationJobs = await kitchenTrigger.TriggerForSaleAsync(scope, result.SaleId, KitchenTriggerReason.PaymentSettled, ct); }
                    catch (Exception ex) { log.LogError(ex, "Replay'de hazırlama/KDS tetikleme başarısız; satış ETKİLENMEDİ. saleId={SaleId}", result.SaleId); existingPreparationJobs = Array.Empty<PrintJobSummary>(); }
                    // Label enqueueing is not wrapped, so an exception here propagates out of the
                    // handler.
                    await saleLabels.EnqueueAfterSaleAsync(scope, result.SaleId, ct);
                    // The latest print job for the sale is reported, so the till can follow a
                    // receipt queued on the first attempt.
                    var existingJob = await printQueue.GetLatestJobForSaleAsync(scope.TenantId, scope.BranchId, scope.TerminalId, result.SaleId, ct);
                    // Amounts are sent in minor units (Minor) and wasAlreadyCreated is true so the
                    // till knows no new sale was booked.
                    return Results.Ok(new { saleId = result.SaleId, documentNo = result.DocumentNo, queueNo = result.QueueNo, grandTotal = result.GrandTotal.Minor, fiscalStatus = result.FiscalStatus, fiscalJobId = existingJob?.Id, fiscalJobStatus = existingJob?.Status, wasAlreadyCreated = true, preparationJobs = existingPreparationJobs });
                }

                // Faturalı satışta e-Belge zaten varsa mali fiş istenmez; e-Belge işçisi uyandırılır.
                var eInvoicePazarRetried = invoiceCustomer is not null && await eInvoiceDocs.ExistsAsync(result.SaleId, ct);
                // Every later decision reads this outcome: finalization, auto-void, print policy
                // and the response fields.
                FiscalOutcome fiscalOutcome;
                if (eInvoicePazarRetried)
                {
                    // A synthetic NotRequired outcome with no receipt number or error stands in
                    // for the device result.
                    fiscalOutcome = new FiscalOutcome("NotRequired", null, null);
                    // Wakes the e-document worker so the existing document is processed without
                    // waiting.
                    eInvoiceSignal.Notify();
                }
                else
                {
                    // Sends the sale to the device of the requested profile; unreachable,
                    // not-ready, failed and uncertain results all come back in the outcome rather
                    // than as exceptions handled here.
                    fiscalOutcome = await fiscal.ProcessSaleAsync(result.SaleId, request.FiscalDeviceProfileId, ct);
                }

                // From here on the request token is not used: after the device has been reached,
                // finalization, voiding and job enqueueing run to the end even if the client
                // disconnects.
                var none = CancellationToken.None;
                // Captures scope, sale id and the defer flag; its return value becomes
                // fiscalVoidStatus, which also steers receipt printing below.
                Task<string> AutoVoidAsync(string reason) => FiscalSaleFlow.AutoVoidUnfiscalizedSaleAsync(sales, fiscal, scope, result.SaleId, deferUntilFiscal, reason, log, none);

                // The pattern applies to FiscalStatus only, so this reads as deferUntilFiscal and
                // (FiscalCompleted or NotRequired).
                if (deferUntilFiscal && fiscalOutcome.FiscalStatus is "FiscalCompleted" or "NotRequired")
                {
                    try
                    {
                        // Finalized and AlreadyFinalized are both success; any other outcome means
                        // the receipt exists but the sale did not finish, and is logged as
                        // critical.
                        var flow = await sales.FinalizeSaleAfterFiscalSuccessAsync(result.SaleId, none);
                        if (flow is not (SaleFinalizeOutcome.AlreadyFinalized or SaleFinalizeOutcome.Finalized))
                            log.LogCritical("MALİ FİŞ KESİLDİ ama satış tamamlanamadı ({Outcome}). saleId={SaleId}", flow, result.SaleId);
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged and the handler still answers with success,
                        // because a receipt was issued.
                        log.LogCritical(ex, "MALİ FİŞ KESİLDİ ama satış finalize EDİLEMEDİ; satış 'Draft' kaldı ve otomatik onarıma bırakıldı. Çağırana BAŞARILI dönülüyor (çift fiş riski). saleId={SaleId}", result.SaleId);
                    }
                }

                // Null means no void or queueing happened, which is the normal path.
                string? fiscalVoidStatus = null;
                // A user cancel on the device is handled like a failure in the checks below.
                var userCancelledFiscal = fiscalOutcome.FiscalStatus == "FiscalCancelledByUser";
                // ÖKC dışında çekilmiş kart varsa satış otomatik geri alınmaz.
                var anyExternallyCollected = (fiscalOutcome.DeviceUnreachable || fiscalOutcome.FiscalStatus == "FiscalFailed" || userCancelledFiscal)
                    && await sales.HasExternallyCollectedCardAsync(result.SaleId, none);
                // A sale with a card charged outside the register is never auto-voided when the
                // device is unreachable; it is queued instead.
                if (fiscalOutcome.DeviceUnreachable && anyExternallyCollected)
                {
                    // PendingFiscalQueued still lets the receipt print job be enqueued below.
                    fiscalVoidStatus = "PendingFiscalQueued";
                    log.LogWarning("Mali cihaza ulaşılamadı ama satışta ÖKC dışında çekilmiş kart var: satış geri alınmadı, 'Mali Fiş Bekliyor' kuyruğunda. saleId={SaleId}", result.SaleId);
                }
                else if (fiscalOutcome.DeviceUnreachable)
                    fiscalVoidStatus = await AutoVoidAsync("mali cihaza ulaşılamadı");
                else if (fiscalOutcome.DeviceNotReady)
                {
                    // The sale is kept, and OutOfPaper suppresses the automatic receipt print
                    // below.
                    fiscalVoidStatus = "OutOfPaper";
                    log.LogWarning("Mali cihaz fiş basamadı (kağıt bitti / cihaz uygun değil): satış korundu, 'Fişi Yeniden Kes' bekleniyor. saleId={SaleId}", result.SaleId);
                }
                else if (fiscalOutcome.FiscalStatus == "FiscalFailed" || userCancelledFiscal)
                {
                    // Kesin red ya da kullanıcı vazgeçmesinde harici kart yoksa satış atılır; aksi hâlde 'Mali Fiş Bekliyor' kuyruğuna alınır.
                    var definiteRejection = fiscalOutcome.OutcomeCertainty == "DefiniteRejection";
                    // Voiding needs both no external card and a definite outcome (user cancel or
                    // DefiniteRejection). Example: FiscalFailed with any other certainty is queued
                    // even without an external card, and a user cancel with an external card is
                    // queued too.
                    fiscalVoidStatus = !anyExternallyCollected && (userCancelledFiscal || definiteRejection)
                        ? await AutoVoidAsync(userCancelledFiscal ? "kullanıcı cihazda vazgeçti" : "mali cihaz işlemi kesin reddetti")
                        : "PendingFiscalQueued";
                    // The following lookup only chooses the tracking text of the warning.
                    if (fiscalVoidStatus == "PendingFiscalQueued")
                    {
                        // Stays false when the count query fails, so a read error only changes the
                        // log wording.
                        var hasDeviceDocument = false;
                        try
                        {
                            using var idConn = dbFactory.Create();
                            idConn.Open();
                            // Counts attempts for this sale that got a device document id.
                            var documentCount = await idConn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM fiscal_transactions WHERE sale_id=@SaleId AND device_document_id IS NOT NULL", new { SaleId = result.SaleId }, cancellationToken: none));
                            hasDeviceDocument = documentCount > 0;
                        }
                        catch (Exception idRead) { log.LogDebug(idRead, "Mali belge kimliği okunamadı (yalnız log metni). saleId={SaleId}", result.SaleId); }
                        // With a device document id the sale can be matched automatically; without
                        // one it needs a manual reissue.
                        var tracking = hasDeviceDocument ? "otomatik-mutabakat" : "elle-yeniden-kesim(belge-kimligi-yok)";
                        // A definite refusal kept only because of an external card is logged
                        // differently from an uncertain outcome.
                        if (anyExternallyCollected && (userCancelledFiscal || definiteRejection))
                            log.LogWarning("Mali fiş kesilmedi (kesin red); harici kart tahsilatı nedeniyle satış tutuldu, 'Mali Fiş Bekliyor' kuyruğuna alındı. takip={Takip} certainty={Certainty} saleId={SaleId}", tracking, userCancelledFiscal ? "FiscalCancelledByUser" : fiscalOutcome.OutcomeCertainty, result.SaleId);
                        else
                            log.LogWarning("Mali fiş kesilemedi ve sonuç kesin değil: satış 'Mali Fiş Bekliyor' kuyruğuna alındı. takip={Takip} certainty={Certainty} hariciKart={External} saleId={SaleId}", tracking, fiscalOutcome.OutcomeCertainty, anyExternallyCollected, result.SaleId);
                    }
                }
                else if (fiscalOutcome.FiscalStatus == "FiscalRecoveryRequired")
                {
                    // Cihaz sonucu belirsiz: karar kasiyere bırakılır.
                    fiscalVoidStatus = "RecoveryRequired";
                    // Error code and condition are logged so the uncertain device state can be
                    // traced later.
                    log.LogWarning("Mali işlem sonucu belirsiz: kasiyer reconciliation/tekrar/iptal kararına bırakıldı. saleId={SaleId} code={Code} condition={Condition}", result.SaleId, fiscalOutcome.ErrorCode, fiscalOutcome.Condition);
                }

                // Fiş yazdırma işi; kuyruğa alınamasa da satış reddedilmez.
                PrintJobSummary? printJob = null;
                // Any failure deciding or enqueueing the receipt is logged and leaves printJob
                // null without failing the sale.
                try
                {
                    // Tenant or terminal policy decides whether a receipt print job is queued
                    // automatically.
                    var autoPrintReceipt = await ReceiptAutoPrintPolicy.ShouldAutoEnqueueSaleReceiptAsync(dbFactory, scope, none);
                    // Null and PendingFiscalQueued still print; the listed statuses do not.
                    if (fiscalVoidStatus is not ("AutoVoided" or "DeviceUnreachable" or "OutOfPaper" or "RecoveryRequired") && autoPrintReceipt)
                        printJob = await printQueue.EnqueueSaleReceiptAsync(scope.TenantId, scope.BranchId, scope.TerminalId, result.SaleId, scope.UserId, none);
                }
                catch (Exception ex) { log.LogError(ex, "Fiş yazdırma işi kuyruğa alınamadı. saleId={SaleId}", result.SaleId); }

                // Preparation jobs are reported in the response so the till can show what was
                // sent.
                IReadOnlyList<PrintJobSummary> preparationJobs;
                // Uses the non-cancellable token like the rest of the post-fiscal steps.
                try { preparationJobs = await kitchenTrigger.TriggerForSaleAsync(scope, result.SaleId, KitchenTriggerReason.PaymentSettled, none); }
                catch (Exception ex) { log.LogError(ex, "Hazırlama/KDS tetikleme başarısız; satış sonucu ETKİLENMEDİ. saleId={SaleId}", result.SaleId); preparationJobs = Array.Empty<PrintJobSummary>(); }
                // Label enqueueing is not wrapped in a try block, unlike the kitchen trigger.
                await saleLabels.EnqueueAfterSaleAsync(scope, result.SaleId, none);
                // Guidance derived from the sale's payments and the device error takes precedence
                // over the outcome's own message and advised action in the response.
                var paymentTypeGuidance = await FiscalPaymentTypeGuidance.ResolveAsync(dbFactory, http.RequestServices.GetRequiredService<SqlDialect>(), result.SaleId, fiscalOutcome.ErrorCode, fiscalOutcome.UserMessage, none);
                // Reports whether the receipt came from a mock fiscal device, using the outcome
                // and the sale's stored data.
                var isMockReceipt = await MockFiscalReceipt.IsMockReceiptAsync(fiscalOutcome, dbFactory, result.SaleId, log, none);
                // Totals are in minor units; the card failure streak is dropped only when
                // fiscalVoidStatus is ReceiptFinalized.
                return Results.Ok(new
                {
                    saleId = result.SaleId,
                    documentNo = result.DocumentNo,
                    queueNo = result.QueueNo,
                    subtotalNet = result.SubtotalNet.Minor,
                    totalVat = result.TotalVat.Minor,
                    totalDiscount = result.TotalDiscount.Minor,
                    grandTotal = result.GrandTotal.Minor,
                    fiscalStatus = fiscalOutcome.FiscalStatus,
                    fiscalReceiptNo = fiscalOutcome.ReceiptNo,
                    isMockReceipt,
                    fiscalVoidStatus,
                    fiscalGuidanceMessage = paymentTypeGuidance?.Message ?? fiscalOutcome.UserMessage,
                    fiscalErrorCode = fiscalOutcome.ErrorCode,
                    fiscalOutcomeCertainty = fiscalOutcome.OutcomeCertainty,
                    fiscalGuidanceAction = paymentTypeGuidance?.Action ?? FiscalRejectAdvisor.Advise(fiscalOutcome.Condition, fiscalOutcome.ErrorCode, fiscalOutcome.UserMessage),
                    fiscalCardFailureStreak = fiscalVoidStatus == "ReceiptFinalized" ? (int?)null : fiscalOutcome.CardFailureStreak,
                    negativeStockWarning = result.NegativeStockWarning,
                    fiscalJobId = printJob?.Id,
                    fiscalJobStatus = printJob?.Status,
                    preparationJobs,
                    wasAlreadyCreated = false
                });
            }
            catch (SaleValidationException ex)
            {
                // Only the code is logged; the message goes back to the client with 400.
                log.LogWarning("Satış reddedildi: {Code}", ex.Code);
                // The sale was not created, so there is nothing to finalize or void here.
                return Results.BadRequest(new { error = ex.Message, code = ex.Code });
            }
        }).RequireAuthorization("sale.create").AddEndpointFilter(new LicenseGuardFilter(LicensePermission.StartSale));

        // Asks the device for the latest state of an earlier fiscal attempt and applies it:
        // finalize on success, reverse the sale when the device confirms cancellation, then
        // re-trigger preparation and labels.
        app.MapPost("/sales/{saleId}/fiscal/recover", async (string saleId, ClaimsPrincipal user, IDbConnectionFactory f, FiscalCoordinator fiscal, SalesService sales, PostPaymentKitchenTrigger kitchenTrigger, SaleLabelService saleLabels, RestaurantCheckReopener reopener, ILogger<Program> log, CancellationToken ct) =>
        {
            // The scope comes from the bound ClaimsPrincipal, the same claims the other handlers
            // read through HttpContext.
            var scope = AuthenticatedScope.From(user);
            // A sale from another tenant, branch or terminal gives the same 404 as a missing one.
            using (var conn = f.Create()) { conn.Open(); var exists = await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sales WHERE id=@SaleId AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId", new { SaleId = saleId, scope.TenantId, scope.BranchId, scope.TerminalId }); if (exists == 0) return Results.NotFound(new { error = "Satış bulunamadı." }); }
            // The device outcome may report success, failure or a device-confirmed cancellation of
            // the stored document.
            var outcome = await fiscal.RecoverLatestAsync(saleId, ct);
            // Finalizes only when the status counts as fiscal success; other statuses leave the
            // sale as it is.
            await FiscalSaleFlow.FinalizeIfFiscalSucceededAsync(sales, log, saleId, outcome.FiscalStatus, ct);
            // "Kurtarma" is not one of the reprint sources, so reopened checks are tagged
            // FISCAL_RECOVERY.
            var (reconciledCancelled, reconcileError, keptForExternalCard) = await ReconcileDeviceCancelledAsync(outcome, sales, reopener, scope, saleId, "Kurtarma", log, ct);
            // Errors are logged only; the fiscal result is still returned.
            try { await kitchenTrigger.TriggerForSaleAsync(scope, saleId, KitchenTriggerReason.PaymentSettled, ct); }
            catch (Exception ex) { log.LogError(ex, "Mali sonuç sonrası hazırlama/KDS tetikleme başarısız; mali sonuç ETKİLENMEDİ. saleId={SaleId}", saleId); }
            // Labels are enqueued after the kitchen trigger, as in every other post-fiscal path
            // here.
            await saleLabels.EnqueueAfterSaleAsync(scope, saleId, ct);
            // Uses a non-cancellable token so the mock check completes even after a client
            // disconnect.
            var isMockReceipt = await MockFiscalReceipt.IsMockReceiptAsync(outcome, f, saleId, log, CancellationToken.None);
            // The device-cancel message, when present, replaces the outcome's user message.
            return Results.Ok(new { saleId, fiscalStatus = outcome.FiscalStatus, receiptNo = outcome.ReceiptNo, isMockReceipt, deviceConfirmedCancelled = outcome.DeviceConfirmedCancelled, reconciledCancelled, reconcileError, message = DeviceCancelledMessage(reconciledCancelled, reconcileError, keptForExternalCard) ?? outcome.UserMessage });
        }).RequireAuthorization("sale.fiscal.recover");

        // Sends a new fiscal attempt for a sale of this terminal and applies the outcome exactly
        // as recovery does, adding payment-type guidance to the reply.
        app.MapPost("/sales/{saleId}/fiscal/reprint", async (string saleId, ClaimsPrincipal user, IDbConnectionFactory f, SqlDialect dialect, FiscalCoordinator fiscal, SalesService sales, PostPaymentKitchenTrigger kitchenTrigger, SaleLabelService saleLabels, RestaurantCheckReopener reopener, ILogger<Program> log, CancellationToken ct) =>
        {
            // Terminal ownership is checked before any device call.
            var scope = AuthenticatedScope.From(user);
            // Yalnız bu terminalin kendi satışı.
            using (var conn = f.Create()) { conn.Open(); var exists = await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sales WHERE id=@SaleId AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId", new { SaleId = saleId, scope.TenantId, scope.BranchId, scope.TerminalId }); if (exists == 0) return Results.NotFound(new { error = "Satış bulunamadı." }); }
            // Starts a fresh device attempt rather than reading the result of the latest one.
            var outcome = await fiscal.RetryFiscalAsync(saleId, ct);
            // The status is logged at information level for every reprint, whatever it is.
            log.LogInformation("Fişi yeniden kes sonucu: saleId={SaleId} status={Status}", saleId, outcome.FiscalStatus);
            // A successful reprint finalizes the sale, so it leaves the pending-fiscal list.
            await FiscalSaleFlow.FinalizeIfFiscalSucceededAsync(sales, log, saleId, outcome.FiscalStatus, ct);
            // "Reprint" maps to the FISCAL_REPRINT reopen source in ReconcileDeviceCancelledAsync.
            var (reconciledCancelled, reconcileError, keptForExternalCard) = await ReconcileDeviceCancelledAsync(outcome, sales, reopener, scope, saleId, "Reprint", log, ct);
            // Kitchen trigger failure is logged and the reprint result is still sent.
            try { await kitchenTrigger.TriggerForSaleAsync(scope, saleId, KitchenTriggerReason.PaymentSettled, ct); }
            catch (Exception ex) { log.LogError(ex, "Mali sonuç sonrası hazırlama/KDS tetikleme başarısız; mali sonuç ETKİLENMEDİ. saleId={SaleId}", saleId); }
            // Label enqueueing runs after the trigger whether or not the trigger failed.
            await saleLabels.EnqueueAfterSaleAsync(scope, saleId, ct);
            // Guidance is resolved from the sale's payments and the device error to suggest how to
            // proceed.
            var paymentTypeGuidance = await FiscalPaymentTypeGuidance.ResolveAsync(f, dialect, saleId, outcome.ErrorCode, outcome.UserMessage, ct);
            // The mock check ignores the request token so it finishes after a disconnect.
            var isMockReceipt = await MockFiscalReceipt.IsMockReceiptAsync(outcome, f, saleId, log, CancellationToken.None);
            // Message precedence is device-cancel text, then payment guidance, then the device
            // message; the action falls back to the reject advisor.
            return Results.Ok(new FiscalReprintResponse(
                saleId,
                outcome.FiscalStatus,
                outcome.ReceiptNo,
                outcome.DeviceNotReady,
                outcome.DeviceUnreachable,
                outcome.DeviceConfirmedCancelled,
                reconciledCancelled,
                reconcileError,
                DeviceCancelledMessage(reconciledCancelled, reconcileError, keptForExternalCard) ?? paymentTypeGuidance?.Message ?? outcome.UserMessage,
                paymentTypeGuidance?.Action ?? FiscalRejectAdvisor.Advise(outcome.Condition, outcome.ErrorCode, outcome.UserMessage),
                outcome.ErrorCode,
                isMockReceipt,
                outcome.CardFailureStreak));
        })
        .RequireAuthorization("sale.fiscal.recover")
        .Produces<FiscalReprintResponse>();

        // Başka ödemeyle tamamlama uygunluğu.
        app.MapGet("/sales/{saleId}/fiscal/alternative-completion", async (string saleId, ClaimsPrincipal user, IDbConnectionFactory f, FiscalCoordinator fiscal, CancellationToken ct) =>
        {
            // Only reads eligibility; nothing on the sale or device changes.
            var scope = AuthenticatedScope.From(user);
            // Distinguishes a sale of another terminal in the same branch from one that does not
            // exist at all.
            var notFound = await AlternativeCompletionNotFoundAsync(f, scope, saleId);
            if (notFound is not null) return notFound;
            // Eligibility, allowed methods, amount and device document id all come from the
            // coordinator.
            var eligibility = await fiscal.GetAlternativeCompletionAsync(saleId, ct);
            // Amount is reported in minor units, as in the sale responses.
            return Results.Ok(new
            {
                eligible = eligibility.Eligible,
                reason = eligibility.Reason,
                message = eligibility.Message,
                cashAllowed = eligibility.CashAllowed,
                externalCardAllowed = eligibility.ExternalCardAllowed,
                amount = eligibility.AmountMinor,
                deviceDocumentId = eligibility.DeviceDocumentId
            });
        }).RequireAuthorization("sale.fiscal.recover");

        // Başka ödemeyle tamamla — yalnız nakit ya da harici kart.
        app.MapPost("/sales/{saleId}/fiscal/complete-alternative", async (string saleId, FiscalAlternativeCompletionRequest request, ClaimsPrincipal user, IDbConnectionFactory f, FiscalCoordinator fiscal, SalesService sales, PostPaymentKitchenTrigger kitchenTrigger, SaleLabelService saleLabels, RestaurantCheckReopener reopener, ILogger<Program> log, CancellationToken ct) =>
        {
            // Completes a stuck fiscal document by switching its payment to cash or an external
            // card, then applies the same finalize, reconcile and trigger steps as recovery.
            var scope = AuthenticatedScope.From(user);
            // Uses the same ownership check as the eligibility endpoint, so both give the same 404
            // body.
            var notFound = await AlternativeCompletionNotFoundAsync(f, scope, saleId);
            if (notFound is not null) return notFound;
            // Method is trimmed and upper-cased invariantly; a null method stays null and fails
            // the check below.
            var method = request.Method?.Trim().ToUpperInvariant();
            // Only CASH and EXTERNAL_CARD are accepted; anything else gives 400 before the device
            // is contacted.
            if (method is not ("CASH" or "EXTERNAL_CARD"))
                return Results.BadRequest(new { error = "Ödeme yöntemi CASH ya da EXTERNAL_CARD olmalı.", code = "INVALID_METHOD" });
            // Accepted results carry the fiscal outcome and flags such as Reverted, KeptUncertain
            // and AlreadyCompleted.
            var result = await fiscal.CompleteWithAlternativePaymentAsync(saleId, method, scope, ct);
            // A rejected completion returns 409 with the coordinator's code and message, and no
            // finalization or triggers run.
            if (!result.Accepted)
            {
                // The reject is logged at information level with sale, method and code.
                log.LogInformation("Başka ödemeyle tamamlama reddedildi: saleId={SaleId} yöntem={Method} kod={Code}", saleId, method, result.RejectCode);
                return Results.Conflict(new { error = result.RejectMessage, code = result.RejectCode });
            }
            // The outcome of the completion attempt drives finalization and the response.
            var outcome = result.Fiscal;
            // Finalizes only when the outcome's status counts as fiscal success.
            await FiscalSaleFlow.FinalizeIfFiscalSucceededAsync(sales, log, saleId, outcome.FiscalStatus, ct);
            // Reconciliation runs only when the coordinator reverted; otherwise a no-op tuple
            // keeps the response shape.
            var (reconciledCancelled, reconcileError, keptForExternalCard) = result.Reverted
                ? await ReconcileDeviceCancelledAsync(outcome, sales, reopener, scope, saleId, "AlternativeCompletion", log, ct)
                : (false, (string?)null, false);
            // Kitchen trigger errors are logged and do not change the completion result.
            try { await kitchenTrigger.TriggerForSaleAsync(scope, saleId, KitchenTriggerReason.PaymentSettled, ct); }
            catch (Exception ex) { log.LogError(ex, "Mali sonuç sonrası hazırlama/KDS tetikleme başarısız; mali sonuç ETKİLENMEDİ. saleId={SaleId}", saleId); }
            // Labels are enqueued after the trigger.
            await saleLabels.EnqueueAfterSaleAsync(scope, saleId, ct);
            // Uses a non-cancellable token so the check completes after a disconnect.
            var isMockReceipt = await MockFiscalReceipt.IsMockReceiptAsync(outcome, f, saleId, log, CancellationToken.None);
            // Reports coordinator flags alongside device state; the device-cancel message takes
            // precedence over the coordinator's message.
            return Results.Ok(new
            {
                saleId,
                method = result.Method,
                amount = result.AmountMinor,
                fiscalStatus = outcome.FiscalStatus,
                receiptNo = outcome.ReceiptNo,
                isMockReceipt,
                reverted = result.Reverted,
                keptUncertain = result.KeptUncertain,
                alreadyCompleted = result.AlreadyCompleted,
                resultCode = result.ResultCode,
                revertNotWritten = result.RevertNotWritten,
                deviceConfirmedCancelled = outcome.DeviceConfirmedCancelled,
                reconciledCancelled,
                reconcileError,
                deviceNotReady = outcome.DeviceNotReady,
                deviceUnreachable = outcome.DeviceUnreachable,
                errorCode = outcome.ErrorCode,
                message = DeviceCancelledMessage(reconciledCancelled, reconcileError, keptForExternalCard) ?? result.Message,
                guidanceAction = FiscalRejectAdvisor.Advise(outcome.Condition, outcome.ErrorCode, outcome.UserMessage)
            });
        }).RequireAuthorization("sale.fiscal.recover");

        // Yetkili karar: mali fiş kesildi ("issued") ya da kesilmedi ("not_issued").
        app.MapPost("/sales/{saleId}/fiscal/operator-decision", async (string saleId, FiscalOperatorDecisionRequest request, ClaimsPrincipal user, IDbConnectionFactory f, FiscalCoordinator fiscal, SalesService sales, PostPaymentKitchenTrigger kitchenTrigger, SaleLabelService saleLabels, RestaurantCheckReopener reopener, RetailPackageOrderService packages, FieldSalesConversionService fieldSales, ILogger<Program> log, CancellationToken ct) =>
        {
            // Records an operator's decision on whether the device actually issued the receipt,
            // then finalizes or abandons the sale to match.
            var scope = AuthenticatedScope.From(user);
            // Lower-cased invariantly after trimming; a null decision becomes null and is
            // rejected.
            var decision = request.Decision?.Trim().ToLowerInvariant();
            if (decision is not ("issued" or "not_issued"))
                return Results.BadRequest(new { error = "Karar 'issued' ya da 'not_issued' olmalı.", code = "INVALID_DECISION" });
            // Receipt numbers up to 64 characters and null are accepted.
            if (request.ReceiptNo is { Length: > 64 })
                return Results.BadRequest(new { error = "Fiş no en çok 64 karakter olabilir.", code = "INVALID_RECEIPT_NO" });
            // Notes up to 500 characters and null are accepted.
            if (request.Note is { Length: > 500 })
                return Results.BadRequest(new { error = "Not en çok 500 karakter olabilir.", code = "INVALID_NOTE" });
            // Checked after input validation, so malformed input gives 400 even for a foreign
            // sale.
            if (!await SaleBelongsToTerminalAsync(f, scope, saleId))
                return Results.NotFound(new { error = "Satış bulunamadı." });

            // The coordinator decides whether the decision can be applied and reports whether it
            // already was.
            var result = await fiscal.ApplyOperatorDecisionAsync(saleId, decision, request.ReceiptNo, request.Note, scope, ct);
            // A refused decision returns 409 with code and reason and changes nothing on the sale.
            if (!result.Accepted)
            {
                // The reject reason is logged with code and decision.
                log.LogInformation("Yetkili kararı reddedildi: saleId={SaleId} karar={Decision} kod={Code} neden={Reason}", saleId, decision, result.RejectCode, result.RejectReason);
                return Results.Conflict(new { error = result.Message, code = result.RejectCode, reason = result.RejectReason });
            }

            // A repeated "issued" decision skips finalization and triggers, since the first
            // application already ran them.
            if (decision == "issued" && !result.AlreadyApplied)
            {
                // Mali fiş kesildi kararı: satış tamamlanır.
                await FiscalSaleFlow.FinalizeIfFiscalSucceededAsync(sales, log, saleId, result.FiscalStatus ?? "FiscalCompleted", ct);
                // A kitchen trigger failure is logged and the decision still stands.
                try { await kitchenTrigger.TriggerForSaleAsync(scope, saleId, KitchenTriggerReason.PaymentSettled, ct); }
                catch (Exception ex) { log.LogError(ex, "Mali sonuç sonrası hazırlama/KDS tetikleme başarısız; mali sonuç ETKİLENMEDİ. saleId={SaleId}", saleId); }
                // Labels follow the same path as after a normal fiscal success.
                await saleLabels.EnqueueAfterSaleAsync(scope, saleId, ct);
            }

            // Mali fiş kesilmedi kararı: tamamlanmamış satış atılır, adisyon ve bağlı siparişler yeniden açılır.
            var message = result.Message;
            // Runs even when the decision was already applied, so a resent "not_issued" can finish
            // an abandon or reopen that failed earlier.
            if (decision == "not_issued")
            {
                // Passes AlreadyApplied so the helper can tell an earlier abandonment from a user
                // cancellation.
                var (intentAbandonedNow, reopenedCheckId) = await AbandonDraftAfterNotIssuedDecisionAsync(f, sales, reopener, packages, fieldSales, scope, saleId, result.AlreadyApplied, log);
                // The message is replaced only when the draft was removed in this call; otherwise
                // the coordinator's message is kept.
                if (intentAbandonedNow)
                    message = reopenedCheckId is not null
                        ? "Satış mali fişsiz sayıldı ve tamamlanmamış satış kaldırıldı; adisyon yeniden açıldı."
                        : "Satış mali fişsiz sayıldı ve tamamlanmamış satış kaldırıldı. Gerekirse satışı yeniden girin.";
            }

            // Returns the decision as normalized, so the client sees the lower-case form.
            return Results.Ok(new FiscalOperatorDecisionResponse(saleId, decision, result.FiscalStatus, result.FiscalReceiptNo, result.AlreadyApplied, message));
        }).RequireAuthorization("sale.fiscal.recover")
          .Produces<FiscalOperatorDecisionResponse>();

        // Bu terminalde mali fişi bekleyen satışlar.
        app.MapGet("/sales/pending-fiscal", async (ClaimsPrincipal user, IDbConnectionFactory f, SqlDialect dialect, TimeProvider clock, CancellationToken ct) =>
        {
            // Lists only this terminal's sales; the caller's scope filters the query.
            var scope = AuthenticatedScope.From(user);
            // One connection serves all three queries in this handler.
            using var conn = f.Create();
            conn.Open();
            // A sale is listed when its status matches one of the Draft or Completed branches and
            // its fiscal status is failed, recovery-required or stuck processing. Both cutoffs are
            // computed from the current clock: a FiscalProcessing attempt started before now minus
            // StuckProcessingAge is listed, a younger one is not. FiscalErrorCode is the response
            // code of the latest attempt that was dispatched, got a document id or completed.
            var sales = (await conn.QueryAsync<PendingFiscalSaleRow>(
                new CommandDefinition($"SELECT id AS \"SaleId\", document_no AS \"DocumentNo\", grand_total AS \"GrandTotal\",\r\n       fiscal_status AS \"FiscalStatus\", {dialect.TimestampAsText("created_at")} AS \"CreatedAt\",\r\n       -- Son cihaz denemesinin kayıtlı kodu (RecoverLatestAsync ile aynı seçim). POS bununla ör.\r\n       -- HUGIN_RECOVER_OUT_OF_WINDOW satırında yetkili karar düğmelerini gösterir (H4).\r\n       (SELECT ft.device_response_code FROM fiscal_transactions ft\r\n         WHERE ft.sale_id=sales.id\r\n           AND (ft.dispatched_at IS NOT NULL OR ft.device_document_id IS NOT NULL OR ft.status='FiscalCompleted')\r\n         ORDER BY ft.started_at DESC, ft.id DESC LIMIT 1) AS \"FiscalErrorCode\"\r\n  FROM sales\r\n WHERE tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId\r\n   AND (status='Completed'\r\n        -- Intent (0317) Draft'ı normalde mali fiş kesilemeyince ATILIR; ÖKC dışında çekilmiş kartı\r\n        -- olan Draft ise korunur (INV-15, MUFE-108) → kasiyer burada görüp yeniden kessin / iptal etsin.\r\n        -- ÖKC dışı kart bacağı (0515) aynı sınıftadır (HasExternallyCollectedCardAsync ile aynı kural).\r\n        OR (status='Draft' AND EXISTS (\r\n                SELECT 1 FROM sale_payments sp WHERE sp.sale_id=sales.id\r\n                   AND (sp.externally_collected=1 OR (sp.okc_disi=1 AND sp.method='CARD'))))\r\n        -- H6: sonucu BELİRSİZ intent satışı (ödeme tipinden bağımsız). Belirsiz Draft hiçbir intent yolunda\r\n        -- kendiliğinden atılmaz; pencere dışı (OOW) olanı arka plan mutabakatı taramaz bile → görünmezse satış\r\n        -- sonsuza dek Draft kalır (rezervasyon tutulu). Yalnız görünürlük: OOW olmayanın mutabakatı aynen sürer.\r\n        OR (status='Draft' AND fiscal_status='FiscalRecoveryRequired')\r\n        -- H6 kalıntı: fişsiz kalmış ama atılmamış intent satışı (Draft + FiscalFailed; son deneme kodundan\r\n        -- BAĞIMSIZ): \"fiş kesilmemiş\" kararı sonrası atılamayan, kurtarmada \"cihazda kayıt yok\" çıkan, yeniden\r\n        -- kesimi reddedilen taslak. Normal akışta bu hâl anlıktır (kesin redde taslak hemen atılır) → son cihaz\r\n        -- denemesi (FiscalErrorCode alt sorgusuyla AYNI seçim) PendingDraftResidueAge'den eski olmalı. Yalnız\r\n        -- görünürlük (otomatik atma yok). POS bu satırda \"Mali Fişe Gönder\" / \"İptal Et\" gösterir (karar düğmeleri\r\n        -- DEĞİL); \"İptal Et\" taslağı ters kayıtsız atar.\r\n        OR (status='Draft' AND fiscal_status='FiscalFailed' AND (\r\n                SELECT COALESCE(fr.finished_at, fr.started_at) FROM fiscal_transactions fr\r\n                 WHERE fr.sale_id=sales.id\r\n                   AND (fr.dispatched_at IS NOT NULL OR fr.device_document_id IS NOT NULL OR fr.status='FiscalCompleted')\r\n                 ORDER BY fr.started_at DESC, fr.id DESC LIMIT 1) < @ResidueBefore))\r\n   AND (fiscal_status IN ('FiscalFailed','FiscalRecoveryRequired')\r\n        -- Takılı 'FiscalProcessing' (süreç cihaz turu ortasında öldü/kapatıldı): kasiyer görmeli ki\r\n        -- \"Tekrar Gönder\" ile cihaz gerçeğine göre çözülsün. Genç olanlar (tur sürüyor) listelenmez.\r\n        OR (fiscal_status='FiscalProcessing' AND EXISTS (\r\n                SELECT 1 FROM fiscal_transactions fp\r\n                 WHERE fp.sale_id=sales.id AND fp.status='FiscalProcessing' AND fp.started_at < @StaleBefore)))\r\n ORDER BY created_at DESC", new { scope.TenantId, scope.BranchId, scope.TerminalId, StaleBefore = clock.GetUtcNow() - FiscalCoordinator.StuckProcessingAge, ResidueBefore = clock.GetUtcNow() - FiscalCoordinator.PendingDraftResidueAge }, cancellationToken: ct))).AsList();
            // With no sales the two follow-up queries are skipped and an empty array is returned.
            if (sales.Count == 0) return Results.Ok(Array.Empty<object>());
            // The ids feed the IN lists of both follow-up queries.
            var ids = sales.Select(s => s.SaleId).ToArray();
            // The dialect renders the boolean columns as integers so the 1/0 comparisons below
            // hold on every database; the lookup returns an empty sequence for a sale with no
            // payments.
            var payments = (await conn.QueryAsync<(string SaleId, string Method, long ExternallyCollected, long OkcDisi, long Amount)>(new CommandDefinition($"SELECT sale_id AS SaleId, method AS Method, {dialect.BoolAsInt("externally_collected")} AS ExternallyCollected, {dialect.BoolAsInt("okc_disi")} AS OkcDisi, amount AS Amount FROM sale_payments WHERE sale_id IN @Ids", new { Ids = ids }, cancellationToken: ct))).ToLookup(p => p.SaleId);
            // Only closed checks of this tenant are read, giving the check a reversal could
            // reopen.
            var closedChecks = (await conn.QueryAsync<(string SaleId, string CheckId, string CheckNo)>(new CommandDefinition("SELECT sale_id AS SaleId, id AS CheckId, check_no AS CheckNo FROM restaurant_checks WHERE sale_id IN @Ids AND lifecycle_status='Closed' AND tenant_id=@TenantId", new { Ids = ids, scope.TenantId }, cancellationToken: ct))).ToLookup(c => c.SaleId);
            return Results.Ok(sales.Select(s =>
            {
                // Methods are de-duplicated and sorted ordinally so the array order is stable.
                var methods = payments[s.SaleId].Select(p => p.Method).Distinct().OrderBy(m => m, StringComparer.Ordinal).ToArray();
                // A card leg counts as external when either flag is set.
                var hasExternallyCollectedCard = payments[s.SaleId].Any(p => p.Method == "CARD" && (p.ExternallyCollected == 1 || p.OkcDisi == 1));
                // Because && binds tighter than ||, this sums every leg flagged externally
                // collected, whatever its method, plus CARD legs flagged as outside the register.
                // Example: a 500 CASH leg with externally_collected=1 is included.
                var externallyCollectedAmount = payments[s.SaleId].Where(p => p.ExternallyCollected == 1 || p.OkcDisi == 1 && p.Method == "CARD").Sum(p => p.Amount);
                // With no closed check this is the default tuple, so checkId and checkNo come out
                // null.
                var closed = closedChecks[s.SaleId].FirstOrDefault();
                // A card leg with neither flag was charged on the register's own terminal.
                var hasOkcCard = payments[s.SaleId].Any(p => p.Method == "CARD" && p.ExternallyCollected == 0 && p.OkcDisi == 0);
                return new
                {
                    saleId = s.SaleId,
                    documentNo = s.DocumentNo,
                    grandTotal = s.GrandTotal,
                    fiscalStatus = s.FiscalStatus,
                    createdAt = s.CreatedAt,
                    paymentMethods = methods,
                    hasCard = methods.Contains("CARD", StringComparer.Ordinal),
                    hasExternallyCollectedCard,
                    hasOkcCard,
                    externallyCollectedAmount,
                    checkId = closed.CheckId,
                    checkNo = closed.CheckNo,
                    fiscalErrorCode = s.FiscalErrorCode
                };
            }).ToArray());
        }).RequireAuthorization("sale.fiscal.recover");

        // Books a document cancellation from submitted lines; it uses the same idempotency header
        // rule and line checks as sale creation but needs "sale.cancel".
        app.MapPost("/sales/document-cancel", async (CancelDocumentRequest request, HttpContext http, SalesService sales, ILogger<Program> log, CancellationToken ct) =>
        {
            var scope = AuthenticatedScope.From(http.User);
            // Missing headers read as an empty string and are rejected below.
            var key = http.Request.Headers["Idempotency-Key"].ToString();
            if (string.IsNullOrWhiteSpace(key))
                return Results.BadRequest(new { error = "Idempotency-Key başlığı zorunludur." });
            // Same amount and quantity rules as sale lines, without the payment and
            // complimentary-amount checks.
            if (request.Lines is null || request.Lines.Count == 0 || request.TotalDiscount < 0
                || request.Lines.Any(line => line.Quantity <= 0 || line.DiscountAmount < 0 || line.UnitPriceOverride < 0))
                return Results.BadRequest(new { error = "Satış tutarları veya miktarları geçersiz.", code = "INVALID_SALE_REQUEST" });

            try
            {
                // The key is part of the command so a resent request reports WasAlreadyCreated
                // instead of cancelling twice.
                var command = request.ToCommand(key, scope);
                // Validation failures arrive as SaleValidationException and become 400 below.
                var result = await sales.CancelDocumentAsync(command, ct);
                // The grand total is returned in minor units.
                return Results.Ok(new { saleId = result.SaleId, documentNo = result.DocumentNo, grandTotal = result.GrandTotal.Minor, wasAlreadyCreated = result.WasAlreadyCreated });
            }
            catch (SaleValidationException ex)
            {
                // Only the code is logged; the message is returned to the client.
                log.LogWarning("Evrak iptali reddedildi: {Code}", ex.Code);
                return Results.BadRequest(new { error = ex.Message, code = ex.Code });
            }
        }).RequireAuthorization("sale.cancel");

        // Returning the same instance lets startup chain further mappings.
        return app;
    }

    // Cihaz belgeyi iptal ettiyse yerel satış geri alınır; ÖKC dışında çekilmiş kart varsa satış tutulur.
    private static async Task<(bool reconciledCancelled, string? reconcileError, bool keptForExternalCard)> ReconcileDeviceCancelledAsync(
        FiscalOutcome outcome, SalesService sales, RestaurantCheckReopener reopener, AuthenticatedScope scope, string saleId, string source, ILogger log, CancellationToken ct)
    {
        // Without a device-confirmed cancellation the sale is left alone and the caller gets no
        // message.
        if (!outcome.DeviceConfirmedCancelled) return (false, null, false);
        // Reprint and alternative-completion reversals are tagged FISCAL_REPRINT for check
        // reopening; any other source, including recovery, is tagged FISCAL_RECOVERY.
        string reopenSource = source is "Reprint" or "AlternativeCompletion" ? "FISCAL_REPRINT" : "FISCAL_RECOVERY";
        // Any failure below is returned as reconcileError instead of failing the endpoint.
        try
        {
            // A card charged outside the register keeps the sale so the cashier decides;
            // keptForExternalCard selects the matching message.
            if (await sales.HasExternallyCollectedCardAsync(saleId, ct))
            {
                log.LogWarning("{Source}: cihaz CANCELLED teyidi ama satışta ÖKC dışında çekilmiş kart var → satış geri alınmadı, 'Mali Fiş Bekliyor'da. saleId={SaleId}", source, saleId);
                return (false, null, true);
            }
            // A draft sale is removed outright; a false result means it was no draft to abandon,
            // so the completed-sale path below runs.
            if (await sales.AbandonUnfiscalizedSaleAsync(saleId, ct))
            {
                log.LogInformation("{Source}: cihaz CANCELLED teyidi → tamamlanmamış satış (intent) atıldı. saleId={SaleId}", source, saleId);
                // The restaurant check is reopened only after the sale is gone, so the table can
                // be billed again.
                await reopener.ReopenAfterSaleReversalAsync(scope.TenantId, scope.TerminalId, scope.UserId, saleId, reopenSource, ct);
                return (true, null, false);
            }
            // A completed sale is cancelled with reason PaymentFailed under the caller's scope and
            // user.
            await sales.CancelSaleAsync(saleId, scope.TenantId, scope.BranchId, scope.TerminalId, scope.UserId, ct, false, "PaymentFailed");
            log.LogInformation("{Source}: cihaz CANCELLED teyidi → yerel satış otomatik iptal edildi. saleId={SaleId}", source, saleId);
            // The check is reopened only after a successful cancellation, as in the draft path.
            await reopener.ReopenAfterSaleReversalAsync(scope.TenantId, scope.TerminalId, scope.UserId, saleId, reopenSource, ct);
            return (true, null, false);
        }
        catch (Exception ex)
        {
            // The exception message is returned so DeviceCancelledMessage can ask the cashier to
            // cancel manually.
            log.LogWarning(ex, "{Source}: cihaz CANCELLED teyidine rağmen otomatik iptal başarısız. saleId={SaleId}", source, saleId);
            return (false, ex.Message, false);
        }
    }

    // "Mali fiş kesilmedi" kararı: mali fişsiz taslak atılır; adisyon ve bağlı siparişler yeniden açılır.
    // Önceki denemede atılmış (iptal kaydı olmadan Cancelled) satış için yalnız yeniden açma tekrarlanır.
    private static async Task<(bool intentAbandonedNow, string? reopenedCheckId)> AbandonDraftAfterNotIssuedDecisionAsync(IDbConnectionFactory f, SalesService sales, RestaurantCheckReopener reopener, RetailPackageOrderService packages, FieldSalesConversionService fieldSales, AuthenticatedScope scope, string saleId, bool alreadyApplied, ILogger log)
    {
        // All work here ignores the request token so a client disconnect cannot stop an
        // abandonment halfway.
        var clt = CancellationToken.None;
        try
        {
            (string Status, string? FiscalStatus) sale;
            // True when a previous call already abandoned the sale, identified as Cancelled
            // without any sale.cancel audit entry, which separates it from a user cancellation.
            bool abandonedBefore;
            using (var conn = f.Create())
            {
                conn.Open();
                // QuerySingleAsync throws when the sale row is missing; the catch turns that into
                // (false, null).
                sale = await conn.QuerySingleAsync<(string Status, string? FiscalStatus)>(new CommandDefinition("SELECT status AS Status, fiscal_status AS FiscalStatus FROM sales WHERE id=@SaleId", new { SaleId = saleId }, cancellationToken: clt));
                // The audit count is queried only for a repeated decision on a Cancelled sale,
                // thanks to short-circuit evaluation.
                abandonedBefore = alreadyApplied && sale.Status == "Cancelled"
                    && await conn.ExecuteScalarAsync<long>(new CommandDefinition("SELECT COUNT(*) FROM audit_logs WHERE entity_type='Sale' AND entity_id=@SaleId AND action='sale.cancel'", new { SaleId = saleId }, cancellationToken: clt)) == 0L;
            }
            // For an earlier abandonment only the reopen steps below are repeated.
            if (!abandonedBefore)
            {
                // Only a Draft with FiscalFailed status can be abandoned; anything else returns
                // without changes.
                if (sale.Status != "Draft" || sale.FiscalStatus != "FiscalFailed") return (false, null);
                // An external card keeps the draft pending, matching the rule used after sale
                // creation.
                if (await sales.HasExternallyCollectedCardAsync(saleId, clt))
                {
                    log.LogInformation("Yetkili kararı (fiş kesilmemiş): intent satışı atıldı=false neden=ÖKC dışında çekilmiş kart (INV-15), 'Mali Fiş Bekliyor'da kalır. saleId={SaleId} tekrar={AlreadyApplied}", saleId, alreadyApplied);
                    return (false, null);
                }
                // A false result means the sale changed state between the read above and this
                // call, so nothing is reopened.
                if (!await sales.AbandonUnfiscalizedSaleAsync(saleId, clt))
                {
                    log.LogWarning("Yetkili kararı (fiş kesilmemiş): intent satışı atıldı=false neden=satış durumu bu sırada değişti. saleId={SaleId} tekrar={AlreadyApplied}", saleId, alreadyApplied);
                    return (false, null);
                }
            }
            // Returns the reopened check id, or null when none was reopened.
            string? reopenedCheckId = await reopener.ReopenAfterSaleReversalAsync(scope.TenantId, scope.TerminalId, scope.UserId, saleId, "FISCAL_RECOVERY", clt);
            // Linked package and field orders are handled after the check; their failures never
            // undo the abandonment.
            var (reopenedPackage, releasedField) = await ReopenLinkedOrdersAfterAbandonAsync(f, packages, fieldSales, scope, saleId, log);
            log.LogInformation("Yetkili kararı (fiş kesilmemiş): intent satışı atıldı=true önceDenemede={AbandonedBefore} (rezervasyon serbest, bekletilen bulut olayı silindi). saleId={SaleId} adisyon={CheckId} paket={PackageOrderId} saha={FieldOrderId} tekrar={AlreadyApplied}", abandonedBefore, saleId, reopenedCheckId, reopenedPackage, releasedField, alreadyApplied);
            // Success is reported even when no check, package or field order was reopened.
            return (true, reopenedCheckId);
        }
        catch (Exception ex)
        {
            // The decision itself stays applied; a later resend of the same decision retries this
            // helper.
            log.LogWarning(ex, "Yetkili kararı (fiş kesilmemiş): intent satışı atıldı=false neden=hata; karar geçerli, satış 'Mali Fiş Bekliyor'da kalır, aynı karar tekrar gönderilince yeniden denenir. saleId={SaleId} tekrar={AlreadyApplied}", saleId, alreadyApplied);
            return (false, null);
        }
    }

    // Atılan satışa bağlı paket siparişini yeniden açar ve saha siparişini serbest bırakır; hatalar yalnız loglanır.
    private static async Task<(string? reopenedPackage, string? releasedField)> ReopenLinkedOrdersAfterAbandonAsync(IDbConnectionFactory f, RetailPackageOrderService packages, FieldSalesConversionService fieldSales, AuthenticatedScope scope, string saleId, ILogger log)
    {
        // Runs with a non-cancellable token, like its caller.
        var none = CancellationToken.None;
        string? reopenedPackage = null;
        string? releasedField = null;
        // Package and field orders sit in separate try blocks, so a failure on one does not skip
        // the other.
        try
        {
            string? packageOrderId;
            using (var conn = f.Create())
            {
                conn.Open();
                // Looks up the package order linked to the sale within the tenant; LIMIT 1 takes a
                // single match.
                packageOrderId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT id FROM retail_package_orders WHERE tenant_id=@TenantId AND sale_id=@SaleId LIMIT 1", new { scope.TenantId, SaleId = saleId }, cancellationToken: none));
            }
            // The id is reported only when the package service confirms it reopened the order.
            if (packageOrderId is not null && await packages.ReopenAfterAbandonedSaleAsync(packageOrderId, saleId, scope, none))
                reopenedPackage = packageOrderId;
        }
        catch (Exception ex)
        {
            // Logged only; the caller still reports the abandonment as done.
            log.LogWarning(ex, "Yetkili kararı (fiş kesilmemiş): taslak atıldı ama bağlı paket siparişi yeniden açılamadı. saleId={SaleId}", saleId);
        }
        // Field-order release runs even when the package step failed.
        try
        {
            string? fieldOrderId;
            using (var conn = f.Create())
            {
                conn.Open();
                // Same lookup shape as the package query, against field sales orders.
                fieldOrderId = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("SELECT id FROM field_sales_orders WHERE tenant_id=@TenantId AND sale_id=@SaleId LIMIT 1", new { scope.TenantId, SaleId = saleId }, cancellationToken: none));
            }
            // The id is reported only when the release succeeds.
            if (fieldOrderId is not null && await fieldSales.ReleaseAbandonedSaleAsync(scope, fieldOrderId, saleId, none))
                releasedField = fieldOrderId;
        }
        catch (Exception ex)
        {
            // Logged only, like the package failure.
            log.LogWarning(ex, "Yetkili kararı (fiş kesilmemiş): taslak atıldı ama bağlı saha siparişi serbest bırakılamadı. saleId={SaleId}", saleId);
        }
        // Either value is null when there was no linked order or its reopen or release did not
        // succeed.
        return (reopenedPackage, releasedField);
    }

    /// <summary>
    /// True only when the sale matches the caller's tenant, branch and terminal; a sale of another
    /// terminal counts as not found.
    /// </summary>
    private static async Task<bool> SaleBelongsToTerminalAsync(IDbConnectionFactory f, AuthenticatedScope scope, string saleId)
    {
        // Opens its own connection per call, so callers need no open connection.
        using var conn = f.Create();
        conn.Open();
        // Runs without a cancellation token.
        var count = await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sales WHERE id=@SaleId AND tenant_id=@TenantId AND branch_id=@BranchId AND terminal_id=@TerminalId", new { SaleId = saleId, scope.TenantId, scope.BranchId, scope.TerminalId });
        return count > 0;
    }

    // Satış bu terminale ait değilse 404; aynı şubenin başka kasasına aitse ayrı bir açıklama döner.
    private static async Task<IResult?> AlternativeCompletionNotFoundAsync(IDbConnectionFactory f, AuthenticatedScope scope, string saleId)
    {
        // Null means the caller may proceed; any other value is the 404 to return.
        if (await SaleBelongsToTerminalAsync(f, scope, saleId)) return null;
        // This second query runs only after the terminal check failed.
        using var conn = f.Create();
        conn.Open();
        // The terminal is dropped from the filter to detect a sale of another register in the same
        // branch.
        var count = await conn.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM sales WHERE id=@SaleId AND tenant_id=@TenantId AND branch_id=@BranchId", new { SaleId = saleId, scope.TenantId, scope.BranchId });
        // Both cases return 404, but with different codes so the till can tell the cashier to use
        // the other register.
        return count > 0
            ? Results.NotFound(new { error = "Yazarkasadaki takılı belge BAŞKA bir kasanın satışına ait. Ödeme yalnız o kasadan (satışı yapan kasa) \"Nakit ile Kapat\" ile değiştirilebilir; ya da o kasada \"Devam Ettir\" ile tamamlayın.", code = "OTHER_TERMINAL_SALE" })
            : Results.NotFound(new { error = "Satış bulunamadı.", code = "SALE_NOT_FOUND" });
    }

    /// <summary>
    /// Builds the user message for device-confirmed cancellations; null lets callers fall back to
    /// other messages.
    /// </summary>
    private static string? DeviceCancelledMessage(bool reconciledCancelled, string? reconcileError, bool keptForExternalCard)
    {
        // A successful reversal takes precedence over the other two cases.
        if (reconciledCancelled)
            return "Cihazda belge iptal edilmiş; satış geri alındı. Cihaz serbest.";
        // A sale kept for an external card gets advice to reissue or refund.
        if (keptForExternalCard)
            return "Cihazda belge iptal edilmiş. Satışta yazarkasa dışında çekilmiş kart ödemesi olduğu için satış geri alınmadı; fişi yeniden kesin ya da gerekiyorsa kartı iade edip satışı iptal edin.";
        // Without a reconcile error there is nothing to report; with one, the exception message is
        // appended for a manual cancellation.
        return reconcileError is null
            ? null
            : "Cihazda belge iptal edilmiş ANCAK yerel satış otomatik geri alınamadı — elle iptal edin: " + reconcileError;
    }
}
