/*
 * Maps the field-sales HTTP API onto minimal-API handlers for bootstrap and catalog reads, the
 * order lifecycle, offline batch sync, devices, admin settings, routes and visits, collections,
 * returns, price lists and a summary report. Every route sits in one group that runs
 * FieldSalesDeviceFilter and carries a RequireAuthorization policy, and several handlers narrow
 * access further with Permissions.Has checks on the caller. Handlers build an AuthenticatedScope
 * from the user, read branch settings through FieldSalesQueries where a rule depends on them, and
 * hand the work to injected services. A FieldSalesValidationException thrown by a service or by a
 * check here becomes a JSON body with its own code and status, through Guard, RunTransition,
 * FinalizeOrderAsync or the per-item sync envelope.
 */
namespace Drabeno.LocalCore.FieldSales;

using Drabeno.LocalCore.Auth;

/// <summary>
/// Saha Satış endpoint haritalaması. Yetkiler `field_sales.*`; yetkisiz → 403.
/// Doğrulama hataları JSON gövdeli 4xx olarak döner.
/// </summary>
public static class FieldSalesEndpointRouteBuilderExtensions
{
    /// <summary>Envelope: cihaz kimliği (header).</summary>
    public const string DeviceHeader = "X-Field-Device-Id";
    /// <summary>Cihaz görünen adı (opsiyonel).</summary>
    public const string DeviceLabelHeader = "X-Field-Device-Label";
    /// <summary>Cihaz uygulama sürümü (opsiyonel).</summary>
    public const string AppVersionHeader = "X-Field-App-Version";

    /// <summary>
    /// Registers all field-sales routes and returns the same builder it was given, so the call can
    /// be chained in startup code.
    /// </summary>
    public static IEndpointRouteBuilder MapFieldSalesEndpoints(this IEndpointRouteBuilder root)
    {
        // An empty group prefix adds no path segment. The group exists only to attach a single
        // FieldSalesDeviceFilter instance to every endpoint mapped below.
        var g = root.MapGroup("").AddEndpointFilter(new FieldSalesDeviceFilter());

        // ---- Bootstrap & Katalog ----
        g.MapGet("/field-sales/bootstrap", BootstrapAsync).RequireAuthorization("field_sales.order.view");
        // Both customer routes share customer.read. Whether balances appear in the detail view is
        // decided inside GetCustomerAsync, not by this policy.
        g.MapGet("/field-sales/customers", ListCustomersAsync).RequireAuthorization("field_sales.customer.read");
        g.MapGet("/field-sales/customers/{id}", GetCustomerAsync).RequireAuthorization("field_sales.customer.read");
        // The catalog, barcode lookup and pricing snapshot all use price.read. Stock figures are
        // zeroed inside the handlers for callers without stock.read.
        g.MapGet("/field-sales/catalog", ListCatalogAsync).RequireAuthorization("field_sales.price.read");
        g.MapGet("/field-sales/products/resolve-barcode", ResolveBarcodeAsync).RequireAuthorization("field_sales.price.read");
        g.MapGet("/field-sales/pricing", PricingSnapshotAsync).RequireAuthorization("field_sales.price.read");

        // ---- Siparişler ----
        g.MapGet("/field-sales/orders", ListOrdersAsync).RequireAuthorization("field_sales.order.view");
        // Creating and submitting an order both use order.create. Editing needs order.edit, and
        // every store-side transition below needs order.manage.
        g.MapPost("/field-sales/orders", CreateOrderAsync).RequireAuthorization("field_sales.order.create");
        g.MapGet("/field-sales/orders/{id}", GetOrderAsync).RequireAuthorization("field_sales.order.view");
        g.MapPatch("/field-sales/orders/{id}", UpdateOrderAsync).RequireAuthorization("field_sales.order.edit");
        g.MapPost("/field-sales/orders/{id}/submit", SubmitOrderAsync).RequireAuthorization("field_sales.order.create");
        // This policy only requires an authenticated caller. CancelOrderAsync itself demands
        // order.manage or order.cancel and returns a 403 JSON body otherwise.
        g.MapPost("/field-sales/orders/{id}/cancel", CancelOrderAsync).RequireAuthorization();
        // Accept, reject, prepare, ready, hold, resume and finalize all go through order.manage.
        // All except finalize return the order view wrapped by RunTransition.
        g.MapPost("/field-sales/orders/{id}/accept", AcceptOrderAsync).RequireAuthorization("field_sales.order.manage");
        g.MapPost("/field-sales/orders/{id}/reject", RejectOrderAsync).RequireAuthorization("field_sales.order.manage");
        g.MapPost("/field-sales/orders/{id}/prepare", PrepareOrderAsync).RequireAuthorization("field_sales.order.manage");
        g.MapPost("/field-sales/orders/{id}/ready", ReadyOrderAsync).RequireAuthorization("field_sales.order.manage");
        g.MapPost("/field-sales/orders/{id}/hold", HoldOrderAsync).RequireAuthorization("field_sales.order.manage");
        g.MapPost("/field-sales/orders/{id}/resume", ResumeOrderAsync).RequireAuthorization("field_sales.order.manage");
        g.MapPost("/field-sales/orders/{id}/finalize", FinalizeOrderAsync)
            .RequireAuthorization("field_sales.order.manage");

        // ---- Çevrimdışı kuyruk senkronu (toplu) ----
        g.MapPost("/field-sales/sync", SyncAsync).RequireAuthorization("field_sales.order.create");

        // ---- Cihaz ----
        g.MapGet("/field-sales/devices", ListDevicesAsync).RequireAuthorization("field_sales.order.view");
        // Listing every device is admin-only, while the per-user list above also lets an admin
        // pick another user through a query parameter.
        g.MapGet("/field-sales/devices/all", ListAllDevicesAsync).RequireAuthorization("field_sales.admin");
        // The route policy needs only order.view. RevokeDeviceAsync adds the admin requirement
        // when the target is another user's device.
        g.MapPost("/field-sales/devices/{deviceId}/revoke", RevokeDeviceAsync).RequireAuthorization("field_sales.order.view");

        // ---- Yönetici ----
        g.MapGet("/field-sales/settings", GetSettingsAsync).RequireAuthorization("field_sales.admin");
        // Settings are read and written under field_sales.admin. Other handlers still read
        // settings internally regardless of the caller's permissions.
        g.MapPut("/field-sales/settings", SaveSettingsAsync).RequireAuthorization("field_sales.admin");
        // The rep list and the summary report are both gated on order.view_all rather than admin.
        g.MapGet("/field-sales/reps", ListRepsAsync).RequireAuthorization("field_sales.order.view_all");
        // Customer assignments per salesperson are read and replaced under route.manage, the same
        // policy used for route planning.
        g.MapGet("/field-sales/assignments/{userId}", GetAssignmentsAsync).RequireAuthorization("field_sales.route.manage");
        g.MapPut("/field-sales/assignments/{userId}", SetAssignmentsAsync).RequireAuthorization("field_sales.route.manage");

        // ---- Rota / Ziyaret ----
        g.MapGet("/field-sales/routes/today", TodayRouteAsync).RequireAuthorization("field_sales.route.read");
        // Route planning (list, create, delete) needs route.manage, while a salesperson's own
        // daily route and visits need only route.read.
        g.MapGet("/field-sales/routes", ListRoutesAsync).RequireAuthorization("field_sales.route.manage");
        g.MapPost("/field-sales/routes", CreateRouteAsync).RequireAuthorization("field_sales.route.manage");
        g.MapDelete("/field-sales/routes/{id}", DeleteRouteAsync).RequireAuthorization("field_sales.route.manage");
        // Recording and listing visits share route.read. ListVisitsAsync widens to all users only
        // with order.view_all.
        g.MapPost("/field-sales/visits", RecordVisitAsync).RequireAuthorization("field_sales.route.read");
        g.MapGet("/field-sales/visits", ListVisitsAsync).RequireAuthorization("field_sales.route.read");

        // ---- Tahsilat ----
        g.MapPost("/field-sales/collections", CreateCollectionAsync).RequireAuthorization("field_sales.collection.create");
        // Collections are listed under collection.read, but posting one needs order.manage.
        g.MapGet("/field-sales/collections", ListCollectionsAsync).RequireAuthorization("field_sales.collection.read");
        g.MapPost("/field-sales/collections/{id}/post", PostCollectionAsync).RequireAuthorization("field_sales.order.manage");
        // Like order cancel, this only requires authentication. CancelCollectionAsync accepts
        // order.manage or collection.create.
        g.MapPost("/field-sales/collections/{id}/cancel", CancelCollectionAsync).RequireAuthorization();

        // ---- İade ----
        g.MapPost("/field-sales/returns", CreateReturnAsync).RequireAuthorization("field_sales.return.create");
        // Listing returns uses order.view, and processing or rejecting a return uses order.manage.
        g.MapGet("/field-sales/returns", ListReturnsAsync).RequireAuthorization("field_sales.order.view");
        g.MapPost("/field-sales/returns/{id}/process", ProcessReturnAsync).RequireAuthorization("field_sales.order.manage");
        g.MapPost("/field-sales/returns/{id}/reject", RejectReturnAsync).RequireAuthorization("field_sales.order.manage");

        // ---- Fiyat listeleri ----
        g.MapGet("/field-sales/price-lists", ListPriceListsAsync).RequireAuthorization("field_sales.admin");
        // All price-list maintenance routes, including item and customer membership, require
        // field_sales.admin.
        g.MapPost("/field-sales/price-lists", CreatePriceListAsync).RequireAuthorization("field_sales.admin");
        g.MapPut("/field-sales/price-lists/{id}", UpdatePriceListAsync).RequireAuthorization("field_sales.admin");
        g.MapGet("/field-sales/price-lists/{id}/items", GetPriceListItemsAsync).RequireAuthorization("field_sales.admin");
        g.MapPut("/field-sales/price-lists/{id}/items", SetPriceListItemsAsync).RequireAuthorization("field_sales.admin");
        g.MapGet("/field-sales/price-lists/{id}/customers", GetPriceListCustomersAsync).RequireAuthorization("field_sales.admin");
        g.MapPut("/field-sales/price-lists/{id}/customers", SetPriceListCustomersAsync).RequireAuthorization("field_sales.admin");

        // ---- Yönetici raporu ----
        g.MapGet("/field-sales/reports/summary", ReportSummaryAsync).RequireAuthorization("field_sales.order.view_all");

        // Returns root, not the group, so further mappings by the caller are not affected by the
        // device filter.
        return root;
    }

