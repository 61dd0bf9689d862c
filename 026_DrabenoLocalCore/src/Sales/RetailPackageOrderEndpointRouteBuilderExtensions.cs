/*
 * Exposes the retail package (delivery) order HTTP API: creating an order, listing, closing with
 * payment, cancelling, and refunding orders that were settled when placed. Creation runs in a
 * fixed order: request validation, permission checks, order persistence through
 * RetailPackageOrderService, a best-effort packing-slip print job, and then an optional immediate
 * settlement. Settlement happens only when the branch's delivery settlement policy asks for it.
 * Closing and settling both go through RetailPackageCloseFlow.CloseWithFiscalAsync, but the fiscal
 * and card-collection flags passed to it differ by path. Delivery refunds first create a return
 * through ReturnsService. A serializable transaction then re-reads the package and updates the
 * courier expectation, the dispatch and the audit log.
 */
using System.Data;
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Http.HttpResults;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Courier;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Fiscal;
using Drabeno.LocalCore.Licensing;
using Drabeno.LocalCore.Restaurant;
using Drabeno.LocalCore.Restaurant.Recipes;
using Drabeno.DeviceSdk.Printing;
using Drabeno.LocalCore.Labels.SaleLabels;
using Drabeno.LocalCore.Printing;
using Dapper;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Perakende paket servis siparişi API'si — /retail-package-orders.
/// </summary>
public static class RetailPackageOrderEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Each route needs an authorization policy. Create and close also pass through a
    /// LicenseGuardFilter for StartSale. Cancel and the refund routes rely on authorization alone,
    /// and the refund POST adds its own permission check inside the handler.
    /// </summary>
    public static IEndpointRouteBuilder MapRetailPackageOrderEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost("/retail-package-orders", CreateAsync).RequireAuthorization("sale.create").AddEndpointFilter(new LicenseGuardFilter(LicensePermission.StartSale));
        app.MapGet("/retail-package-orders", ListAsync).RequireAuthorization("report.view");
        app.MapPost("/retail-package-orders/{id}/close", CloseAsync).RequireAuthorization("sale.create").AddEndpointFilter(new LicenseGuardFilter(LicensePermission.StartSale));
        app.MapPost("/retail-package-orders/{id}/cancel", CancelAsync).RequireAuthorization("sale.create");
        app.MapGet("/retail-package-orders/{id}/delivery-refund", GetDeliveryRefundAsync).RequireAuthorization("report.view");
        app.MapPost("/retail-package-orders/{id}/delivery-refund", DeliveryRefundAsync).RequireAuthorization("sale.create");
        return app;
    }

    /// <summary>
    /// Returns 400 for malformed amounts or payment data and 403 for missing permissions. Any
    /// RetailPackageOrderValidationException from persistence becomes a 400 with its code; other
    /// exceptions propagate. On success it merges the created order with the optional settlement
    /// outcome.
    /// </summary>
    private static async Task<IResult> CreateAsync(
        CreateRetailPackageOrderRequest request,
        HttpContext http,
        RetailPackageOrderService packages,
        IDbConnectionFactory dbFactory,
        SqlDialect dialect,
        FiscalCoordinator fiscal,
        SalesService sales,
        PrintQueueService printQueue,
        SaleLabelService saleLabels,
        IPrinterResolver printerResolver,
        TimeProvider clock,
        Microsoft.Extensions.Logging.ILogger<Program> log,
        CancellationToken ct)
    {
        // All amounts are minor units and must be non-negative, and every quantity must be
        // positive. Comparisons against a null UnitPriceOverride or IkramAmount are false, so
        // absent values pass. The ikram amount must fit inside the line discount: with
        // DiscountAmount 500, IkramAmount 600 is rejected and 500 passes. A null ikram counts as
        // 0.
        if (request.Lines.Count == 0 || request.TotalDiscount < 0 ||
            request.Lines.Any(l => l.Quantity <= 0 || l.DiscountAmount < 0 || l.UnitPriceOverride < 0 ||
                                   l.IkramAmount < 0 || (l.IkramAmount ?? 0) > l.DiscountAmount))
        {
            return Results.BadRequest(new { error = "Paket tutarları veya miktarları geçersiz.", code = "INVALID_PACKAGE_REQUEST" });
        }

        // Only the literal strings CASH and CARD are accepted, compared case-sensitively.
        if (request.DeclaredMethod is not ("CASH" or "CARD"))
        {
            return Results.BadRequest(new { error = "Geçersiz ödeme yöntemi.", code = "INVALID_PAYMENT_METHOD" });
        }
        // A tendered amount is optional, but when present it needs CASH and a value above zero.
        // CARD with 1000 is rejected, and so are CASH with 0 or a negative value. Null always
        // passes.
        if (request.DeclaredTendered is { } tendered && (request.DeclaredMethod != "CASH" || tendered <= 0))
        {
            return Results.BadRequest(new { error = "Müşterinin vereceği tutar yalnız nakit pakette ve sıfırdan büyük girilebilir.", code = "PACKAGE_TENDERED_INVALID" });
        }
        // The payment permission is chosen from the declared method, so a cashier without
        // payment.card cannot create a CARD package even though the order is still open.
        var paymentPermission = request.DeclaredMethod == "CASH" ? "payment.cash" : "payment.card";
        if (!Permissions.Has(http.User, paymentPermission)) return Results.Forbid();
        var scope = AuthenticatedScope.From(http.User);
        // Either an order-level discount or any positive line discount requires discount.apply.
        // Ikram amounts count too, because they are bounded by DiscountAmount.
        if (request.TotalDiscount > 0 || request.Lines.Any(l => l.DiscountAmount > 0))
        {
            if (!Permissions.Has(http.User, "discount.apply")) return Results.Forbid();
        }
        // Price overrides are allowed without product.price.change only when each override matches
        // a defined second sale price. The guard returns the (product, price) pairs that do not
        // match, and any such pair yields 403.
        if (request.Lines.Any(l => l.UnitPriceOverride.HasValue)
            && !Permissions.Has(http.User, "product.price.change"))
        {
            // Fiyat değiştirme yetkisi yoksa yalnız tanımlı ikinci satış fiyatlarına izin verilir.
            using var guardConn = dbFactory.Create();
            // This connection is opened only for the guard query and is disposed at the end of the
            // if block, before persistence starts.
            guardConn.Open();
            var forbiddenSecondPrices = await SecondSalePriceGuard.ExceptSecondPricesAsync(
                guardConn, scope,
                request.Lines.Where(l => l.UnitPriceOverride.HasValue)
                    .Select(l => (l.ProductId, l.UnitPriceOverride!.Value)).ToList(), ct);
            if (forbiddenSecondPrices.Count > 0) return Results.Forbid();
        }
        // Request primitives are converted to domain value types here. A missing VariantId becomes
        // an empty string, and null overrides and ikram stay null rather than zero.
        var command = new CreateRetailPackageOrderCommand(
            scope.TenantId, scope.BranchId, scope.TerminalId, scope.WarehouseId, scope.UserId, request.ShiftId,
            request.DeclaredMethod, new MoneyMinor(request.TotalDiscount), request.Note,
            request.CustomerName, request.CustomerPhone, request.CustomerAddress,
            request.Lines.Select(l => new CreateSaleLine(
                l.ProductId, new QuantityScaled(l.Quantity),
                l.UnitPriceOverride is { } price ? new MoneyMinor(price) : (MoneyMinor?)null,
                new MoneyMinor(l.DiscountAmount), l.SourceBarcode,
                VariantId: l.VariantId ?? "",
                Note: l.Note,
                IkramAmount: l.IkramAmount is { } ikram ? new MoneyMinor(ikram) : (MoneyMinor?)null,
                IkramReason: l.IkramReason)).ToList(),
            request.OrderNote, request.DeclaredTendered);

        // Only validation exceptions are turned into 400 here. The packing slip helper swallows
        // its own failures, and the settle helper handles only validation exceptions.
        try
        {
            var result = await packages.CreateAsync(command, ct);

            // Paket fişi sipariş anında bir kez basılır.
            await TryEnqueuePackingSlipAsync(result.PackageOrderId, scope, dbFactory, dialect, printerResolver, printQueue, clock, log, ct);

            // Null means the order stays Open, either because settlement was not attempted or
            // because it failed validation. A non-null outcome may still have reopened the order
            // when no fiscal document was produced.
            var settle = await TrySettleAtOrderAsync(
                result.PackageOrderId, request.DeclaredMethod, request.DeclaredTendered, scope, http, packages, dbFactory, dialect, fiscal, sales, printQueue, saleLabels, log, ct);

            // The status comes from the settlement when there is one, otherwise from creation.
            // settledNow is true only when a close ran and was not reopened, while
            // terminalFiscalRequested flags the reopened case.
            return Results.Ok(new
            {
                packageOrderId = result.PackageOrderId,
                grandTotal = result.GrandTotal.Minor,
                status = settle?.Status ?? result.Status,
                negativeStockWarning = result.NegativeStockWarning,
                settledNow = settle is not null && !settle.ReopenedForNoFiscal,
                saleId = settle?.SaleId,
                documentNo = settle?.DocumentNo,
                fiscalStatus = settle?.FiscalStatus,
                fiscalReceiptNo = settle?.FiscalReceiptNo,
                settleWarning = settle?.Warning,
                terminalFiscalRequested = settle?.ReopenedForNoFiscal ?? false
            });
        }
        catch (RetailPackageOrderValidationException ex)
        {
            log.LogWarning("Paket servis siparişi reddedildi: {Code}", ex.Code);
            return Results.BadRequest(new { error = ex.Message, code = ex.Code });
        }
    }

    /// <summary>
    /// Dapper maps rows into this by the AS aliases in the packing-slip order query. Amounts are
    /// minor units.
    /// </summary>
    private sealed class PackingSlipOrderRow
    {
        public string Id { get; set; } = "";
        public string DeclaredMethod { get; set; } = "";
        public long? DeclaredTendered { get; set; }
        public long GrandTotal { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerPhone { get; set; }
        public string? DeliveryAddress { get; set; }
        public string? OrderNote { get; set; }
        public string? CashierName { get; set; }
        public string? TerminalName { get; set; }
    }

    /// <summary>
    /// Line shape read from retail_package_order_lines by column alias. Quantity is the scaled
    /// integer later wrapped in QuantityScaled.
    /// </summary>
    private sealed class PackingSlipLineRow
    {
        public string Id { get; set; } = "";
        public string ProductId { get; set; } = "";
        public string? ProductName { get; set; }
        public long Quantity { get; set; }
        public string? Unit { get; set; }
        public long UnitPrice { get; set; }
        public long LineTotal { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// Best-effort packing slip for a newly created package. Every exception except cancellation is
    /// logged and swallowed, so a print problem never fails order creation. The slip is queued only
    /// when all gates pass: the preparation ticket switch, the KURYE_FISI document print setting,
    /// and an explicitly resolved packing printer.
    /// </summary>
    private static async Task TryEnqueuePackingSlipAsync(
        string packageOrderId, AuthenticatedScope scope, IDbConnectionFactory dbFactory, SqlDialect dialect,
        IPrinterResolver printerResolver, PrintQueueService printQueue, TimeProvider clock,
        Microsoft.Extensions.Logging.ILogger log, CancellationToken ct)
    {
        try
        {
            // The ticket is assembled inside the using block so the connection is released before
            // the print queue call.
            PreparationTicketData ticket;
            using (var conn = dbFactory.Create())
            {
                conn.Open();
                // The outer COALESCE defaults to enabled. With no branch_restaurant_settings row
                // the subquery yields NULL, the result is 1, and the switch counts as on. A stored
                // 0 turns it off.
                var preparationTicketOn = await conn.ExecuteScalarAsync<long>(new CommandDefinition($@"
SELECT COALESCE(
         (SELECT {dialect.BoolAsInt("preparation_ticket_enabled")}
            FROM branch_restaurant_settings WHERE branch_id=@BranchId),
         1)", new { scope.BranchId }, cancellationToken: ct)) != 0;
                if (!preparationTicketOn)
                {
                    log.LogDebug("Perakende paket fişi atlandı: hazırlama/adisyon fişi anahtarı kapalı. packageOrderId={Id}", packageOrderId);
                    return;
                }
                // The document setting is a separate gate checked after the branch switch. Both
                // must be on for a slip to print.
                var enabled = await DocumentPrintSettings.IsEnabledAsync(conn, null, scope.TenantId, scope.BranchId, "KURYE_FISI", ct);
                if (!enabled)
                {
                    log.LogDebug("Perakende paket fişi atlandı: Belge Yazdırma'da kurye/paket fişi kapalı. packageOrderId={Id}", packageOrderId);
                    return; // kilitli varsayılan: açık değilse basım YOK
                }
                // The true argument asks for an explicitly assigned PACKING printer. When several
                // candidates exist without a default, resolution fails and the log notes the
                // ambiguity.
                var resolution = await RestaurantOrderEndpoints.ResolvePackingSlipPrinterAsync(conn, printerResolver, scope, true, ct);
                if (!resolution.Found)
                {
                    log.LogDebug("Perakende paket fişi atlandı: açıkça atanmış PACKING yazıcısı yok{Ambiguous}. packageOrderId={Id}",
                        resolution.Ambiguous ? " (birden çok aday, varsayılan yok)" : string.Empty, packageOrderId);
                    return;
                }
                // The read is tenant-scoped. A missing row only skips printing, because the order
                // was already created.
                var order = await conn.QuerySingleOrDefaultAsync<PackingSlipOrderRow>(new CommandDefinition(@"
SELECT rpo.id AS Id, rpo.declared_method AS DeclaredMethod, rpo.declared_tendered_amount AS DeclaredTendered,
       rpo.grand_total AS GrandTotal, rpo.customer_name_snapshot AS CustomerName,
       rpo.customer_phone_snapshot AS CustomerPhone, rpo.delivery_address_snapshot AS DeliveryAddress,
       rpo.order_note AS OrderNote, rpo.cashier_name_snapshot AS CashierName, t.name AS TerminalName
  FROM retail_package_orders rpo
  LEFT JOIN terminals t ON t.id = rpo.terminal_id
 WHERE rpo.id=@Id AND rpo.tenant_id=@TenantId", new { Id = packageOrderId, scope.TenantId }, cancellationToken: ct));
                if (order is null)
                {
                    log.LogDebug("Perakende paket fişi atlandı: paket okunamadı. packageOrderId={Id}", packageOrderId);
                    return;
                }
                // Lines are ordered by line_no so the slip lists items in entry order.
                var lines = (await conn.QueryAsync<PackingSlipLineRow>(new CommandDefinition(@"
SELECT id AS Id, product_id AS ProductId, product_name AS ProductName, quantity AS Quantity, unit AS Unit,
       unit_price AS UnitPrice, line_total AS LineTotal, note AS Note
  FROM retail_package_order_lines WHERE package_order_id=@Id ORDER BY line_no", new { Id = packageOrderId }, cancellationToken: ct))).ToList();
                var printer = resolution.Printer!;
                // The return barcode is included only when the branch's delivery receipt setting
                // enables it; otherwise it is null and no barcode is printed.
                var shortNo = ReturnOrderNumberSearch.RetailShortNo(packageOrderId);
                var returnBarcodeData = await DeliveryReceiptSettings.LoadPackingSlipReturnBarcodeEnabledAsync(conn, null, dialect, scope.BranchId, ct)
                    ? ReturnOrderNumberSearch.RetailSlipCode(packageOrderId) : null;

                var cashierName = order.CashierName;
                var terminalName = order.TerminalName;
                var orderTitleLabel = "Delivery";
                var customerName = order.CustomerName;
                var orderNote = order.OrderNote;
                // The slip shows the enqueue time converted for local display, not a time stored
                // on the order.
                var orderCreatedAt = ReceiptDisplayTime.ToLocal(clock.GetUtcNow());
                var items = lines.Select(l => new PreparationTicketItem(
                        l.Id, l.ProductId, l.ProductName ?? string.Empty, null, new QuantityScaled(l.Quantity), l.Unit ?? string.Empty,
                        l.Note, Array.Empty<string>(), l.UnitPrice, l.LineTotal)).ToList();

                // The package order id fills the SaleId slot and the short number fills the
                // receipt number, which reuses the restaurant preparation ticket format. The
                // collection label is derived from the declared method, tendered amount and grand
                // total.
                ticket = new PreparationTicketData(
                    SaleId: packageOrderId,
                    ReceiptNumber: shortNo,
                    PrinterProfileId: printer.Id, PrinterName: printer.Name,
                    CreatedAt: orderCreatedAt, CashierName: cashierName, TerminalName: terminalName,
                    OrderType: orderTitleLabel, TableName: null!, CustomerName: customerName,
                    SaleNote: orderNote, Items: items,
                    IsReprint: false,
                    DeliveryAddress: order.DeliveryAddress,
                    DeliveryPhone: order.CustomerPhone,
                    GrandTotalMinor: order.GrandTotal,
                    CollectionMethodLabel: RestaurantOrderEndpoints.CollectionMethodLabel(order.DeclaredMethod, order.DeclaredTendered, order.GrandTotal),
                    ReturnBarcode: returnBarcodeData);
            }

            // Queues the job for the creating terminal and user. A failure here is caught below
            // like any other print failure.
            await printQueue.EnqueuePackingSlipAsync(scope.TenantId, scope.BranchId, scope.TerminalId, ticket, scope.UserId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogWarning(ex, "Perakende paket fişi kuyruğa alınamadı (paket oluşturuldu). packageOrderId={Id}", packageOrderId);
        }
    }

    /// Kart ödemesi kapıda siparişin toplamı kadar alınmışsa true. Paket kanalına atanmış cloud mali
    /// cihaz varsa false döner.
    private static async Task<bool> IsCardFullyCollectedAtDoorAsync(
        IDbConnectionFactory dbFactory, SqlDialect dialect, AuthenticatedScope scope, string packageOrderId, CancellationToken ct)
    {
        using var conn = dbFactory.Create();
        conn.Open();
        if (await FiscalSaleFlow.HasCloudDeviceForChannelAsync(conn, null, scope.TenantId, scope.BranchId, "package", ct))
            return false;
        var doorCollection = await CourierDoorCollection.ForRetailPackageAsync(conn, dialect, scope.TenantId, packageOrderId, ct);
        if (doorCollection is not { } collected || collected.Item1 != 0 || collected.Item2 <= 0) return false;
        var orderTotal = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT grand_total FROM retail_package_orders WHERE id=@Id AND tenant_id=@TenantId",
            new { Id = packageOrderId, scope.TenantId }, cancellationToken: ct));
        return collected.Item2 == orderTotal;
    }

    /// <summary>
    /// Returns null whenever the package should stay Open: a LAN-origin request, a policy without
    /// settle-at-order, a CARD order under KEEP_OPEN card mode, a status that is no longer Open, or
    /// a close rejected by validation. Otherwise it returns the close outcome.
    /// </summary>
    private static async Task<RetailPackageCloseOutcome?> TrySettleAtOrderAsync(
        string packageOrderId, string declaredMethod, long? declaredTendered, AuthenticatedScope scope, HttpContext http,
        RetailPackageOrderService packages, IDbConnectionFactory dbFactory, SqlDialect dialect,
        FiscalCoordinator fiscal, SalesService sales, PrintQueueService printQueue, SaleLabelService saleLabels,
        Microsoft.Extensions.Logging.ILogger log, CancellationToken ct)
    {
        // Garson/kurye LAN kaynaklı siparişler sipariş anında kapatılmaz.
        if (http.Items.ContainsKey("WaiterLanOrigin")) return null;
        // Settings are read on a short-lived connection with the package channel, and the
        // connection is disposed before the close flow runs.
        DeliverySettlementSettings settlement;
        using (var settleConn = dbFactory.Create())
        {
            settleConn.Open();
            settlement = await DeliverySettlementPolicy.LoadAsync(settleConn, null, dialect, scope.TenantId, scope.BranchId, ct, "package");
        }

        if (!settlement.SettleAtOrder) return null;
        if (declaredMethod == "CARD" && settlement.EffectiveCardMode == "KEEP_OPEN")
            return null;

        // The status is re-read so an order that is no longer Open is not closed a second time.
        var current = await packages.GetStatusAsync(packageOrderId, scope, ct);
        if (current != "Open") return null;

        // İşaret kapanıştan önce konur; kapanış mali belgesiz yeniden açılırsa veya reddedilirse geri alınır.
        await packages.SetSettledAtOrderAsync(packageOrderId, value: true, scope, ct);
        // A fiscal document is always requested here. A CARD order is treated as collected
        // externally with amount 0, and the tendered amount is forwarded only for CASH.
        try
        {
            var outcome = await RetailPackageCloseFlow.CloseWithFiscalAsync(
                packageOrderId, declaredMethod, scope,
                fiscalNotRequired: false, fiscalNotRequiredReason: null,
                packages, fiscal, sales, printQueue, log, ct,
                saleLabels: saleLabels,
                cardCollectedExternally: declaredMethod == "CARD",
                externalCardAmount: 0L,
                tendered: declaredMethod == "CASH" ? declaredTendered : null);
            // A reopened close leaves the order Open, so the settled-at-order flag is cleared to
            // match. Otherwise a later refund would treat it as settled.
            if (outcome.ReopenedForNoFiscal)
            {
                await packages.SetSettledAtOrderAsync(packageOrderId, value: false, scope, ct);
            }
            return outcome;
        }
        catch (Exception ex) when (ex is RetailPackageOrderValidationException or SaleValidationException)
        {
            await packages.SetSettledAtOrderAsync(packageOrderId, value: false, scope, ct);
            log.LogWarning("Perakende paket sipariş anında kapatılamadı, açık kaldı: {Message} packageOrderId={Id}", ex.Message, packageOrderId);
            return null;
        }
    }

    /// <summary>
    /// Both bounds are required and parsed with invariant culture. A value without an offset is
    /// read as UTC. from must be strictly earlier than to, so equal values return 400.
    /// </summary>
    private static async Task<IResult> ListAsync(
        string? from,
        string? to,
        string? status,
        HttpContext http,
        RetailPackageOrderService packages,
        CancellationToken ct,
        string? courierId = null)
    {
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to)
            || !DateTimeOffset.TryParse(from, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var from_)
            || !DateTimeOffset.TryParse(to, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var to_)
            || from_ >= to_)
        {
            return Results.BadRequest(new { error = "'from' ve 'to' geçerli ISO 8601 tarih-saat olmalı ve from < to olmalıdır.", code = "FILTER_INVALID" });
        }
        // Null passes through as no status filter. Any other value must be one of the four status
        // literals, matched case-sensitively.
        if (status is not (null or "Open" or "ClosedCash" or "ClosedCard" or "Cancelled"))
        {
            return Results.BadRequest(new { error = "'status' geçersiz.", code = "FILTER_INVALID" });
        }

        var scope = AuthenticatedScope.From(http.User);
        // A blank courierId is normalized to null before it reaches the service. The service also
        // reports whether more rows exist beyond this page.
        var (result, hasMore) = await packages.ListAsync(from_, to_, status, scope, ct, string.IsNullOrWhiteSpace(courierId) ? null : courierId);
        return Results.Ok(new { items = result, hasMore });
    }

    /// <summary>
    /// Closes an open package with the given method. A LAN-origin request may instead return
    /// cloudCollectPending without closing when the package channel has a cloud fiscal device.
    /// Validation exceptions from either the package or the sale layer become 400.
    /// </summary>
    private static async Task<IResult> CloseAsync(
        string id,
        CloseRetailPackageOrderRequest request,
        HttpContext http,
        RetailPackageOrderService packages,
        FiscalCoordinator fiscal,
        SalesService sales,
        PrintQueueService printQueue,
        IDbConnectionFactory dbFactory,
        SqlDialect dialect,
        SaleLabelService saleLabels,
        Microsoft.Extensions.Logging.ILogger<Program> log,
        CancellationToken ct)
    {
        // The method and tendered checks match creation: CASH or CARD only, and a tendered amount
        // above zero only for CASH.
        if (request.Method is not ("CASH" or "CARD"))
        {
            return Results.BadRequest(new { error = "Geçersiz ödeme yöntemi.", code = "INVALID_PAYMENT_METHOD" });
        }
        if (request.Tendered is { } tendered && (request.Method != "CASH" || tendered <= 0))
        {
            return Results.BadRequest(new { error = "Müşterinin verdiği tutar yalnız nakit kapanışta ve sıfırdan büyük girilebilir.", code = "PACKAGE_TENDERED_INVALID" });
        }
        var paymentPermission = request.Method == "CASH" ? "payment.cash" : "payment.card";
        if (!Permissions.Has(http.User, paymentPermission)) return Results.Forbid();
        var scope = AuthenticatedScope.From(http.User);

        // Kurye/garson LAN kaynaklı kapatmada, paket kanalına atanmış cloud mali cihaz varsa tahsilat
        // o cihazdan yapılır; sipariş açık bırakılır.
        var courierOrigin = http.Items.ContainsKey("WaiterLanOrigin");
        // hasCloudDevice stays false for non-LAN requests. That value feeds fiscalNotRequired
        // below only together with courierOrigin.
        var hasCloudDevice = false;
        if (courierOrigin)
        {
            using (var cloudConn = dbFactory.Create())
            {
                cloudConn.Open();
                hasCloudDevice = await FiscalSaleFlow.HasCloudDeviceForChannelAsync(cloudConn, null, scope.TenantId, scope.BranchId, "package", ct);
                var collectOnDevice = request.Method == "CARD" || (request.Method == "CASH" && Permissions.Has(http.User, "payment.cash"));
                // The early return reports a null status and leaves the order untouched, so
                // collection happens on the courier device.
                if (hasCloudDevice && collectOnDevice)
                    return Results.Ok(new
                    {
                        packageOrderId = id, status = (string?)null,
                        cloudCollectPending = true,
                        cloudCollectReason = "Bu paket siparişin tahsilatı kurye mali cihazından yapılmalıdır. Sipariş açık bırakıldı; kurye cihazından bu siparişi seçip tahsil edin.",
                    });
            }
        }

        // Kart ödemesi kapıda tam alınmışsa kapanış bu tahsilata bağlanır.
        var paymentAlreadyCollected = !courierOrigin && request.Method == "CARD"
            && await IsCardFullyCollectedAtDoorAsync(dbFactory, dialect, scope, id, ct);
        try
        {
            // Fiscal handling follows the origin. A LAN close without a cloud device is closed
            // without a fiscal document, using the given reason. A non-LAN close always requests
            // one. A LAN close with a cloud device has already returned above.
            var outcome = await RetailPackageCloseFlow.CloseWithFiscalAsync(
                id, request.Method, scope, fiscalNotRequired: courierOrigin && !hasCloudDevice, fiscalNotRequiredReason: "paket kanalında cloud mali cihaz tanımlı değil",
                packages, fiscal, sales, printQueue, log, ct,
                saleLabels: saleLabels, cardCollectedExternally: paymentAlreadyCollected, externalCardAmount: 0L, tendered: request.Tendered);
            return Results.Ok(new
            {
                outcome.PackageOrderId,
                outcome.Status,
                outcome.SaleId,
                outcome.DocumentNo,
                outcome.GrandTotal,
                outcome.FiscalStatus,
                outcome.FiscalReceiptNo,
                outcome.Warning,
                reopened = outcome.ReopenedForNoFiscal,
                printJobId = outcome.PrintJobId,
                printStatus = outcome.PrintStatus
            });
        }
        catch (RetailPackageOrderValidationException ex)
        {
            log.LogWarning("Paket servis kapatma reddedildi: {Code}", ex.Code);
            return Results.BadRequest(new { error = ex.Message, code = ex.Code });
        }
        catch (SaleValidationException ex)
        {
            log.LogWarning("Paket servis kapatma reddedildi (satış): {Code}", ex.Code);
            return Results.BadRequest(new { error = ex.Message, code = ex.Code });
        }
    }

    /// <summary>
    /// Cancellation is delegated entirely to the service. Only its validation exceptions are mapped
    /// to 400, and success always reports Cancelled.
    /// </summary>
    private static async Task<IResult> CancelAsync(string id, HttpContext http, RetailPackageOrderService packages, Microsoft.Extensions.Logging.ILogger<Program> log, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        try
        {
            await packages.CancelAsync(id, scope, ct);
            return Results.Ok(new { packageOrderId = id, status = "Cancelled" });
        }
        catch (RetailPackageOrderValidationException ex)
        {
            log.LogWarning("Paket servis iptali reddedildi: {Code}", ex.Code);
            return Results.BadRequest(new { error = ex.Message, code = ex.Code });
        }
    }

    /// <summary>
    /// Property names match the snake_case columns of the settled-package query so Dapper can bind
    /// them. settled_at_order arrives as 0 or 1 through BoolAsInt.
    /// </summary>
    private sealed record SettledPackageRow(
        string id,
        string status,
        long settled_at_order,
        string? sale_id,
        string? sale_status,
        long sale_total,
        long returned_total,
        string? dispatch_status);

    /// Ortak okuma + doğrulama: yalnız sipariş anında kapanmış ve satışı bağlı paket siparişi teslimat-iadesine dahil.
    private static async Task<SettledPackageRow?> LoadSettledPackageAsync(
        System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, SqlDialect dialect, AuthenticatedScope scope, string id, CancellationToken ct) =>
        await conn.QuerySingleOrDefaultAsync<SettledPackageRow>(new CommandDefinition($@"
SELECT p.id, p.status, {dialect.BoolAsInt("p.settled_at_order")} AS settled_at_order, p.sale_id,
       s.status AS sale_status, COALESCE(s.grand_total, 0) AS sale_total,
       COALESCE((SELECT {dialect.AsLong("SUM(r.total_amount)")} FROM returns r WHERE r.original_sale_id=p.sale_id), 0) AS returned_total,
       (SELECT x.delivery_status FROM courier_dispatches x WHERE x.source_type='RetailPackage' AND x.source_id=p.id
           AND x.delivery_status IN ('Assigned','Out','Delivered','Failed') ORDER BY x.dispatched_at DESC LIMIT 1) AS dispatch_status
  FROM retail_package_orders p
  LEFT JOIN sales s ON s.id = p.sale_id
 WHERE p.id=@Id AND p.tenant_id=@TenantId AND p.branch_id=@BranchId",
            new { Id = id, scope.TenantId, scope.BranchId }, tx, cancellationToken: ct));

    /// <summary>
    /// Returns null when the package qualifies. A missing row gives 404. A package not flagged as
    /// settled at order, not in a closed status, or without a sale gives 400.
    /// </summary>
    private static IResult? ValidateSettledPackage(SettledPackageRow? row)
    {
        if (row is null) return Results.NotFound(new { error = "Paket sipariş bulunamadı.", code = "PACKAGE_ORDER_NOT_FOUND" });
        if (row.settled_at_order != 1 || row.status is not ("ClosedCash" or "ClosedCard") || row.sale_id is null)
        {
            return Results.BadRequest(new { error = "Bu işlem yalnız sipariş anında kapatılmış paket siparişinde yapılabilir.", code = "DELIVERY_NOT_SETTLED_AT_ORDER" });
        }
        return null;
    }

    /// Sipariş anında kapanmış paket satışının iade edilebilir miktarları.
    private static async Task<IResult> GetDeliveryRefundAsync(
        string id,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        ReturnsService returns,
        CancellationToken ct)
    {
        // The scope supplies tenant and branch, so a package from another branch reads as not
        // found.
        var scope = AuthenticatedScope.From(user);
        SettledPackageRow? row;
        using (var conn = factory.Create())
        {
            conn.Open();
            row = await LoadSettledPackageAsync(conn, null, dialect, scope, id, ct);
        }
        if (ValidateSettledPackage(row) is { } invalid) return invalid;
        try
        {
            // The row was validated above, so sale_id is non-null here. Return validation errors
            // are reported as 400.
            var sale = await returns.GetSaleAsync(row!.sale_id!, scope, ct, false);
            return Results.Ok(new
            {
                sale.SaleId, receiptNumber = sale.ReceiptNumber, sale.Status, sale.GrandTotal, sale.ReturnableTotal,
                lines = sale.Lines.Select(l => new
                {
                    l.SaleLineId, l.ProductName, l.Unit, l.SoldQuantity, l.ReturnedQuantity, l.ReturnableQuantity,
                    l.UnitPrice, l.LineTotal
                }),
                canRefund = RestaurantOrderEndpoints.CanRefund(user)
            });
        }
        catch (ReturnValidationException ex)
        {
            return Results.BadRequest(new { error = ex.Message, code = ex.Code });
        }
    }

    /// Sipariş anında kapanmış paket satışının satırlarını iade eder (satır verilmezse iade edilebilir
    /// tüm satırlar stoğa döner); kurye beklentisini günceller, tam iadede teslim edilmemiş gönderiyi sonlandırır.
    private static async Task<IResult> DeliveryRefundAsync(
        string id,
        DeliveryRefundRequest request,
        ClaimsPrincipal user,
        HttpContext http,
        IDbConnectionFactory factory,
        SqlDialect dialect,
        ReturnsService returns,
        CourierDispatchService couriers,
        TimeProvider clock,
        CancellationToken ct)
    {
        if (RestaurantOrderEndpoints.RegisterOnly(http) is { } registerOnly) return registerOnly;
        if (!RestaurantOrderEndpoints.CanRefund(user)) return Results.Json(new { error = "İade için yetkiniz bulunmuyor.", code = "FORBIDDEN" }, statusCode: 403);
        if (!Ulid.IsValid(request.ClientRequestId)) return S("Geçersiz istek kimliği.", "INVALID_CLIENT_REQUEST_ID");
        // The reason is trimmed, and whitespace-only counts as missing. The 200-character limit
        // applies to the trimmed text.
        var reason = string.IsNullOrWhiteSpace(request.Reason) ? null : request.Reason.Trim();
        if (reason is null) return S("İade nedeni zorunludur.", "REFUND_REASON_REQUIRED");
        if (reason.Length > 200) return S("İade nedeni 200 karakteri geçemez.", "INVALID_REASON");
        // Null disposition is allowed and later defaults to restock. Only the exact strings waste
        // and restock are otherwise accepted.
        if (request.Lines is { } refundLines && refundLines.Any(l => l.Disposition is not (null or "waste" or "restock")))
            return S("İade akıbeti geçersiz (waste/restock).", "INVALID_RETURN_DISPOSITION");
        var scope = AuthenticatedScope.From(user);
        SettledPackageRow? row;
        using (var readConn = factory.Create())
        {
            readConn.Open();
            row = await LoadSettledPackageAsync(readConn, null, dialect, scope, id, ct);
        }
        if (ValidateSettledPackage(row) is { } invalid) return invalid;
        if (row!.dispatch_status == "Delivered")
            return Results.Conflict(new { error = "Teslim edilmiş siparişin iadesi İade ekranından (fişten iade) yapılır.", code = "DELIVERY_ALREADY_DELIVERED" });
        var saleId = row.sale_id!;
        IReadOnlyList<ReturnLineCommand> commands;
        // With no lines given, every line with a returnable quantity is returned in full as
        // restock. For example, a line sold 3 with 1 already returned yields a command for 2.
        if (request.Lines is null || request.Lines.Count == 0)
        {
            ReceiptSale sale;
            try { sale = await returns.GetSaleAsync(saleId, scope, ct, false); }
            catch (ReturnValidationException ex) { return S(ex.Message, ex.Code); }
            commands = sale.Lines.Where(l => l.ReturnableQuantity > 0)
                .Select(l => new ReturnLineCommand(l.SaleLineId, l.ReturnableQuantity, Disposition: "restock")).ToArray();
            if (commands.Count == 0)
            {
                // Aynı istek kimliğiyle iade zaten kayıtlıysa tekrar çağrı idempotent sonuç döndürür.
                if (!await RetailReturnExistsAsync(factory, scope, request.ClientRequestId, ct))
                    return S("Bu siparişte iade edilecek ürün kalmadı.", "NOTHING_TO_REFUND");
                // The single-unit command exists only so the call below reaches
                // returns.CreateAsync with the same ClientRequestId. The result's Duplicate flag
                // is then reported back.
                commands = new[] { new ReturnLineCommand(sale.Lines[0].SaleLineId, 1, Disposition: "restock") };
            }
        }
        else
        {
            // Explicit lines are forwarded as given. Quantities are validated by ReturnsService,
            // whose codes are mapped below.
            commands = request.Lines.Select(l => new ReturnLineCommand(l.SaleLineId, l.Quantity, Disposition: l.Disposition ?? "restock")).ToArray();
        }
        ReturnResult result;
        try
        {
            // Only the first role claim is used, and UNKNOWN stands in when none exists.
            var role = user.FindAll("role").Select(c => c.Value).FirstOrDefault() ?? "UNKNOWN";
            result = await returns.CreateAsync(new CreateReturnCommand(
                request.ClientRequestId, saleId, "SALES_LIST", "Paket iade — " + reason, scope, role, commands, true), ct);
        }
        catch (ReturnValidationException ex)
        {
            // Missing receipts or lines map to 404, and a non-returnable sale maps to 409. Every
            // other return code is a 400.
            return ex.Code switch
            {
                "RECEIPT_NOT_FOUND" or "SALE_LINE_NOT_FOUND" => Results.NotFound(new { error = ex.Message, code = ex.Code }),
                "SALE_NOT_RETURNABLE" => Results.Conflict(new { error = ex.Message, code = ex.Code }),
                _ => Results.BadRequest(new { error = ex.Message, code = ex.Code })
            };
        }
        // One timestamp is shared by the expectation update, the dispatch ending and the audit
        // row, so they record the same moment.
        var now = clock.GetUtcNow();
        // The connection is opened once outside the retry callback. Each attempt reuses it with a
        // fresh serializable transaction.
        using var conn = factory.Create();
        conn.Open();
        return await TransactionRetry.ExecuteWithSerializationRetryAsync(async () =>
        {
            using var tx = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
            try
            {
                // İade sonrası güncel satış ve iade toplamı transaction içinde yeniden okunur.
                var fresh = await LoadSettledPackageAsync(conn, tx, dialect, scope, id, ct);
                // Remaining is clamped at zero: sale_total 10000 with returned_total 4000 gives
                // 6000, and returned_total 12000 gives 0.
                var remaining = Math.Max(0, fresh!.sale_total - fresh.returned_total);
                // Full refund is taken from the sale status, not from remaining being zero.
                var fullyRefunded = fresh.sale_status == "Refunded";
                // Kurye beklentisi kalan tutara çekilir; tam iadede teslim edilmemiş gönderi sonlandırılır.
                await couriers.RefreshSourceExpectationAsync(conn, tx, scope, "RetailPackage", id, remaining, null, "ADJUSTMENT", "Paket iade: " + reason, now, ct);
                // The undelivered dispatch is ended only when the sale is fully refunded. A
                // partial refund changes only the expected amount.
                if (fullyRefunded)
                    await couriers.EndUndeliveredSourceDispatchAsync(conn, tx, scope, "RetailPackage", id, reason, now, ct);
                // The audit payload records the return, the sale, the amount, the full-refund
                // flag, the reason and whether the return was a duplicate.
                await CariLedger.InsertAuditAsync(conn, tx, dialect, scope, "retail.package.delivery_refund", "RetailPackageOrder", id, null,
                    new { returnId = result.ReturnId, saleId, total = result.TotalAmount, fullyRefunded, reason, duplicate = result.Duplicate }, now, ct);
                tx.Commit();
                return Results.Ok(new { returnId = result.ReturnId, totalAmount = result.TotalAmount, duplicate = result.Duplicate, warning = result.Warning, fullyRefunded, remainingExpected = remaining });
            }
            catch { TransactionRetry.SafeRollback(tx); throw; }
        }, ct);

        // Shared 400 shape used by this handler's validation branches.
        static IResult S(string message, string code) => Results.BadRequest(new { error = message, code });
    }

    /// <summary>
    /// Counts returns with this client request id across the whole tenant, not only for this
    /// package's sale.
    /// </summary>
    private static async Task<bool> RetailReturnExistsAsync(IDbConnectionFactory factory, AuthenticatedScope scope, string clientRequestId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        return await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COUNT(*) FROM returns WHERE tenant_id=@TenantId AND client_request_id=@Crid",
            new { scope.TenantId, Crid = clientRequestId }, cancellationToken: ct)) > 0;
    }
}