    /// <summary>
    /// The status comes from the exception itself, such as the 403 set by Disabled. The body is
    /// always the { error, code } pair.
    /// </summary>
    private static IResult Handle(FieldSalesValidationException ex) =>
        Results.Json(new { error = ex.Message, code = ex.Code }, statusCode: ex.HttpStatus);

    /// <summary>
    /// Uses the same { error, code } body shape as Handle, so clients parse permission failures and
    /// validation failures the same way.
    /// </summary>
    private static IResult Forbidden(string message, string code) =>
        Results.Json(new { error = message, code }, statusCode: 403);

    /// <summary>Yetki/doğrulama hatalarını JSON gövdeli 4xx'e çevirir.</summary>
    private static async Task<IResult> Guard(Func<Task<IResult>> action)
    {
        // Only FieldSalesValidationException is converted. Any other exception propagates out of
        // the handler to the host pipeline.
        try { return await action(); }
        catch (FieldSalesValidationException ex) { return Handle(ex); }
    }

    /// <summary>Cihaz kimliği: header önce; gövde alanı yedek.</summary>
    private static string? DeviceIdOf(HttpContext http, string? bodyDeviceId = null)
    {
        // A missing header yields an empty StringValues, so ToString gives an empty string.
        // Repeated header values are joined with commas.
        var header = http.Request.Headers[DeviceHeader].ToString();
        // A header that is blank or whitespace counts as absent. The body fallback is returned
        // untrimmed and may be null.
        return !string.IsNullOrWhiteSpace(header) ? header.Trim() : bodyDeviceId;
    }

    /// <summary>
    /// Returns rather than throws the exception, so callers write "throw Disabled()" and the 403
    /// status reaches the client through Guard or the sync envelope.
    /// </summary>
    private static FieldSalesValidationException Disabled() => new(
        "Saha satış bu şubede kapalı. Yöneticinize başvurun.", "FIELD_SALES_DISABLED", 403);

    /// <summary>
    /// Packs the branch discount cap, stock, credit-limit and approval settings, the default
    /// warehouse, and the caller's two override permissions into the policy. CreateAsync and
    /// UpdateAsync receive this policy.
    /// </summary>
    private static FieldSalesOrderService.DiscountPolicy BuildPolicy(HttpContext http, FieldSalesQueries.FieldSalesSettingsView settings) =>
        new(settings.MaxDiscountPercent,
            Permissions.Has(http.User, "field_sales.discount.override"),
            Permissions.Has(http.User, "field_sales.price.override"),
            settings.StockPolicy,
            settings.CreditLimitPolicy,
            settings.RequireStoreApproval,
            settings.DefaultWarehouseId);

    /// <summary>
    /// True when the order discount is positive or any line has a positive ManualDiscount. For
    /// example, an order discount of 0 with line discounts 0 and 150 gives true, and all zeros
    /// gives false.
    /// </summary>
    private static bool HasAnyDiscount(long orderDiscount, IEnumerable<FieldSalesLineRequest> lines) =>
        orderDiscount > 0 || lines.Any(l => l.ManualDiscount > 0);

    private static void EnsureDiscountAllowed(HttpContext http, FieldSalesQueries.FieldSalesSettingsView settings, long orderDiscount, IEnumerable<FieldSalesLineRequest> lines)
    {
        // An undiscounted order skips both checks, so a caller without field_sales.discount can
        // still create or edit plain orders.
        if (!HasAnyDiscount(orderDiscount, lines)) return;
        // The user permission is checked before the branch setting. Both failures use the same
        // code and a 403, differing only in message.
        if (!Permissions.Has(http.User, "field_sales.discount"))
            throw new FieldSalesValidationException("İskonto yetkiniz yok.", "FIELD_SALES_DISCOUNT_FORBIDDEN", 403);
        if (!settings.AllowDiscount)
            throw new FieldSalesValidationException("Saha siparişinde iskonto bu şubede kapalı.", "FIELD_SALES_DISCOUNT_FORBIDDEN", 403);
    }

    /// <summary>
    /// Maps request lines one-to-one onto service inputs and materialises a list, so the lines are
    /// enumerated once here.
    /// </summary>
    private static List<FieldSalesOrderLineInput> ToInputs(IEnumerable<FieldSalesLineRequest> lines) =>
        lines.Select(l => new FieldSalesOrderLineInput(
            ProductId: l.ProductId,
            VariantId: l.VariantId,
            Barcode: l.Barcode,
            Quantity: l.Quantity,
            UnitPriceOverride: l.UnitPriceOverride,
            ManualDiscount: l.ManualDiscount,
            StockSnapshot: l.StockSnapshot,
            StockSnapshotAt: l.StockSnapshotAt,
            Note: l.Note)).ToList();

    /// <summary>
    /// Returns everything a client needs at start-up: user, branch, warehouse, capability flags,
    /// settings and server time. As a side effect it records the calling device.
    /// </summary>
    private static async Task<IResult> BootstrapAsync(HttpContext http, FieldSalesQueries queries, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        var settings = await queries.GetSettingsAsync(scope, ct);
        // Only the header is consulted here. The bootstrap request has no body device id to fall
        // back on.
        var deviceId = DeviceIdOf(http, bodyDeviceId: null);
        // A device id longer than 100 characters is silently not recorded. Bootstrap still
        // succeeds and returns its payload.
        if (!string.IsNullOrWhiteSpace(deviceId) && deviceId.Length <= 100)
        {
            // Optional headers are stored trimmed to fixed lengths: label 100, app version 40,
            // user agent 300. Blank values become null, so a 250-character label is kept as its
            // first 100 characters.
            var label = http.Request.Headers[DeviceLabelHeader].ToString();
            var appVersion = http.Request.Headers[AppVersionHeader].ToString();
            var userAgent = http.Request.Headers.UserAgent.ToString();
            await queries.UpsertDeviceAsync(scope, deviceId,
                string.IsNullOrWhiteSpace(label) ? null : label[..Math.Min(label.Length, 100)],
                PlatformFromUserAgent(userAgent),
                string.IsNullOrWhiteSpace(appVersion) ? null : appVersion[..Math.Min(appVersion.Length, 40)],
                string.IsNullOrWhiteSpace(userAgent) ? null : userAgent[..Math.Min(userAgent.Length, 300)],
                DateTimeOffset.UtcNow, ct);
        }
        // Each flag mirrors one permission. canUseDiscount also requires the branch AllowDiscount
        // setting, matching the two checks in EnsureDiscountAllowed.
        var caps = new
        {
            canCreateOrder = Permissions.Has(http.User, "field_sales.order.create"),
            canEditOwnOrder = Permissions.Has(http.User, "field_sales.order.edit"),
            canCancelOwnOrder = Permissions.Has(http.User, "field_sales.order.cancel"),
            canViewAllOrders = Permissions.Has(http.User, "field_sales.order.view_all"),
            canManageOrders = Permissions.Has(http.User, "field_sales.order.manage"),
            canUseDiscount = Permissions.Has(http.User, "field_sales.discount") && settings.AllowDiscount,
            canOverrideDiscountLimit = Permissions.Has(http.User, "field_sales.discount.override"),
            canOverridePrice = Permissions.Has(http.User, "field_sales.price.override"),
            canViewBalance = Permissions.Has(http.User, "field_sales.customer.balance_read"),
            canViewStock = Permissions.Has(http.User, "field_sales.stock.read"),
            canCreateCollection = Permissions.Has(http.User, "field_sales.collection.create"),
            canViewCollections = Permissions.Has(http.User, "field_sales.collection.read"),
            canCreateReturn = Permissions.Has(http.User, "field_sales.return.create"),
            canViewVisits = Permissions.Has(http.User, "field_sales.route.read"),
            canAdmin = Permissions.Has(http.User, "field_sales.admin")
        };
        // warehouseId prefers the branch DefaultWarehouseId and falls back to the scope's
        // warehouse. serverTime uses the round-trip "O" format in UTC.
        return Results.Ok(new {
            user = new { id = scope.UserId, displayName = http.User.Identity?.Name },
            branchId = scope.BranchId,
            warehouseId = settings.DefaultWarehouseId ?? scope.WarehouseId,
            terminalId = scope.TerminalId,
            capabilities = caps,
            settings,
            serverTime = DateTimeOffset.UtcNow.ToString("O")
        });
    }

    /// <summary>User-Agent'tan kaba platform sınıfı (detay şart değil).</summary>
    private static string? PlatformFromUserAgent(string? ua)
    {
        // Checks run in a fixed order: Android, then iPhone or iPad, then Windows. A user agent
        // mentioning both Android and Windows is classified as android, and anything unmatched
        // becomes "other".
        if (string.IsNullOrWhiteSpace(ua)) return null;
        if (ua.Contains("Android", StringComparison.OrdinalIgnoreCase)) return "android";
        if (ua.Contains("iPhone", StringComparison.OrdinalIgnoreCase) || ua.Contains("iPad", StringComparison.OrdinalIgnoreCase)) return "ios";
        if (ua.Contains("Windows", StringComparison.OrdinalIgnoreCase)) return "windows";
        return "other";
    }

    /// <summary>
    /// Defaults to 100 items from offset 0 when the client sends no paging values.
    /// </summary>
    private static async Task<IResult> ListCustomersAsync(string? search, string? updatedSince, int? limit, int? offset, HttpContext http, FieldSalesQueries queries, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        var settings = await queries.GetSettingsAsync(scope, ct);
        // Restricts to assigned customers only when the branch visibility is "assigned-only"
        // (case-insensitive) and the caller lacks order.view_all.
        var assignedOnly = string.Equals(settings.CustomerVisibility, "assigned-only", StringComparison.OrdinalIgnoreCase)
                           && !Permissions.Has(http.User, "field_sales.order.view_all");
        var items = await queries.ListCustomersAsync(scope, search, updatedSince, assignedOnly, limit ?? 100, offset ?? 0, ct);
        return Results.Ok(new { items });
    }

    private static async Task<IResult> GetCustomerAsync(string id, HttpContext http, FieldSalesQueries queries, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        // Balances are requested from the query only for callers holding customer.balance_read.
        var includeBalances = Permissions.Has(http.User, "field_sales.customer.balance_read");
        var detail = await queries.GetCustomerAsync(scope, id, includeBalances, ct);
        // A null detail becomes a 404 with a field-sales error code rather than an empty 200.
        return detail is null
            ? Results.NotFound(new { error = "Müşteri bulunamadı.", code = "FIELD_SALES_CUSTOMER_NOT_FOUND" })
            : Results.Ok(detail);
    }

    private static async Task<IResult> ListCatalogAsync(string? search, string? updatedSince, int? limit, int? offset, HttpContext http, FieldSalesQueries queries, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(http.User);
        var settings = await queries.GetSettingsAsync(scope, ct);
        // Defaults to 500 items, larger than the customer list. The branch default warehouse is
        // passed positionally after the cancellation token.
        var items = await queries.ListCatalogAsync(scope, search, updatedSince, limit ?? 500, offset ?? 0, ct, settings.DefaultWarehouseId);
        // Without stock.read every item is kept but its Stock is set to 0 through a record copy,
        // rather than the item being omitted.
        if (!Permissions.Has(http.User, "field_sales.stock.read"))
            items = items.Select(i => i with { Stock = 0 }).ToList();
        return Results.Ok(new { items });
    }

    private static async Task<IResult> ResolveBarcodeAsync(string barcode, HttpContext http, FieldSalesQueries queries, CancellationToken ct)
    {
        // A missing or blank barcode is rejected with 400 before any settings or product query
        // runs.
        if (string.IsNullOrWhiteSpace(barcode))
            return Results.BadRequest(new { error = "Barkod gerekli.", code = "FIELD_SALES_BARCODE_REQUIRED" });
        var scope = AuthenticatedScope.From(http.User);
        var settings = await queries.GetSettingsAsync(scope, ct);
        // The barcode is trimmed before lookup, so surrounding spaces from a scanner still match.
        var item = await queries.ResolveBarcodeAsync(scope, barcode.Trim(), ct, settings.DefaultWarehouseId);
        // Stock is zeroed only for a found item, before the null check that picks 404 or 200.
        if (item is not null && !Permissions.Has(http.User, "field_sales.stock.read"))
            item = item with { Stock = 0 };
        return item is null
            ? Results.NotFound(new { error = "Barkod eşleşmedi.", code = "FIELD_SALES_BARCODE_NOT_FOUND" })
            : Results.Ok(item);
    }

    /// <summary>Kullanıcıya uygulanan fiyatlama anlık görüntüsü.</summary>
    private static async Task<IResult> PricingSnapshotAsync(HttpContext http, FieldSalesPricingService pricing, CancellationToken ct)
    {
        // The snapshot is computed by the pricing service for the caller's scope. This handler
        // adds no permission filtering.
        var snapshot = await pricing.GetSnapshotAsync(AuthenticatedScope.From(http.User), ct);
        return Results.Ok(snapshot);
    }

    private static async Task<IResult> ListOrdersAsync(string? status, string? customerId, string? scope, string? updatedSince, int? limit, HttpContext http, FieldSalesOrderService orders, CancellationToken ct)
    {
        var auth = AuthenticatedScope.From(http.User);
        // scope=all is honoured only with order.view_all. Otherwise the list falls back to the
        // caller's own orders without a 403.
        var all = string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase) && Permissions.Has(http.User, "field_sales.order.view_all");
        var items = await orders.ListAsync(auth, new FieldSalesOrderService.ListFilter(status, customerId, all, updatedSince, limit ?? 100), ct);
        return Results.Ok(new { items });
    }

    /// <summary>
    /// Checks run in order: branch enabled, then discount permission, then the service call. Any
    /// validation exception from these becomes a JSON 4xx through Guard.
    /// </summary>
    private static Task<IResult> CreateOrderAsync(CreateFieldSalesOrderRequest request, HttpContext http, FieldSalesOrderService orders, FieldSalesQueries queries, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(http.User);
        var settings = await queries.GetSettingsAsync(scope, ct);
        if (!settings.Enabled) throw Disabled();
        EnsureDiscountAllowed(http, settings, request.OrderDiscount, request.Lines);
        // The device id comes from the header first and request.FieldDeviceId second. The client's
        // Source is passed through unchanged.
        var command = ToCommand(request, DeviceIdOf(http, request.FieldDeviceId), request.Source);
        var result = await orders.CreateAsync(scope, command, BuildPolicy(http, settings), ct);
        // Null warnings become an empty array so clients always get a list. wasAlreadyCreated
        // comes straight from the service result.
        return Results.Ok(new { order = result.Order, wasAlreadyCreated = result.WasAlreadyCreated, warnings = result.Warnings ?? Array.Empty<string>() });
    });

    /// <summary>
    /// Source is a separate parameter so the sync path can default it to "offline" while the online
    /// path passes the client value.
    /// </summary>
    private static CreateFieldSalesOrderCommand ToCommand(CreateFieldSalesOrderRequest r, string? deviceId, string? source) =>
        new(r.OrderId, r.CustomerId, r.RequestedDeliveryDate, r.OrderDiscount, r.CustomerNote, r.InternalNote,
            deviceId, source, r.SubmitImmediately, ToInputs(r.Lines));

    private static async Task<IResult> GetOrderAsync(string id, HttpContext http, FieldSalesOrderService orders, CancellationToken ct)
    {
        // The view_all permission is passed to the service, which decides whether another user's
        // order is visible. A null result becomes a 404.
        var order = await orders.GetAsync(AuthenticatedScope.From(http.User), id, Permissions.Has(http.User, "field_sales.order.view_all"), ct);
        return order is null
            ? Results.NotFound(new { error = "Sipariş bulunamadı.", code = "FIELD_SALES_ORDER_NOT_FOUND" })
            : Results.Ok(order);
    }

    /// <summary>
    /// Applies the same enabled and discount checks as create. The client's ExpectedRevision is
    /// carried into the update command for the service.
    /// </summary>
    private static Task<IResult> UpdateOrderAsync(string id, UpdateFieldSalesOrderRequest request, HttpContext http, FieldSalesOrderService orders, FieldSalesQueries queries, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(http.User);
        var settings = await queries.GetSettingsAsync(scope, ct);
        if (!settings.Enabled) throw Disabled();
        EnsureDiscountAllowed(http, settings, request.OrderDiscount, request.Lines);
        var command = new UpdateFieldSalesOrderCommand(request.ExpectedRevision, request.CustomerId, request.RequestedDeliveryDate,
            request.OrderDiscount, request.CustomerNote, request.InternalNote, ToInputs(request.Lines));
        var updated = await orders.UpdateAsync(scope, id, command, BuildPolicy(http, settings), ct);
        return Results.Ok(new { order = updated });
    });

    /// <summary>
    /// Submitting only checks that the branch is enabled. No discount check runs because the
    /// request carries no lines.
    /// </summary>
    private static Task<IResult> SubmitOrderAsync(string id, HttpContext http, FieldSalesOrderService orders, FieldSalesQueries queries, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(http.User);
        var settings = await queries.GetSettingsAsync(scope, ct);
        if (!settings.Enabled) throw Disabled();
        var submitted = await orders.SubmitAsync(scope, id, ct);
        return Results.Ok(new { order = submitted });
    });

    /// <summary>
    /// Without order.manage or order.cancel it returns 403 immediately without calling the service.
    /// The storeManager flag is forwarded so the service can tell a manager cancel from an
    /// own-order cancel.
    /// </summary>
    private static Task<IResult> CancelOrderAsync(string id, ReasonRequest body, HttpContext http, FieldSalesOrderService orders, CancellationToken ct)
    {
        var storeManager = Permissions.Has(http.User, "field_sales.order.manage");
        if (!storeManager && !Permissions.Has(http.User, "field_sales.order.cancel"))
            return Task.FromResult(Forbidden("Sipariş iptal yetkiniz yok.", "FORBIDDEN"));
        // A missing body or reason yields a null reason after NormalizeReason.
        return RunTransition(() => orders.CancelAsync(AuthenticatedScope.From(http.User), id, NormalizeReason(body?.Reason), storeManager, ct));
    }

    /// <summary>
    /// Trims, turns blank into null and caps at 500 characters. For example, "  late  " becomes
    /// "late", and a 600-character reason keeps its first 500 trimmed characters.
    /// </summary>
    private static string? NormalizeReason(string? reason) =>
        string.IsNullOrWhiteSpace(reason) ? null : reason.Trim()[..Math.Min(reason.Trim().Length, 500)];

    /// <summary>
    /// Each store-side transition delegates to one service method and shares RunTransition's error
    /// handling and { order } response shape.
    /// </summary>
    private static Task<IResult> AcceptOrderAsync(string id, HttpContext http, FieldSalesOrderService orders, CancellationToken ct) =>
        RunTransition(() => orders.AcceptAsync(AuthenticatedScope.From(http.User), id, ct));

    /// <summary>
    /// Reject and hold pass a normalised optional reason, while accept, prepare and ready take
    /// none.
    /// </summary>
    private static Task<IResult> RejectOrderAsync(string id, ReasonRequest body, HttpContext http, FieldSalesOrderService orders, CancellationToken ct) =>
        RunTransition(() => orders.RejectAsync(AuthenticatedScope.From(http.User), id, NormalizeReason(body?.Reason), ct));

    private static Task<IResult> PrepareOrderAsync(string id, HttpContext http, FieldSalesOrderService orders, CancellationToken ct) =>
        RunTransition(() => orders.PrepareAsync(AuthenticatedScope.From(http.User), id, ct));

    private static Task<IResult> ReadyOrderAsync(string id, HttpContext http, FieldSalesOrderService orders, CancellationToken ct) =>
        RunTransition(() => orders.ReadyAsync(AuthenticatedScope.From(http.User), id, ct));

    private static Task<IResult> HoldOrderAsync(string id, ReasonRequest body, HttpContext http, FieldSalesOrderService orders, CancellationToken ct) =>
        RunTransition(() => orders.HoldAsync(AuthenticatedScope.From(http.User), id, NormalizeReason(body?.Reason), ct));

    private static Task<IResult> ResumeOrderAsync(string id, HttpContext http, FieldSalesOrderService orders, CancellationToken ct) =>
        RunTransition(() => orders.AcceptAsync(AuthenticatedScope.From(http.User), id, ct));

    /// <summary>
    /// Works like Guard but fixes the result shape to { order }. Only FieldSalesValidationException
    /// is turned into a JSON error.
    /// </summary>
    private static async Task<IResult> RunTransition(Func<Task<FieldSalesOrderView>> action)
    {
        try
        {
            var order = await action();
            return Results.Ok(new { order });
        }
        catch (FieldSalesValidationException ex) { return Handle(ex); }
    }

    /// <summary>
    /// Hazır siparişi gerçek satışa çevirir ve mali fişi işler. Yalnız FiscalCompleted/NotRequired
    /// tamamlanmış sayılır; fiş kesilmediyse ve kartla tahsilat yoksa sipariş serbest bırakılır.
    /// </summary>
    private static async Task<IResult> FinalizeOrderAsync(
        string id, FinalizeRequest request, HttpContext http,
        FieldSalesConversionService conversion, Drabeno.LocalCore.Fiscal.FiscalCoordinator fiscal,
        Drabeno.LocalCore.Sales.SalesService sales, ILogger<Program> log, CancellationToken ct)
    {
        // Finalize runs conversion, the fiscal receipt, sale closing and, when no receipt came
        // out, compensation that may free the order for another attempt.
        var scope = AuthenticatedScope.From(http.User);
        // A missing body or method defaults the payment method to "CASH".
        var method = request?.Method ?? "CASH";
        try
        {
            // 1) siparişi gerçek satışa çevir.
            var conv = await conversion.ConvertAsync(scope, id, method, ct);

            // 2) mali fiş.
            var outcome = await fiscal.ProcessSaleAsync(conv.SaleId, ct);
            // Only the FiscalCompleted and NotRequired statuses count as success. Every other
            // status leaves completed false and may trigger the release or auto-void paths below.
            var completed = outcome.FiscalStatus is "FiscalCompleted" or "NotRequired";

            // 3) satış, fiş sonucuna göre kapatılır.
            await Drabeno.LocalCore.Fiscal.FiscalSaleFlow.FinalizeIfFiscalSucceededAsync(sales, log, conv.SaleId, outcome.FiscalStatus, ct);

            // Fiş kesinlikle kesilmediyse ve kartla tahsilat yapılmadıysa satış bırakılır,
            // sipariş yeniden denenebilir kalır.
            var releasedForNoFiscal = false;
            // The compensation calls use CancellationToken.None, so a client disconnect after the
            // sale exists cannot interrupt a card check, release or void halfway.
            var noneSafe = System.Threading.CancellationToken.None;
            // First path: not completed, and the helper reports the receipt was certainly not
            // issued.
            if (!completed && Drabeno.LocalCore.Fiscal.FiscalSaleFlow.ReceiptCertainlyNotIssued(outcome))
            {
                // A sale with an externally collected card payment is never released on this path,
                // so that money stays tied to the sale.
                var cardCollected = await sales.HasExternallyCollectedCardAsync(conv.SaleId, noneSafe);
                if (!cardCollected)
                {
                    // releasedForNoFiscal reflects the service's answer. False leaves the sale and
                    // order as they are, and the auto-void path below may still run.
                    releasedForNoFiscal = await conversion.ReleaseAbandonedSaleAsync(scope, id, conv.SaleId, noneSafe);
                    if (releasedForNoFiscal)
                    {
                        log.LogWarning("Mali fiş kesilmedi (kesin red): saha satış intent'i atıldı, sipariş serbest bırakıldı. orderId={OrderId} saleId={SaleId}", id, conv.SaleId);
                    }
                }
            }

            // Aksi hâlde fişsiz satış otomatik iptale uygunsa iptal edilir ve sipariş serbest bırakılır.
            if (!completed && !releasedForNoFiscal
                && Drabeno.LocalCore.Fiscal.FiscalSaleFlow.ShouldAutoVoid(
                    outcome, await sales.HasExternallyCollectedCardAsync(conv.SaleId, noneSafe)))
            {
                // Second path, reached only when the first did not release. Short-circuiting means
                // the card check inside the condition runs only when completed is false and
                // nothing was released.
                var autoStatus = await Drabeno.LocalCore.Fiscal.FiscalSaleFlow
                    .AutoVoidUnfiscalizedSaleAsync(sales, fiscal, scope, conv.SaleId, deferUntilFiscal: false,
                        reason: "saha satış: mali fiş kesilmedi", log: log, ct: noneSafe);
                // Only an "AutoVoided" result frees the order. Any other status keeps the order
                // bound to the sale.
                if (autoStatus == "AutoVoided")
                {
                    releasedForNoFiscal = await conversion.ReleaseAbandonedSaleAsync(scope, id, conv.SaleId, noneSafe);
                }
            }

            try
            {
                // The fiscal outcome is recorded only for an order still bound to its sale. Unlike
                // the compensation steps, this call uses the request token.
                if (!releasedForNoFiscal)
                {
                    await conversion.MarkFiscalOutcomeAsync(scope, id, outcome.FiscalStatus, completed, ct);
                }
            }
            catch (Exception ex)
            {
                // Mali sonuç işaretlenemedi: satış etkilenmez.
                log.LogError(ex, "Saha satış mali sonucu işaretlenemedi; satış ETKİLENMEDİ. orderId={OrderId} saleId={SaleId}", id, conv.SaleId);
            }

            // completed is the field clients should treat as success. releasedForNoFiscal tells
            // them the order can be finalized again.
            return Results.Ok(new
            {
                orderId = id,
                saleId = conv.SaleId,
                documentNo = conv.DocumentNo,
                grandTotal = conv.GrandTotal,
                fiscalStatus = outcome.FiscalStatus,
                receiptNo = outcome.ReceiptNo,
                deviceUnreachable = outcome.DeviceUnreachable,
                userMessage = outcome.UserMessage,
                completed,                               // asıl başarı göstergesi
                releasedForNoFiscal,                     // fiş kesilmedi → sipariş serbest bırakıldı
                wasAlreadyConverted = conv.WasAlreadyConverted
            });
        }
        catch (FieldSalesValidationException ex) { return Handle(ex); }
        catch (Drabeno.LocalCore.Sales.SaleValidationException ex)
        {
            // Satış doğrulaması reddetti.
            log.LogWarning("Saha satış finalize reddedildi (satış): {Code}", ex.Code);
            // Sale-level validation failures are always returned as 400 regardless of any status
            // on the exception. Other exception types propagate.
            return Results.Json(new { error = ex.Message, code = ex.Code }, statusCode: 400);
        }
    }

    /// <summary>Çevrimdışı kuyruğun toplu senkronu: sonuçlar öğe bazlı döner.</summary>
    private static async Task<IResult> SyncAsync(SyncBatchRequest request, HttpContext http, FieldSalesOrderService orders, FieldSalesQueries queries, FieldSalesCollectionService collections, FieldSalesReturnService returns, ILogger<Program> log, CancellationToken ct)
    {
        // Settings and the discount policy are read once and shared by every item in the batch, so
        // all items see the same branch configuration.
        var scope = AuthenticatedScope.From(http.User);
        var settings = await queries.GetSettingsAsync(scope, ct);
        var policy = BuildPolicy(http, settings);
        // The header device id applies to the whole batch. Each item falls back to its own body
        // device id only when the header is absent.
        var deviceId = DeviceIdOf(http, bodyDeviceId: null);

        // Her öğe kendi güvenlik zarfında işlenir; bir öğenin hatası tüm batch'i düşürmez.
        var results = new List<object>(request.Orders?.Count ?? 0);
        // A null list is treated as empty. Items are awaited one after another, so they are
        // applied in the order the client queued them.
        foreach (var r in request.Orders ?? [])
        {
            results.Add(await ProcessQueueItemAsync(r.OrderId, async () =>
            {
                // The discount check runs inside the envelope, so a discount refusal marks only
                // this order as not applied.
                EnsureDiscountAllowed(http, settings, r.OrderDiscount, r.Lines);
                // Queued orders default their source to "offline" when the client sends none.
                var command = ToCommand(r, deviceId ?? r.FieldDeviceId, r.Source ?? "offline");
                var created = await orders.CreateAsync(scope, command, policy, ct);
                return (object)new
                {
                    // The same order id is returned as both id and orderId so clients can read
                    // either key, as in the collection and return results.
                    id = created.Order.Id,
                    orderId = created.Order.Id,
                    status = created.Order.Status,
                    wasAlreadyCreated = created.WasAlreadyCreated,
                    applied = true,
                    requiresAttention = false,
                    warnings = created.Warnings ?? Array.Empty<string>()
                };
            }));
        }

        // Tahsilat kuyruğu — siparişlerle aynı öğe bazlı zarf.
        var collectionResults = new List<object>();
        foreach (var c in request.Collections ?? [])
        {
            collectionResults.Add(await ProcessQueueItemAsync(c.Id, async () =>
            {
                // The sync route's policy only requires order.create, so collection permission is
                // checked per item and a refusal fails just that item.
                if (!Permissions.Has(http.User, "field_sales.collection.create"))
                    throw new FieldSalesValidationException("Tahsilat yetkiniz yok.", "FORBIDDEN", 403);
                var (created, wasExisting) = await collections.CreateAsync(scope, ToCollectionCommand(c, deviceId), ct);
                return (object)new
                {
                    id = created.Id,
                    orderId = (string?)null,
                    status = created.Status,
                    wasAlreadyCreated = wasExisting,
                    applied = true,
                    requiresAttention = false
                };
            }));
        }

        // İade kuyruğu — aynı öğe bazlı zarf.
        var returnResults = new List<object>();
        foreach (var rr in request.Returns ?? [])
        {
            returnResults.Add(await ProcessQueueItemAsync(rr.Id, async () =>
            {
                // Return permission is likewise checked per item, giving a 403-coded result entry
                // instead of rejecting the batch.
                if (!Permissions.Has(http.User, "field_sales.return.create"))
                    throw new FieldSalesValidationException("İade talebi yetkiniz yok.", "FORBIDDEN", 403);
                var (created, wasExisting) = await returns.CreateAsync(scope, ToReturnCommand(rr, deviceId), ct);
                return (object)new
                {
                    id = created.Id,
                    orderId = (string?)null,
                    status = created.Status,
                    wasAlreadyCreated = wasExisting,
                    applied = true,
                    requiresAttention = false
                };
            }));
        }

        // The three result lists follow the order of the request's orders, collections and
        // returns.
        return Results.Ok(new { results, collections = collectionResults, returns = returnResults });

        // Beklenmeyen hatalar da tüm batch'i düşürmez — etkilenen öğe açık hata döner, batch tamamlanır.
        async Task<object> ProcessQueueItemAsync(string id, Func<Task<object>> work)
        {
            // Disabled-branch and offline-disabled checks run per item, so a batch of three orders
            // with offline orders off yields three entries with applied false and
            // FIELD_SALES_OFFLINE_DISABLED.
            try
            {
                // Şube kapalıysa öğe doğrulama hatasıyla döner.
                if (!settings.Enabled) throw Disabled();
                // Çevrimdışı kayıt kapalıysa kuyruktaki öğeler reddedilir.
                if (!settings.AllowOfflineOrders)
                    throw new FieldSalesValidationException("Çevrimdışı kayıt bu şubede kapalı; bağlantı varken yeniden girin.", "FIELD_SALES_OFFLINE_DISABLED", 403);
                // Validation failures come back with requiresAttention false, signalling that
                // retrying the same item will not help.
                return await work();
            }
            catch (FieldSalesValidationException ex) { return new { id, orderId = id, applied = false, requiresAttention = false, error = ex.Code, message = ex.Message }; }
            catch (Drabeno.LocalCore.Sales.SaleValidationException ex) { return new { id, orderId = id, applied = false, requiresAttention = false, error = ex.Code, message = ex.Message }; }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // OperationCanceledException is excluded by the filter, so a cancelled request
                // aborts the whole batch rather than producing per-item errors.
                log.LogError(ex, "Saha satış senkron öğesi işlenemedi. id={Id}", id);
                // Unexpected errors are logged and marked requiresAttention true with a fixed
                // server-error code, leaving the item to be retried by the client.
                return new { id, orderId = id, applied = false, requiresAttention = true, error = "FIELD_SALES_SERVER_ERROR", message = "Sunucu hatası; yeniden denenecek." };
            }
        }
    }

    /// <summary>
    /// A non-admin asking for another user's devices silently gets their own list instead of a 403.
    /// </summary>
    private static async Task<IResult> ListDevicesAsync(string? userId, HttpContext http, FieldSalesQueries queries, CancellationToken ct)
    {
        var auth = AuthenticatedScope.From(http.User);
        // Yönetici olmayan yalnız kendi cihazlarını görür.
        var targetUser = string.IsNullOrWhiteSpace(userId) || userId == auth.UserId
            ? auth.UserId
            : (Permissions.Has(http.User, "field_sales.admin") ? userId : auth.UserId);
        // The resolved target user, never a raw unchecked id from a non-admin, is what reaches the
        // query.
        var items = await queries.ListDevicesAsync(auth, targetUser, ct);
        return Results.Ok(new { items });
    }

    /// <summary>
    /// Scope and filtering for the all-devices list are left to the admin service.
    /// </summary>
    private static async Task<IResult> ListAllDevicesAsync(HttpContext http, FieldSalesAdminService admin, CancellationToken ct)
    {
        var items = await admin.ListAllDevicesAsync(AuthenticatedScope.From(http.User), ct);
        return Results.Ok(new { items });
    }

    /// <summary>
    /// Cihazı iptal eder. Başka kullanıcının cihazı için `field_sales.admin` gerekir.
    /// </summary>
    private static async Task<IResult> RevokeDeviceAsync(string deviceId, string? userId, HttpContext http, FieldSalesQueries queries, CancellationToken ct)
    {
        var auth = AuthenticatedScope.From(http.User);
        // targetUser becomes null only when a non-admin names another user, which produces the 403
        // below.
        var targetUser = string.IsNullOrWhiteSpace(userId) || userId == auth.UserId
            ? auth.UserId
            : (Permissions.Has(http.User, "field_sales.admin") ? userId : null);
        if (targetUser is null)
            return Forbidden("Başka kullanıcının cihazını iptal için yönetici yetkisi gerekir.", "FIELD_SALES_ADMIN_REQUIRED");
        // A false result becomes 404, covering both an unknown device and one already revoked.
        var revoked = await queries.RevokeDeviceAsync(auth, targetUser, deviceId, DateTimeOffset.UtcNow, ct);
        return revoked
            ? Results.Ok(new { revoked = true })
            : Results.NotFound(new { error = "Cihaz bulunamadı veya zaten iptal.", code = "FIELD_SALES_DEVICE_NOT_FOUND" });
    }

    /// <summary>
    /// Returns the stored settings view as-is, including the branch flags other handlers enforce.
    /// </summary>
    private static async Task<IResult> GetSettingsAsync(HttpContext http, FieldSalesQueries queries, CancellationToken ct) =>
        Results.Ok(await queries.GetSettingsAsync(AuthenticatedScope.From(http.User), ct));

    /// <summary>
    /// The tenth constructor argument is always the literal "LOCK_ORDER_PRICE", not a value from
    /// the request.
    /// </summary>
    private static Task<IResult> SaveSettingsAsync(FieldSalesSettingsRequest r, HttpContext http, FieldSalesAdminService admin, FieldSalesQueries queries, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(http.User);
        var settings = new FieldSalesQueries.FieldSalesSettingsView(
            r.Enabled, r.DefaultWarehouseId, r.AllowOfflineOrders, r.OfflineCacheDays,
            r.AllowDiscount, r.MaxDiscountPercent, r.CustomerVisibility, r.CreditLimitPolicy,
            r.StockPolicy, "LOCK_ORDER_PRICE", r.RequireStoreApproval);
        await admin.SaveSettingsAsync(scope, settings, ct);
        // Settings are read back after saving, so the response shows what was actually persisted.
        return Results.Ok(await queries.GetSettingsAsync(scope, ct));
    });

    /// <summary>
    /// Rep listing is delegated to the admin service under the caller's scope.
    /// </summary>
    private static async Task<IResult> ListRepsAsync(HttpContext http, FieldSalesAdminService admin, CancellationToken ct) =>
        Results.Ok(new { items = await admin.ListRepsAsync(AuthenticatedScope.From(http.User), ct) });

    /// <summary>
    /// Returns the assigned ids under the key "ids", the same shape used for price-list customer
    /// membership.
    /// </summary>
    private static async Task<IResult> GetAssignmentsAsync(string userId, HttpContext http, FieldSalesAdminService admin, CancellationToken ct) =>
        Results.Ok(new { ids = await admin.GetAssignmentsAsync(AuthenticatedScope.From(http.User), userId, ct) });

    /// <summary>
    /// A null id list is sent as empty, and the response re-reads the assignments after the set.
    /// </summary>
    private static Task<IResult> SetAssignmentsAsync(string userId, FieldSalesIdListRequest r, HttpContext http, FieldSalesAdminService admin, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(http.User);
        await admin.SetAssignmentsAsync(scope, userId, r.Ids ?? [], ct);
        return Results.Ok(new { ids = await admin.GetAssignmentsAsync(scope, userId, ct) });
    });

    /// <summary>
    /// The optional date string is passed through unparsed, and the route service interprets it.
    /// </summary>
    private static Task<IResult> TodayRouteAsync(string? date, HttpContext http, FieldSalesRouteService routes, CancellationToken ct) => Guard(async () =>
    {
        var today = await routes.GetTodayRouteAsync(AuthenticatedScope.From(http.User), date, ct);
        return Results.Ok(today);
    });

    /// <summary>
    /// from and to are forwarded as raw strings. Any validation error from the service becomes a
    /// JSON 4xx through Guard.
    /// </summary>
    private static Task<IResult> ListRoutesAsync(string? from, string? to, HttpContext http, FieldSalesRouteService routes, CancellationToken ct) => Guard(async () =>
    {
        var items = await routes.ListRoutesAsync(AuthenticatedScope.From(http.User), from, to, ct);
        return Results.Ok(new { items });
    });

    /// <summary>
    /// Null CustomerIds become an empty list. The salesperson comes from the request body, not the
    /// caller.
    /// </summary>
    private static Task<IResult> CreateRouteAsync(CreateRouteRequest request, HttpContext http, FieldSalesRouteService routes, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(http.User);
        var id = await routes.CreateRouteAsync(scope, request.SalespersonUserId,
            new FieldSalesRouteService.CreateRouteCommand(request.RouteDate, request.Name, request.CustomerIds ?? []), ct);
        return Results.Ok(new { id });
    });

    /// <summary>
    /// A successful delete returns { deleted: true }. Failures surface only as validation errors
    /// through Guard.
    /// </summary>
    private static Task<IResult> DeleteRouteAsync(string id, HttpContext http, FieldSalesRouteService routes, CancellationToken ct) => Guard(async () =>
    {
        await routes.DeleteRouteAsync(AuthenticatedScope.From(http.User), id, ct);
        return Results.Ok(new { deleted = true });
    });

    /// <summary>
    /// Visits are refused when the branch is disabled. The device id follows the usual order:
    /// header first, then request.DeviceId.
    /// </summary>
    private static Task<IResult> RecordVisitAsync(RecordVisitRequest request, HttpContext http, FieldSalesRouteService routes, FieldSalesQueries queries, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(http.User);
        var settings = await queries.GetSettingsAsync(scope, ct);
        if (!settings.Enabled) throw Disabled();
        var id = await routes.RecordVisitAsync(scope, new FieldSalesRouteService.RecordVisitCommand(
            request.CustomerId, request.Outcome, request.NoOrderReason, request.OrderId, DeviceIdOf(http, request.DeviceId), request.Note), ct);
        return Results.Ok(new { id });
    });

    /// <summary>
    /// The same scope=all rule as orders applies. Without view_all the caller sees only their own
    /// visits.
    /// </summary>
    private static async Task<IResult> ListVisitsAsync(string? from, string? to, string? scope, HttpContext http, FieldSalesRouteService routes, CancellationToken ct)
    {
        var auth = AuthenticatedScope.From(http.User);
        var all = string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase) && Permissions.Has(http.User, "field_sales.order.view_all");
        var items = await routes.ListVisitsAsync(auth, from, to, all, ct);
        return Results.Ok(new { items });
    }

    /// <summary>
    /// A supplied device id wins over the body's DeviceId. The amount in kuruş and the collected-at
    /// time are passed through unchanged.
    /// </summary>
    private static FieldSalesCollectionService.CreateCollectionCommand ToCollectionCommand(CreateFieldSalesCollectionRequest r, string? deviceId) =>
        new(r.Id, r.CustomerId, r.AmountKurus, r.Method, r.Note, deviceId ?? r.DeviceId, r.CollectedAt);

    private static Task<IResult> CreateCollectionAsync(CreateFieldSalesCollectionRequest r, HttpContext http, FieldSalesCollectionService collections, FieldSalesQueries queries, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(http.User);
        var settings = await queries.GetSettingsAsync(scope, ct);
        if (!settings.Enabled) throw Disabled();
        // The header device id is looked up here and the body DeviceId is used in
        // ToCollectionCommand only when the header is absent.
        var (created, wasExisting) = await collections.CreateAsync(scope, ToCollectionCommand(r, DeviceIdOf(http, null)), ct);
        return Results.Ok(new { collection = created, wasAlreadyCreated = wasExisting });
    });

    private static Task<IResult> ListCollectionsAsync(string? status, string? customerId, string? from, string? to, string? scope, HttpContext http, FieldSalesCollectionService collections, CancellationToken ct) => Guard(async () =>
    {
        // Unlike orders and visits, scope=all here is honoured with either order.view_all or
        // order.manage.
        var all = string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase)
            && (Permissions.Has(http.User, "field_sales.order.view_all") || Permissions.Has(http.User, "field_sales.order.manage"));
        var items = await collections.ListAsync(AuthenticatedScope.From(http.User), all, status, customerId, from, to, ct);
        return Results.Ok(new { items });
    });

    /// <summary>
    /// Posting is gated by the route's order.manage policy. The handler adds no further check.
    /// </summary>
    private static Task<IResult> PostCollectionAsync(string id, HttpContext http, FieldSalesCollectionService collections, CancellationToken ct) => Guard(async () =>
    {
        var posted = await collections.PostAsync(AuthenticatedScope.From(http.User), id, ct);
        return Results.Ok(new { collection = posted });
    });

    /// <summary>
    /// A caller with neither order.manage nor collection.create gets 403 before Guard runs.
    /// storeManager is forwarded so the service can apply manager-only rules.
    /// </summary>
    private static Task<IResult> CancelCollectionAsync(string id, ReasonRequest body, HttpContext http, FieldSalesCollectionService collections, CancellationToken ct)
    {
        var storeManager = Permissions.Has(http.User, "field_sales.order.manage");
        if (!storeManager && !Permissions.Has(http.User, "field_sales.collection.create"))
            return Task.FromResult(Forbidden("Tahsilat iptal yetkiniz yok.", "FORBIDDEN"));
        return Guard(async () =>
        {
            var cancelled = await collections.CancelAsync(AuthenticatedScope.From(http.User), id, NormalizeReason(body?.Reason), storeManager, ct);
            return Results.Ok(new { collection = cancelled });
        });
    }

    /// <summary>
    /// Reason, note and each line reason are all passed through NormalizeReason, so they are
    /// trimmed, blank becomes null, and each is capped at 500 characters. Null Lines become an
    /// empty list.
    /// </summary>
    private static FieldSalesReturnService.CreateReturnCommand ToReturnCommand(CreateFieldSalesReturnRequest r, string? deviceId) =>
        new(r.Id, r.CustomerId, r.OrderRef, NormalizeReason(r.Reason), NormalizeReason(r.Note), deviceId ?? r.DeviceId,
            (r.Lines ?? []).Select(l => new FieldSalesReturnService.ReturnLineInput(l.ProductId, l.Quantity, NormalizeReason(l.Reason))).ToList());

    private static Task<IResult> CreateReturnAsync(CreateFieldSalesReturnRequest r, HttpContext http, FieldSalesReturnService returns, FieldSalesQueries queries, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(http.User);
        var settings = await queries.GetSettingsAsync(scope, ct);
        if (!settings.Enabled) throw Disabled();
        var (created, wasExisting) = await returns.CreateAsync(scope, ToReturnCommand(r, DeviceIdOf(http, null)), ct);
        // @return escapes the C# keyword, so the JSON property name is "return".
        return Results.Ok(new { @return = created, wasAlreadyCreated = wasExisting });
    });

    /// <summary>
    /// Applies the same widened scope=all rule as collections: order.view_all or order.manage.
    /// </summary>
    private static Task<IResult> ListReturnsAsync(string? status, string? scope, HttpContext http, FieldSalesReturnService returns, CancellationToken ct) => Guard(async () =>
    {
        var all = string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase)
            && (Permissions.Has(http.User, "field_sales.order.view_all") || Permissions.Has(http.User, "field_sales.order.manage"));
        var items = await returns.ListAsync(AuthenticatedScope.From(http.User), all, status, ct);
        return Results.Ok(new { items });
    });

    /// <summary>
    /// A missing body passes a null DocumentRef to the service.
    /// </summary>
    private static Task<IResult> ProcessReturnAsync(string id, ProcessFieldSalesReturnRequest body, HttpContext http, FieldSalesReturnService returns, CancellationToken ct) => Guard(async () =>
    {
        var processed = await returns.ProcessAsync(AuthenticatedScope.From(http.User), id, body?.DocumentRef, ct);
        return Results.Ok(new { @return = processed });
    });

    private static Task<IResult> RejectReturnAsync(string id, ReasonRequest body, HttpContext http, FieldSalesReturnService returns, CancellationToken ct) => Guard(async () =>
    {
        var rejected = await returns.RejectAsync(AuthenticatedScope.From(http.User), id, NormalizeReason(body?.Reason), ct);
        return Results.Ok(new { @return = rejected });
    });

    /// <summary>
    /// Lists all price lists visible in the caller's scope without paging.
    /// </summary>
    private static async Task<IResult> ListPriceListsAsync(HttpContext http, FieldSalesPricingService pricing, CancellationToken ct)
    {
        var items = await pricing.ListAsync(AuthenticatedScope.From(http.User), ct);
        return Results.Ok(new { items });
    }

    /// <summary>
    /// A null id tells SaveListAsync to create a new list, while the update route below passes the
    /// route id.
    /// </summary>
    private static Task<IResult> CreatePriceListAsync(FieldSalesPriceListRequest r, HttpContext http, FieldSalesPricingService pricing, CancellationToken ct) => Guard(async () =>
    {
        var list = await pricing.SaveListAsync(AuthenticatedScope.From(http.User), null, r.Name, r.IsActive, ct);
        return Results.Ok(list);
    });

    private static Task<IResult> UpdatePriceListAsync(string id, FieldSalesPriceListRequest r, HttpContext http, FieldSalesPricingService pricing, CancellationToken ct) => Guard(async () =>
    {
        var list = await pricing.SaveListAsync(AuthenticatedScope.From(http.User), id, r.Name, r.IsActive, ct);
        return Results.Ok(list);
    });

    /// <summary>
    /// Returns the list's items under "items", the same shape SetPriceListItemsAsync responds with.
    /// </summary>
    private static Task<IResult> GetPriceListItemsAsync(string id, HttpContext http, FieldSalesPricingService pricing, CancellationToken ct) => Guard(async () =>
    {
        var items = await pricing.GetItemsAsync(AuthenticatedScope.From(http.User), id, ct);
        return Results.Ok(new { items });
    });

    /// <summary>
    /// Null items are sent as empty, and the response re-reads the stored items after the set.
    /// </summary>
    private static Task<IResult> SetPriceListItemsAsync(string id, FieldSalesPriceListItemsRequest r, HttpContext http, FieldSalesPricingService pricing, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(http.User);
        await pricing.SetItemsAsync(scope, id, r.Items ?? [], ct);
        return Results.Ok(new { items = await pricing.GetItemsAsync(scope, id, ct) });
    });

    private static Task<IResult> GetPriceListCustomersAsync(string id, HttpContext http, FieldSalesPricingService pricing, CancellationToken ct) => Guard(async () =>
    {
        return Results.Ok(new { ids = await pricing.GetCustomersAsync(AuthenticatedScope.From(http.User), id, ct) });
    });

    /// <summary>
    /// Null ids are sent as empty, and the stored customer ids are re-read for the response.
    /// </summary>
    private static Task<IResult> SetPriceListCustomersAsync(string id, FieldSalesIdListRequest r, HttpContext http, FieldSalesPricingService pricing, CancellationToken ct) => Guard(async () =>
    {
        var scope = AuthenticatedScope.From(http.User);
        await pricing.SetCustomersAsync(scope, id, r.Ids ?? [], ct);
        return Results.Ok(new { ids = await pricing.GetCustomersAsync(scope, id, ct) });
    });

    /// <summary>
    /// Missing or unparseable bounds default to the last 30 days ending now. For example, with
    /// neither given, from is now minus 30 days and to is now.
    /// </summary>
    private static async Task<IResult> ReportSummaryAsync(string? from, string? to, HttpContext http, FieldSalesReportQueries reports, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // TryParse uses the current culture, and a parsed value keeps its own offset until it is
        // converted for the query.
        var fromValue = DateTimeOffset.TryParse(from, out var parsedFrom) ? parsedFrom : now.AddDays(-30);
        var toValue = DateTimeOffset.TryParse(to, out var parsedTo) ? parsedTo : now;
        // Both bounds are converted to UTC round-trip strings for the report query, while the
        // response echoes them with their original offsets.
        var summaries = await reports.SummaryAsync(AuthenticatedScope.From(http.User), fromValue.ToUniversalTime().ToString("O"), toValue.ToUniversalTime().ToString("O"), ct);
        return Results.Ok(new { from = fromValue.ToString("O"), to = toValue.ToString("O"), reps = summaries });
    }
}
