/*
 * Registers the local /online HTTP API for marketplace delivery orders and passes each request to
 * the repository, the marketplace and item-change services, the mapping wizard, the hub channels
 * client or the order event bus. Every handler first builds an AuthenticatedScope from the
 * caller's claims, so tenant and branch come from the login rather than from the request. It then
 * turns the service or repository result into an HTTP result with a Turkish message and often a
 * machine-readable code. Store-status and hub commands fan out over providers or brands, reports
 * default to a 30-day window, and the stream route holds a server-sent events connection per
 * tenant subscription.
 */
using System.Security.Claims;
using System.Text.Json;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Online.Providers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Online;

/// <summary>Online pazaryeri yerel API'si: tüm yollar /online/*.</summary>
public static class OnlineMarketplaceEndpoints
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The same options
    /// serialize both the SSE event payloads and the mock order body, so the ingest path receives
    /// the mock order in that shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Called once at startup. Each route is bound to a named authorization policy, and handlers
    /// receive services, route values, query values and the body through minimal API parameter
    /// binding. Returns the same builder so registration can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapOnlineMarketplaceEndpoints(this IEndpointRouteBuilder app)
    {
        // Returns the active queue only; finished orders are read through the history route, which
        // has a date window and paging.
        app.MapGet("/online/orders", ListOrdersAsync).RequireAuthorization("online.order.view");
        // "/online/orders/history", "/online/orders/{id}" ile çakışmasın diye ondan önce eşlenir.
        app.MapGet("/online/orders/history", ListOrderHistoryAsync).RequireAuthorization("online.order.view");
        // Inline handler that lists every configured brand as id and name, taken straight from
        // gateway options without a database read.
        app.MapGet("/online/brands", (OnlineGatewayOptions gateway) =>
            Results.Ok(gateway.AllBrands.Select(b => new { id = b.Id, name = b.Name }).ToList()))
           .RequireAuthorization("online.order.view");
        app.MapGet("/online/orders/{id}", GetOrderAsync).RequireAuthorization("online.order.view");
        // SSE: gelen/değişen online siparişler.
        app.MapGet("/online/orders/stream", StreamAsync).RequireAuthorization("online.order.view");
        // Accept and reject each need their own permission. The status route below also reaches
        // the reject and cancel flows, so it checks those permissions again in code.
        app.MapPost("/online/orders/{id}/accept", AcceptAsync).RequireAuthorization("online.order.accept");
        app.MapPost("/online/orders/{id}/reject", RejectAsync).RequireAuthorization("online.order.reject");
        // Guarded by the accept permission; UpdateStatusAsync also forwards CANCELLED and REJECTED
        // to the cancel and reject flows, which need the cancel and reject permissions as well.
        app.MapPost("/online/orders/{id}/status", UpdateStatusAsync).RequireAuthorization("online.order.accept");
        app.MapPost("/online/orders/{id}/cancel", CancelAsync).RequireAuthorization("online.order.cancel");
        // Item quantity changes are guarded by the cancel permission, not the accept one.
        app.MapPost("/online/orders/{id}/items/change", ChangeItemsAsync).RequireAuthorization("online.order.cancel");
        app.MapPost("/online/store-status", SetStoreStatusAsync).RequireAuthorization("online.store.status.change");

        // Busy, prep-default and pos-absent-rule are sent to the hub, and prep-default also keeps
        // a local copy. Close-on-end-of-day and auto-status write only to the local repository.
        // The last three routes need the provider configuration permission.
        app.MapGet("/online/channels", GetChannelsAsync).RequireAuthorization("online.order.view");
        app.MapPost("/online/channels/busy", SetBusyAsync).RequireAuthorization("online.store.status.change");
        app.MapPost("/online/channels/prep-default", SetPrepDefaultAsync).RequireAuthorization("online.store.status.change");
        app.MapPost("/online/channels/pos-absent-rule", SetPosAbsentRuleAsync).RequireAuthorization("online.provider.config");
        app.MapPost("/online/channels/close-on-end-of-day", SetCloseOnEndOfDayAsync).RequireAuthorization("online.provider.config");
        app.MapPost("/online/channels/auto-status", SetAutoStatusAsync).RequireAuthorization("online.provider.config");

        // Connections are stored per tenant and branch. The commission route only updates an
        // existing connection and answers 404 when no row matched.
        app.MapGet("/online/connections", ListConnectionsAsync).RequireAuthorization("online.order.view");
        app.MapPut("/online/connections/{providerCode}", UpsertConnectionAsync).RequireAuthorization("online.provider.config");
        app.MapPost("/online/connections/{providerCode}/commission", SetCommissionAsync).RequireAuthorization("online.provider.config");
        app.MapGet("/online/providers", ListProvidersAsync).RequireAuthorization("online.order.view");

        // Product and modifier maps are read, written and deleted by tenant only, with no branch,
        // so one mapping serves every branch of the tenant.
        app.MapGet("/online/product-map", ListProductMapAsync).RequireAuthorization("online.product.mapping");
        app.MapPut("/online/product-map", UpsertProductMapAsync).RequireAuthorization("online.product.mapping");
        app.MapGet("/online/mapping/wizard", GetMappingWizardAsync).RequireAuthorization("online.product.mapping");
        app.MapPost("/online/mapping/apply", ApplyMappingAsync).RequireAuthorization("online.product.mapping");
        app.MapDelete("/online/product-map/{id}", DeleteProductMapAsync).RequireAuthorization("online.product.mapping");
        app.MapGet("/online/unmapped-settings", GetUnmappedSettingsAsync).RequireAuthorization("online.product.mapping");
        app.MapPut("/online/unmapped-settings", SetUnmappedSettingsAsync).RequireAuthorization("online.product.mapping");

        // When from or to is missing, summary, sales and unmapped-sales reports default to 30 days
        // back through one day ahead. The channel report passes its bounds to the hub unchanged.
        app.MapGet("/online/reports/summary", ReportSummaryAsync).RequireAuthorization("online.report.view");
        app.MapGet("/online/reports/sales", SalesReportAsync).RequireAuthorization("online.report.view");
        app.MapGet("/online/reports/unmapped-sales", UnmappedSalesReportAsync).RequireAuthorization("online.report.view");
        app.MapGet("/online/reports/channels", ChannelReportAsync).RequireAuthorization("online.report.view");

        // Sağlayıcı modifier → POS opsiyonu eşlemesi (online_modifier_map).
        app.MapGet("/online/modifier-map", ListModifierMapAsync).RequireAuthorization("online.product.mapping");
        app.MapPut("/online/modifier-map", UpsertModifierMapAsync).RequireAuthorization("online.product.mapping");

        app.MapGet("/online/settlements", ListSettlementsAsync).RequireAuthorization("online.settlement.view");
        app.MapPost("/online/settlements", CreateSettlementAsync).RequireAuthorization("online.settlement.view");
        app.MapGet("/online/settlements/{id}/reconciliation", ReconcileAsync).RequireAuthorization("online.settlement.view");

        // Geliştirme aracı: mock sipariş (provider "mock" kayıtlıysa).
        app.MapPost("/online/dev/test-order", SendTestOrderAsync).RequireAuthorization("online.provider.config");

        return app;
    }

    // ---- Siparişler ----

    private static async Task<IResult> ListOrdersAsync(
        ClaimsPrincipal user, OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        // Tenant and branch both narrow the active queue, whereas GetOrderAsync below looks an
        // order up by tenant and id only.
        var scope = AuthenticatedScope.From(user);
        var orders = await repo.ListActiveOrdersAsync(scope.TenantId, scope.BranchId, ct);
        return Results.Ok(new { orders });
    }

    /// <summary>
    /// Sipariş geçmişi — aktif kuyruktan ayrı uç. Tarih aralığı + isteğe bağlı
    /// sağlayıcı/statü/arama/marka; sayfalama limit+offset.
    /// </summary>
    private static async Task<IResult> ListOrderHistoryAsync(
        ClaimsPrincipal user, OnlineMarketplaceRepository repo, TimeProvider clock,
        string? from, string? to, string? provider,
        string? status, string? q, int? limit, int? offset, string? brand,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // ISO-8601 aralığı verilmezse varsayılan son 7 gün / bugün.
        var fromIso = string.IsNullOrWhiteSpace(from) ? now.AddDays(-7).ToString("O") : from;
        // Example: a call at 12:00 UTC with neither bound gives from = seven days earlier at 12:00
        // and to = 12:01, so the upper bound sits one minute after the call.
        var toIso = string.IsNullOrWhiteSpace(to) ? now.AddMinutes(1).ToString("O") : to;
        // Status is a comma list that is trimmed and upper-cased: "new, accepted," becomes ["NEW",
        // "ACCEPTED"]. A blank value passes null rather than an empty list.
        List<string>? statuses = string.IsNullOrWhiteSpace(status)
            ? null
            : status.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s => s.ToUpperInvariant()).ToList();
        // Page size defaults to 50 and is held between 1 and 200, so limit=0 gives 1 and limit=500
        // gives 200. A negative offset becomes 0.
        var take = Math.Clamp(limit ?? 50, 1, 200);
        var skip = Math.Max(offset ?? 0, 0);
        // The repository returns one page plus a hasMore flag. Caller-supplied from and to are
        // passed as raw strings, so they are not parsed here.
        var (orders, hasMore) = await repo.ListOrderHistoryAsync(
            scope.TenantId, scope.BranchId, fromIso, toIso, provider, statuses, q,
            take, skip, ct, brand);
        // Echo: istemci hangi penceredeki sayfa geldiğini doğrulayabilsin (sayfalama yarışı).
        return Results.Ok(new { orders, hasMore, from = fromIso, to = toIso });
    }

    private static async Task<IResult> GetOrderAsync(
        string id, ClaimsPrincipal user, OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var order = await repo.GetOrderAsync(scope.TenantId, id, ct);
        if (order is null) return Results.NotFound(new { message = "Sipariş bulunamadı." });
        // Items are fetched only after the order is known to exist. All four conditions below must
        // hold. With an empty item list the All check is true, so only the provider,
        // accepted-stage and not-picked-up checks decide.
        var items = await repo.ListOrderItemsAsync(scope.TenantId, id, ct);
        // Kalem değişikliği yalnız destekleyen sağlayıcıda, tüm kalemlerin sağlayıcı satır
        // kimliği varken ve sipariş kabul edilmiş ama kuryeye verilmemişken sunulur.
        var itemsChangeAllowed = OnlineItemsChangeService.IsSupported(order.ProviderCode)
            && items.All(i => i.ProviderLineId is not null)
            && OnlineOrderStateMachine.IsAcceptedStage(order.NormalizedStatus)
            && order.NormalizedStatus != "PICKED_UP";
        return Results.Ok(new { order, items, itemsChangeAllowed });
    }

    /// <summary>
    /// Siparişteki kalemlerin miktarlarını değiştirme isteği —
    /// <see cref="OnlineItemsChangeService"/>. Kuyruğa alınırsa 202, sipariş yoksa 404,
    /// değişikliğe izin verilmiyorsa 409, aksi halde 400.
    /// </summary>
    private static async Task<IResult> ChangeItemsAsync(
        string id, ChangeOnlineOrderItemsRequest request, ClaimsPrincipal user,
        OnlineItemsChangeService svc, CancellationToken ct)
    {
        // ClientRequestId zorunlu ve en çok 64 karakter.
        if (string.IsNullOrWhiteSpace(request.ClientRequestId) || request.ClientRequestId.Length > 64)
            return Results.BadRequest(new
            { message = "clientRequestId zorunlu.", code = "INVALID_CLIENT_REQUEST_ID" });
        var scope = AuthenticatedScope.From(user);
        // A missing Items list is sent as an empty collection. Checks on the items, the order
        // state and the provider are left to RequestAsync, whose outcome selects the status code
        // below.
        var r = await svc.RequestAsync(
            scope, id, request.Items ?? [], request.ReasonCode, request.ClientRequestId, ct);
        // Any outcome other than Queued, NotFound and NotAllowed falls through to 400 with the
        // service's message.
        return r.Outcome switch
        {
            ItemsChangeRequestOutcome.Queued =>
                Results.Accepted(value: new { ok = true, status = "PENDING" }),
            ItemsChangeRequestOutcome.NotFound =>
                Results.NotFound(new { message = "Sipariş bulunamadı." }),
            ItemsChangeRequestOutcome.NotAllowed =>
                Results.Conflict(new
                { message = r.Message, code = "ONLINE_ITEMS_CHANGE_NOT_ALLOWED" }),
            _ => Results.BadRequest(new
            { message = r.Message, code = "ONLINE_ITEMS_CHANGE_INVALID" }),
        };
    }

    private static async Task<IResult> AcceptAsync(
        string id, AcceptOnlineOrderRequest request, ClaimsPrincipal user,
        OnlineMarketplaceService svc, OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The body may be absent, so PrepMinutes is read through a null-conditional and a missing
        // body behaves like a missing prep time.
        var prep = request?.PrepMinutes;
        // Client prep göndermediğinde sağlayıcı/marka bazlı default → sabit 20 dk fallback.
        if (prep is null)
        {
            // Only when the client sent no prep time does this load the order and its connection
            // to ask the service for a provider or brand default. An unknown order skips the
            // lookup and leaves the not-found answer to AcceptAsync.
            var order = await repo.GetOrderAsync(scope.TenantId, id, ct);
            if (order is not null)
            {
                var connection = await repo.GetConnectionAsync(scope.TenantId, scope.BranchId, order.ProviderCode, ct);
                prep = await svc.DefaultPrepMinutesAsync(connection, order, ct);
            }
        }
        // The value 20 is used when neither the client nor the default supplied one. The result is
        // held between 1 and 240: 0 becomes 1 and 300 becomes 240. "USER" is passed as the actor.
        var result = await svc.AcceptAsync(scope, id, Math.Clamp(prep ?? 20, 1, 240), "USER", ct);
        // AlreadyAccepted still answers 200 with replay = true and the existing check id, so
        // repeating an accept is not an error. Unmapped products get their own code, separate from
        // other accept failures.
        return result.Status switch
        {
            BridgeStatus.Accepted =>
                Results.Ok(new { ok = true, checkId = result.CheckId, queued = result.QueuedJobs }),
            BridgeStatus.AlreadyAccepted =>
                Results.Ok(new { ok = true, checkId = result.CheckId, replay = true }),
            BridgeStatus.NotFound => Results.NotFound(new { message = "Sipariş bulunamadı." }),
            BridgeStatus.Unmapped =>
                Results.BadRequest(new { message = result.Message, code = "ONLINE_UNMAPPED_PRODUCT" }),
            _ => Results.BadRequest(new { message = result.Message ?? "Sipariş kabul edilemedi.", code = "ONLINE_ACCEPT_FAILED" }),
        };
    }

    private static async Task<IResult> RejectAsync(
        string id, RejectOnlineOrderRequest request, ClaimsPrincipal user,
        OnlineMarketplaceService svc, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The service returns only a boolean, so an unknown order and an order already in a
        // terminal state both end in the same 400.
        var ok = await svc.RejectAsync(scope, id, request.ReasonCode, "USER", ct);
        return ok ? Results.Ok(new { ok = true }) : Results.BadRequest(new { message = "Sipariş reddedilemedi (bulunamadı veya terminal durumda)." });
    }

    /// <summary>Genel durum ucu: CANCELLED iptal akışına, REJECTED ret akışına gider.</summary>
    private static async Task<IResult> UpdateStatusAsync(
        string id, UpdateOnlineOrderStatusRequest request, ClaimsPrincipal user,
        OnlineMarketplaceService svc, CancellationToken ct)
    {
        // The value must be in OnlineOrderStatus.All. It is not trimmed or upper-cased before the
        // check.
        if (!OnlineOrderStatus.All.Contains(request.Status))
            return Results.BadRequest(new { message = "Geçersiz durum.", code = "INVALID_STATUS" });
        // Results.Forbid answers 403 to a signed-in caller who holds the accept permission but
        // lacks the extra permission for CANCELLED or REJECTED.
        if ((request.Status == "CANCELLED" && !Permissions.Has(user, Permissions.OnlineOrderCancel))
            || (request.Status == "REJECTED" && !Permissions.Has(user, Permissions.OnlineOrderReject)))
            return Results.Forbid();
        var scope = AuthenticatedScope.From(user);
        // Cancellation has its own outcome enum, so it shares CancelResult with the cancel route.
        // No reason code is passed from this route.
        if (request.Status == "CANCELLED")
        {
            var outcome = await svc.CancelAsync(scope, id, null, "USER", ct);
            return CancelResult(outcome);
        }

        // Every other valid status goes through the service's status update with "STATUS" as the
        // last argument. A false result from either path is reported as an invalid transition. On
        // success the reply echoes the requested status; nothing is read back.
        var ok = request.Status == "REJECTED"
            ? await svc.RejectAsync(scope, id, null, "USER", ct)
            : await svc.UpdateStatusAsync(
                scope, id, request.Status, "USER", ct, "STATUS");
        return ok
            ? Results.Ok(new { id, status = request.Status })
            : Results.BadRequest(new { message = "Geçersiz durum geçişi.", code = "INVALID_TRANSITION" });
    }

    /// <summary>Siparişi iptal et (isteğe bağlı sebep koduyla).</summary>
    private static async Task<IResult> CancelAsync(
        string id, CancelOnlineOrderRequest request, ClaimsPrincipal user,
        OnlineMarketplaceService svc, CancellationToken ct)
    {
        // The request may be null, so a cancel with no body proceeds without a reason code.
        var scope = AuthenticatedScope.From(user);
        var outcome =
            await svc.CancelAsync(scope, id, request?.ReasonCode, "USER", ct);
        return CancelResult(outcome);
    }

    /// <summary>
    /// Shared by the cancel route and the CANCELLED branch of the status route, so both answer the
    /// same way. CancelCheckInstead gives 409, telling the user to cancel the open check, which
    /// also cancels the order on the platform. Any outcome not named here is 400.
    /// </summary>
    private static IResult CancelResult(OnlineMarketplaceService.CancelOutcome outcome) =>
        outcome switch
        {
            OnlineMarketplaceService.CancelOutcome.Cancelled => Results.Ok(new { ok = true }),
            OnlineMarketplaceService.CancelOutcome.NotFound =>
                Results.NotFound(new { message = "Sipariş bulunamadı." }),
            OnlineMarketplaceService.CancelOutcome.CancelCheckInstead => Results.Conflict(
                new
                {
                    message =
                        "Bu siparişin adisyonu açık. Adisyonu iptal edin; sipariş platformda da iptal edilir.",
                    code = "ONLINE_CANCEL_VIA_CHECK",
                }),
            _ => Results.BadRequest(
                new { message = "İptal edilemedi (sipariş kapanmış ya da satışı kesilmiş).", code = "ONLINE_CANCEL_NOT_ALLOWED" }),
        };

    private static async Task<IResult> SetStoreStatusAsync(
        SetOnlineStoreStatusRequest request, ClaimsPrincipal user,
        OnlineMarketplaceService svc, OnlineMarketplaceRepository repo,
        Providers.ProviderRegistry providers, OnlineGatewayOptions gateway, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // İstek BrandId taşıyorsa marka yapılandırılmış olmalı.
        string? brandId = Blank(request.BrandId);
        // A brand id is trimmed and must have a key in gateway options. Otherwise the request
        // fails with 400 before any provider call is made.
        if (brandId is not null && gateway.KeyFor(brandId) is null)
            return Results.BadRequest(new { message = "Seçilen marka bu kasada tanımlı değil." });

        // A blank provider code means a global toggle across providers instead of a command to one
        // provider.
        if (string.IsNullOrWhiteSpace(request.ProviderCode))
        {
            // Global açık/kapalı = aç/kapa destekleyen TÜM platformlar × seçili ya da TÜM markalar.
            var rows = await repo.ListConnectionsAsync(scope.TenantId, scope.BranchId, ct);
            // Codes come from enabled connections whose provider capabilities report StoreStatus.
            // A provider with no capabilities entry counts as unsupported, and codes that differ
            // only in letter case count once.
            var codes = rows
                .Where(c => c.IsEnabled && (providers.Capabilities(c.ProviderCode)?.StoreStatus ?? false))
                .Select(c => c.ProviderCode)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (codes.Count == 0)
                return Results.BadRequest(new { message = "Aç/kapa destekleyen platform bağlantısı yok." });
            // With no brand chosen the command goes to every configured brand. For example, two
            // providers and three brands make six calls.
            var brands = brandId is null
                ? gateway.AllBrands.Select(b => b.Id).ToList()
                : [brandId];
            // The calls run one after another, and their boolean results are not inspected. The
            // reply lists the provider codes that were tried.
            foreach (var code in codes)
                foreach (var b in brands)
                    await svc.SetStoreStatusAsync(
                        scope, code, request.Status, request.PauseMinutes, "USER", ct, b);
            return Results.Ok(new { ok = true, providers = codes });
        }

        // For a single provider, the service's boolean decides between 200 and 400. The provider
        // code is passed as sent, and a blank brand becomes null.
        var ok = await svc.SetStoreStatusAsync(
            scope, request.ProviderCode, request.Status, request.PauseMinutes, "USER", ct, brandId);
        return ok ? Results.Ok(new { ok = true, providers = new[] { request.ProviderCode } })
                  : Results.BadRequest(new { message = "Sağlayıcı desteklenmiyor." });
    }

    // ---- Kanallar (hub proxy'si) ----

    private static async Task<IResult> GetChannelsAsync(
        bool? refresh, OnlineHubChannelsClient hub, CancellationToken ct)
    {
        // refresh defaults to false. The reply is always 200; hub problems show up in the stale
        // and error fields, which are passed through from the snapshot.
        var snap = await hub.GetAsync(refresh ?? false, ct);
        return Results.Ok(new
        {
            configured = snap.Configured,
            stale = snap.Stale,
            fetchedAt = snap.FetchedAt,
            error = snap.Error,
            channels = snap.Channels,
        });
    }

    /// <summary>
    /// Builds the hub body with action "busy". The provider is trimmed or null, and brand plus
    /// provider choose the fan-out in HubCommandAsync.
    /// </summary>
    private static Task<IResult> SetBusyAsync(
        SetOnlineBusyRequest request, OnlineHubChannelsClient hub, OnlineGatewayOptions gateway, CancellationToken ct)
        => HubCommandAsync(hub, gateway, request.ProviderCode, request.BrandId,
            new { action = "busy", provider = Blank(request.ProviderCode), extraMinutes = request.ExtraMinutes, durationMinutes = request.DurationMinutes }, ct);

    private static async Task<IResult> SetPrepDefaultAsync(
        SetOnlinePrepDefaultRequest request, ClaimsPrincipal user, OnlineHubChannelsClient hub,
        OnlineGatewayOptions gateway, OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        // Minutes must be between 1 and 240, the same range the accept route clamps to. This is
        // checked before anything is sent to the hub.
        if (request.Minutes is < 1 or > 240)
            return Results.BadRequest(new { message = "Hazırlık süresi 1–240 dk olmalı." });
        var result = await HubCommandAsync(hub, gateway, request.ProviderCode, request.BrandId,
            new { action = "prep_default", provider = Blank(request.ProviderCode), minutes = request.Minutes }, ct);
        // Mirror locally so ChannelPolicySync.Clamp uses the new value on next poll
        var scope = AuthenticatedScope.From(user);
        // The local default is written after the hub command has run. The reply is still the hub
        // result, and the local write uses the same trimmed provider code, or null.
        await repo.SetDefaultPrepMinutesAsync(scope.TenantId, scope.BranchId, Blank(request.ProviderCode), request.Minutes, ct);
        return result;
    }

    /// <summary>
    /// Uses the same key selection as the busy command, with action pos_absent_rule.
    /// </summary>
    private static Task<IResult> SetPosAbsentRuleAsync(
        SetOnlinePosAbsentRuleRequest request, OnlineHubChannelsClient hub,
        OnlineGatewayOptions gateway, CancellationToken ct)
        => HubCommandAsync(
            hub, gateway, request.ProviderCode, request.BrandId,
            new { action = "pos_absent_rule", provider = Blank(request.ProviderCode), minutes = request.Minutes }, ct);

    private static async Task<IResult> SetCommissionAsync(
        string providerCode, SetOnlineCommissionRequest request, ClaimsPrincipal user,
        OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        // Oran bp 0–10000, sabit ücret 0–10.000.000 (minor).
        if (request.RateBp is < 0 or > 10_000 || request.FixedMinor is < 0 or > 10_000_000)
            return Results.BadRequest(
                new { message = "Komisyon %0–100, sabit ücret 0–100.000 ₺ olmalı." });
        // The route's providerCode selects the connection. n is the number of updated rows, and 0
        // means no connection exists for this tenant, branch and provider.
        var scope = AuthenticatedScope.From(user);
        var n = await repo.SetCommissionAsync(
            scope.TenantId, scope.BranchId, providerCode, request.RateBp, request.FixedMinor, ct);
        return n > 0 ? Results.Ok(new { ok = true })
                     : Results.NotFound(new { message = "Platform bağlantısı bulunamadı." });
    }

    private static async Task<IResult> GetUnmappedSettingsAsync(
        ClaimsPrincipal user, OnlineMarketplaceRepository repo,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var s = await repo.GetUnmappedSettingsAsync(scope.TenantId, scope.BranchId, ct);
        // Every read also calls OnlinePlaceholderProduct.EnsureAsync with the current time. Its
        // product id is returned alongside the VAT rate and kitchen name mode.
        var placeholderProductId =
            await OnlinePlaceholderProduct.EnsureAsync(factory, dialect, scope, clock.GetUtcNow(), ct);
        return Results.Ok(new
        {
            vatRateBp = s.VatRateBp,
            kitchenNameMode = s.KitchenNameMode,
            placeholderProductId,
        });
    }

    private static async Task<IResult> SetUnmappedSettingsAsync(
        SetOnlineUnmappedSettingsRequest request, ClaimsPrincipal user,
        OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        // The VAT rate is in basis points and must be one of OnlineUnmappedSettings.VatRates.
        if (!OnlineUnmappedSettings.VatRates.Contains(request.VatRateBp))
            return Results.BadRequest(
                new { message = "KDV oranı %1, %10 ya da %20 olmalı.", code = "ONLINE_UNMAPPED_VAT_INVALID" });
        // A null mode is tested as an empty string. The stored value is the mode exactly as sent.
        if (!OnlineUnmappedSettings.Modes.Contains(request.KitchenNameMode ?? ""))
            return Results.BadRequest(
                new { message = "Mutfak adı PLATFORM, POS ya da BOTH olmalı.", code = "ONLINE_KITCHEN_NAME_MODE_INVALID" });
        var scope = AuthenticatedScope.From(user);
        await repo.SetUnmappedSettingsAsync(
            scope.TenantId, scope.BranchId, request.VatRateBp, request.KitchenNameMode, ct);
        return Results.Ok(new
        {
            vatRateBp = request.VatRateBp,
            kitchenNameMode = request.KitchenNameMode,
        });
    }

    private static async Task<IResult> SetAutoStatusAsync(
        SetOnlineAutoStatusRequest request, ClaimsPrincipal user,
        OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        // The mode is trimmed and upper-cased first, so " kds " passes as "KDS". A null mode
        // becomes an empty string and goes through the same check.
        var mode = request.ReadyMode?.Trim().ToUpperInvariant() ?? "";
        if (!OnlineAutoReadyMode.All.Contains(mode))
            return Results.BadRequest(
                new { message = "Hazır modu PREP_TIME, KDS ya da OFF olmalı." });
        // PickedUpMinutes is optional. A null value skips the check, while a value outside 1–240
        // is rejected.
        if (request.PickedUpMinutes is { } p and (< 1 or > 240))
            return Results.BadRequest(
                new { message = "Kuryeye verildi süresi 1–240 dk olmalı." });
        var scope = AuthenticatedScope.From(user);
        // A blank provider code reaches the repository as null. The reply reports the updated row
        // count and is 200 even when that count is 0.
        var updated = await repo.SetAutoStatusAsync(
            scope.TenantId, scope.BranchId, Blank(request.ProviderCode),
            mode, request.PickedUpMinutes, ct);
        return Results.Ok(new { ok = true, rows = updated });
    }

    private static async Task<IResult> SetCloseOnEndOfDayAsync(
        SetOnlineCloseOnEndOfDayRequest request, ClaimsPrincipal user,
        OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var updated = await repo.SetCloseOnEndOfDayAsync(
            scope.TenantId, scope.BranchId, Blank(request.ProviderCode),
            request.Enabled, ct);
        // Here, unlike auto-status, zero updated rows answers 404.
        return updated > 0
            ? Results.Ok(new { ok = true, rows = updated })
            : Results.NotFound(new { message = "Platform bağlantısı bulunamadı." });
    }

    /// <summary>
    /// Marka seçiliyse yalnız o marka key'iyle tek komut; marka yok ama sağlayıcı seçiliyse
    /// markasız tek komut; ikisi de yoksa tanımlı TÜM marka key'lerine tek tek iletilir,
    /// ilk hata gösterilir.
    /// </summary>
    private static async Task<IResult> HubCommandAsync(
        OnlineHubChannelsClient hub, OnlineGatewayOptions gateway, string? providerCode, string? brandId, object body, CancellationToken ct)
    {
        // Without hub configuration no command is attempted, and the caller gets 503.
        if (!hub.Configured)
            return Results.Json(new { message = "Hub bağlantısı yapılandırılmadı." }, statusCode: StatusCodes.Status503ServiceUnavailable);

        // Key choice examples: a brand of " B1 " gives ["B1"]. No brand but a provider gives one
        // null key, meaning one unbranded command. With neither, every configured brand id is
        // used, and that list can be empty.
        List<string?> keys = Blank(brandId) is { } sel
            ? [sel]
            : (Blank(providerCode) is not null ? [(string?)null] : gateway.AllBrands.Select(b => (string?)b.Id).ToList());
        // failed holds the first failing result and last holds the final one. Together they decide
        // what a partly successful fan-out reports.
        OnlineHubCommandResult? failed = null;
        OnlineHubCommandResult? last = null;
        foreach (var key in keys)
        {
            last = await hub.SendCommandAsync(body, ct, key);
            // Remaining keys are still sent after a failure; ??= keeps only the first failure.
            if (!last.Ok) failed ??= last;
        }
        // Fan-out yarı-başarılıysa ilk başarısız sonuç gösterilir.
        var result = failed ?? last;
        // result is null only when the key list was empty, which happens when neither a brand nor
        // a provider was given and no brand is configured.
        if (result is null)
            return Results.BadRequest(new { message = "Tanımlı marka yok." });
        if (result.Ok) return Results.Ok(new { ok = true, hub = result.Body });
        // 4xx → 400, diğerleri → 502.
        int status = result.StatusCode is >= 400 and < 500 ? StatusCodes.Status400BadRequest : StatusCodes.Status502BadGateway;
        return Results.Json(new { message = result.Error }, statusCode: status);
    }

    /// <summary>
    /// Normalizes optional text: null, "" and "  " give null, and " B1 " gives "B1".
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static async Task<IResult> ListConnectionsAsync(
        ClaimsPrincipal user, OnlineMarketplaceRepository repo, Providers.ProviderRegistry providers, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var rows = await repo.ListConnectionsAsync(scope.TenantId, scope.BranchId, ct);
        // Each row is paired with the registry's capabilities for its code. The row is still
        // returned when the registry has no entry for that code.
        var enriched = rows.Select(r => new { connection = r, capabilities = providers.Capabilities(r.ProviderCode) });
        return Results.Ok(new { connections = enriched });
    }

    private static async Task<IResult> UpsertConnectionAsync(
        string providerCode, UpsertOnlineConnectionRequest request, ClaimsPrincipal user,
        OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        // Only the route code and the display name are required here. The rest of the request is
        // passed to the repository unchanged.
        if (string.IsNullOrWhiteSpace(providerCode) || string.IsNullOrWhiteSpace(request.DisplayName))
            return Results.BadRequest(new { message = "Sağlayıcı kodu ve görünen ad zorunludur." });
        var scope = AuthenticatedScope.From(user);
        await repo.UpsertConnectionAsync(scope.TenantId, scope.BranchId, providerCode, request, ct);
        return Results.Ok(new { providerCode });
    }

    private static async Task<IResult> ListProductMapAsync(
        HttpContext http, ClaimsPrincipal user, OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The provider filter is read directly from the query string. A blank value becomes null;
        // otherwise it is passed untrimmed.
        var provider = http.Request.Query["provider"].ToString();
        var rows = await repo.ListProductMapAsync(
            scope.TenantId, string.IsNullOrWhiteSpace(provider) ? null : provider, ct);
        return Results.Ok(new { mappings = rows });
    }

    private static async Task<IResult> GetMappingWizardAsync(
        string providerCode, ClaimsPrincipal user, OnlineMappingWizardService wizard, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(providerCode))
            return Results.BadRequest(new { message = "providerCode zorunlu." });
        // The code is trimmed before it goes to the wizard, which builds the whole reply.
        var result = await wizard.GetAsync(AuthenticatedScope.From(user), providerCode.Trim(), ct);
        return Results.Ok(result);
    }

    private static async Task<IResult> ApplyMappingAsync(
        ApplyOnlineMappingRequest request, ClaimsPrincipal user,
        OnlineMappingWizardService wizard, CancellationToken ct)
    {
        // Fails with 400 when the provider is missing or there are no items. A single request may
        // carry at most 500 items.
        if (string.IsNullOrWhiteSpace(request.ProviderCode) || request.Items is null || request.Items.Count == 0)
            return Results.BadRequest(new { message = "Sağlayıcı ve en az bir eşleme zorunludur." });
        if (request.Items.Count > 500)
            return Results.BadRequest(new { message = "Tek seferde en çok 500 eşleme." });
        try
        {
            // The wizard returns three counts, which are sent back under the same names.
            var (saved, remapped, bridged) = await wizard.ApplyAsync(
                AuthenticatedScope.From(user), request.ProviderCode.Trim(), request.Items, ct);
            return Results.Ok(new { saved, remapped, bridged });
        }
        catch (OnlineConfigException e)
        {
            // Configuration errors from the wizard become 400 with the message only. The upsert
            // route below also sends the exception's code.
            return Results.BadRequest(new { message = e.Message });
        }
    }

    private static async Task<IResult> UpsertProductMapAsync(
        UpsertOnlineProductMapRequest request, ClaimsPrincipal user,
        OnlineMarketplaceRepository repo, OnlineMarketplaceService svc, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.ProviderCode) ||
            string.IsNullOrWhiteSpace(request.ProviderItemId) ||
            string.IsNullOrWhiteSpace(request.ProductId))
            return Results.BadRequest(new { message = "Sağlayıcı, platform ürün kodu ve ürün zorunludur." });
        var scope = AuthenticatedScope.From(user);
        try
        {
            // The map row is written first. RemapAndBridgeAsync then runs for the same provider,
            // so pending orders that needed this mapping can move on in the same request. Its two
            // counts are returned.
            await repo.UpsertProductMapAsync(
                scope.TenantId, request.ProviderCode, request.ProviderItemId, request.ProductId, ct);
            // Yeni eşleme → bekleyen platform siparişleri bridge'e girer (restoranda Eşle'ye
            // basılınca sipariş hemen KDS'e yansır).
            var (remapped, bridged) = await svc.RemapAndBridgeAsync(scope, request.ProviderCode, ct);
            return Results.Ok(new { ok = true, remapped, bridged });
        }
        catch (OnlineConfigException e)
        {
            return Results.BadRequest(new { message = e.Message, code = e.Code });
        }
    }

    private static async Task<IResult> DeleteProductMapAsync(
        string id, ClaimsPrincipal user, OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Deletion is by tenant and map id. False from the repository becomes 404.
        var ok = await repo.DeleteProductMapAsync(scope.TenantId, id, ct);
        return ok ? Results.Ok(new { ok = true }) : Results.NotFound(new { message = "Eşleme bulunamadı." });
    }

    private static IResult ListProvidersAsync(Providers.ProviderRegistry providers)
    {
        // Lists every code the registry knows, each with its capabilities. No database is read.
        var list = providers.KnownCodes
            .Select(code => new { providerCode = code, capabilities = providers.Capabilities(code) });
        return Results.Ok(new { providers = list });
    }

    // ---- Gerçek zamanlı sipariş akışı ----

    /// <summary>
    /// SSE: her olay "event: {tip}" ve JSON "data" satırıyla yazılır; bağlantı kapanınca
    /// abonelik bırakılır.
    /// </summary>
    private static async Task StreamAsync(
        HttpContext http, ClaimsPrincipal user, OnlineOrderEventBus bus,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var response = http.Response;
        // These headers must be set before the first write below, because writing starts the
        // response.
        response.Headers.ContentType = "text/event-stream";
        response.Headers.CacheControl = "no-cache";
        // Proxy arkasında buffering'i kapat.
        response.Headers["X-Accel-Buffering"] = "no";

        // One subscription is opened per connection, keyed by tenant. Only the reader is kept, and
        // the same reader is handed back to Unsubscribe.
        var (_, reader) = bus.Subscribe(scope.TenantId);
        try
        {
            // İlk baytı hemen gönder (bağlantı açık görünsün).
            await response.WriteAsync(": online-orders stream açık\n\n", ct);
            await response.Body.FlushAsync(ct);
            // In minimal APIs ct is bound to the request-aborted token. A client disconnect ends
            // this loop with OperationCanceledException, which is swallowed below.
            await foreach (var ev in reader.ReadAllAsync(ct))
            {
                var json = JsonSerializer.Serialize(ev, Json);
                // Each event is an "event:" line with the type, a "data:" line with the JSON and a
                // blank line. The flush after every event sends it at once instead of leaving it
                // in a buffer.
                await response.WriteAsync($"event: {ev.Type}\ndata: {json}\n\n", ct);
                await response.Body.FlushAsync(ct);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Runs on a normal end, on cancellation and on any other exception, so the reader is
            // removed from the bus however the loop ends.
            bus.Unsubscribe(scope.TenantId, reader);
        }
    }

    // ---- Raporlar ve mutabakat ----

    private static async Task<IResult> ReportSummaryAsync(
        HttpContext http, ClaimsPrincipal user, OnlineMarketplaceRepository repo, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var from = http.Request.Query["from"].ToString();
        var to = http.Request.Query["to"].ToString();
        // Example: at 12:00 with no bounds, from is 12:00 thirty days earlier and to is 12:00 the
        // next day. The reply echoes both so the client sees the window it got.
        var fromIso = string.IsNullOrWhiteSpace(from) ? now.AddDays(-30).ToString("O") : from;
        var toIso = string.IsNullOrWhiteSpace(to) ? now.AddDays(1).ToString("O") : to;
        // Totals are sums over the returned provider rows; an empty result gives zeros.
        var rows = await repo.GetProviderSummaryAsync(scope.TenantId, scope.BranchId, fromIso, toIso, ct);
        return Results.Ok(new
        {
            from = fromIso,
            to = toIso,
            providers = rows,
            totals = new
            {
                orders = rows.Sum(r => r.OrderCount),
                grossMinor = rows.Sum(r => r.GrossMinor),
                rejected = rows.Sum(r => r.RejectedCount),
                cancelled = rows.Sum(r => r.CancelledCount),
                delivered = rows.Sum(r => r.DeliveredCount),
            },
        });
    }

    private static async Task<IResult> UnmappedSalesReportAsync(
        ClaimsPrincipal user, OnlineMarketplaceRepository repo, TimeProvider clock,
        string? from, string? to, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // Here from and to are bound as parameters instead of read from the query collection. They
        // use the same 30-day and one-day-ahead defaults.
        var fromIso = string.IsNullOrWhiteSpace(from) ? now.AddDays(-30).ToString("O") : from;
        var toIso = string.IsNullOrWhiteSpace(to) ? now.AddDays(1).ToString("O") : to;
        var rows = await repo.GetUnmappedSalesAsync(scope.TenantId, scope.BranchId, fromIso, toIso, ct);
        // Lines are grouped by VAT rate in basis points, in ascending order, and each group sums
        // total and VAT. For example, two lines at rate 1000 with totals 1100 and 2200 form one
        // group with a total of 3300.
        var byVat = rows.GroupBy(r => r.VatRateBp).OrderBy(g => g.Key)
            .Select(g => new { vatRateBp = g.Key, totalMinor = g.Sum(r => r.TotalMinor), vatMinor = g.Sum(r => r.VatMinor) })
            .ToList();
        return Results.Ok(new { lines = rows, byVatRate = byVat });
    }

    private static async Task<IResult> SalesReportAsync(
        HttpContext http, ClaimsPrincipal user, OnlineMarketplaceRepository repo, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        var from = http.Request.Query["from"].ToString();
        var to = http.Request.Query["to"].ToString();
        var fromIso = string.IsNullOrWhiteSpace(from) ? now.AddDays(-30).ToString("O") : from;
        var toIso = string.IsNullOrWhiteSpace(to) ? now.AddDays(1).ToString("O") : to;

        // Three separate queries over the same window and scope run one after another.
        var platformRows = await repo.GetSalesPlatformSummaryAsync(scope.TenantId, scope.BranchId, fromIso, toIso, ct);
        var paymentRows = await repo.GetPaymentOwnershipBreakdownAsync(scope.TenantId, scope.BranchId, fromIso, toIso, ct);
        var settlementRows = await repo.GetSettlementRollupAsync(scope.TenantId, scope.BranchId, fromIso, toIso, ct);
        // Keyed by provider code with ordinal comparison. ToDictionary throws if the rollup holds
        // two rows with the same code, so it must return one row per provider.
        var settlementByProvider = settlementRows.ToDictionary(r => r.ProviderCode, StringComparer.Ordinal);

        var platformSummary = platformRows.Select(r =>
        {
            // Commission adds the stored snapshot to ComputeCommission on the gross that has no
            // snapshot, using integer division. Example: a snapshot of 500 plus 20,000 at 1,500 bp
            // (3,000) gives 3,500, and a gross of 50,000 leaves a net of 46,500. Truncation
            // example: 12,345 at 1,250 bp gives 15,431,250 / 10,000 = 1,543.
            var effectiveCommission = r.SnapshotCommissionMinor + ComputeCommission(r.UnsnapshottedGrossMinor, r.CommissionRateBp);
            // A provider without a rollup row leaves s null, and its settlement field is null.
            settlementByProvider.TryGetValue(r.ProviderCode, out var s);
            return new
            {
                providerCode = r.ProviderCode,
                orderCount = r.OrderCount,
                deliveredCount = r.DeliveredCount,
                rejectedCount = r.RejectedCount,
                cancelledCount = r.CancelledCount,
                grossMinor = r.GrossMinor,
                commissionRateBp = r.CommissionRateBp,
                commissionMinor = effectiveCommission,
                netEarningsMinor = r.GrossMinor - effectiveCommission,
                settlement = s is null ? null : new
                {
                    settlementCount = s.SettlementCount,
                    settledGrossMinor = s.SettledGrossMinor,
                    settledCommissionMinor = s.SettledCommissionMinor,
                    settledNetMinor = s.SettledNetMinor,
                },
            };
        }).ToList();

        var paymentOwnership = paymentRows.Select(r => new
        {
            paymentStatus = r.PaymentStatus,
            orderCount = r.OrderCount,
            grossMinor = r.GrossMinor,
        }).ToList();

        // settledNetMinor sums every settlement row, including providers with no platform row, so
        // it need not match the platform totals. hasActualSettlements is true whenever the rollup
        // returned any row.
        return Results.Ok(new
        {
            from = fromIso,
            to = toIso,
            platformSummary,
            paymentOwnership,
            totals = new
            {
                orders = platformSummary.Sum(p => p.orderCount),
                grossMinor = platformSummary.Sum(p => p.grossMinor),
                commissionMinor = platformSummary.Sum(p => p.commissionMinor),
                netEarningsMinor = platformSummary.Sum(p => p.netEarningsMinor),
                settledNetMinor = settlementRows.Sum(s => s.SettledNetMinor),
                hasActualSettlements = settlementRows.Count > 0,
            },
        });
    }

    private static async Task<IResult> ChannelReportAsync(
        string? from, string? to, OnlineHubChannelsClient hub, CancellationToken ct)
    {
        // Bounds are passed unchanged to the hub. The reply is always 200, and configured and
        // error tell the client whether a report came back.
        var (report, error) = await hub.GetChannelReportAsync(from, to, ct);
        return Results.Ok(new { configured = hub.Configured, error, report });
    }

    /// <summary>Komisyon = brüt × bp / 10000; oran 0 ya da negatifse 0.</summary>
    internal static long ComputeCommission(long grossMinor, long rateBp) =>
        rateBp > 0 ? grossMinor * rateBp / 10_000 : 0;

    // ---- Modifier eşlemeleri ----

    private static async Task<IResult> ListModifierMapAsync(
        HttpContext http, ClaimsPrincipal user, OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var provider = http.Request.Query["provider"].ToString();
        // Filters the same way as the product map listing: a blank provider becomes null, and any
        // other value is passed untrimmed.
        var rows = await repo.ListModifierMapAsync(
            scope.TenantId, string.IsNullOrWhiteSpace(provider) ? null : provider, ct);
        return Results.Ok(new { modifierMappings = rows });
    }

    private static async Task<IResult> UpsertModifierMapAsync(
        UpsertOnlineModifierMapRequest request, ClaimsPrincipal user, OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        // All three ids are required. The upsert is keyed by tenant only, like product mappings.
        if (string.IsNullOrWhiteSpace(request.ProviderCode) || string.IsNullOrWhiteSpace(request.ProviderModifierId) ||
            string.IsNullOrWhiteSpace(request.ModifierOptionId))
            return Results.BadRequest(new { message = "Sağlayıcı, platform modifier kodu ve modifier opsiyonu zorunludur." });
        var scope = AuthenticatedScope.From(user);
        await repo.UpsertModifierMapAsync(
            scope.TenantId, request.ProviderCode, request.ProviderModifierId, request.ModifierOptionId, ct);
        return Results.Ok(new { ok = true });
    }

    // ---- Mutabakat ----

    private static async Task<IResult> ListSettlementsAsync(
        ClaimsPrincipal user, OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Settlements are listed per tenant and branch, while reconciliation below looks a
        // settlement up by tenant and id.
        var rows = await repo.ListSettlementsAsync(scope.TenantId, scope.BranchId, ct);
        return Results.Ok(new { settlements = rows });
    }

    private static async Task<IResult> CreateSettlementAsync(
        CreateOnlineSettlementRequest request, ClaimsPrincipal user, OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        // A provider and at least one line are required.
        if (string.IsNullOrWhiteSpace(request.ProviderCode) || request.Lines is null || request.Lines.Count == 0)
            return Results.BadRequest(new { message = "Sağlayıcı ve en az bir satır zorunludur." });
        var scope = AuthenticatedScope.From(user);
        // Each request line is copied field by field into a SettlementLineInput. The amounts are
        // stored as given.
        var lines = request.Lines.Select(l =>
            new SettlementLineInput(l.ProviderOrderId, l.GrossMinor, l.CommissionMinor, l.NetMinor, l.Note)).ToList();
        // A blank Source is stored as "MANUAL". The reply carries the new settlement's id.
        var id = await repo.CreateSettlementAsync(
            scope.TenantId, scope.BranchId, request.ProviderCode, request.PeriodStart, request.PeriodEnd,
            string.IsNullOrWhiteSpace(request.Source) ? "MANUAL" : request.Source!, lines, ct);
        return Results.Ok(new { id });
    }

    private static async Task<IResult> ReconcileAsync(
        string id, ClaimsPrincipal user, OnlineMarketplaceRepository repo, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The repository's reconciliation result is returned as is.
        var result = await repo.ReconcileAsync(scope.TenantId, id, ct);
        return Results.Ok(result);
    }

    // ---- Geliştirme aracı: mock sipariş gönder ----

    private static async Task<IResult> SendTestOrderAsync(
        TestOnlineOrderRequest request, ClaimsPrincipal user, OnlineMarketplaceService svc,
        Providers.ProviderRegistry providers, TimeProvider clock, CancellationToken ct)
    {
        // Works only when the registry knows the "mock" provider. Otherwise the request is
        // rejected before anything is built.
        if (!providers.IsKnown("mock"))
            return Results.BadRequest(new { message = "Mock sağlayıcı etkin değil (yalnızca geliştirme yapılandırmasında)." });
        if (request.Items is null || request.Items.Count == 0)
            return Results.BadRequest(new { message = "En az bir kalem gerekli." });

        // Defaults: the order id is "TEST-" plus a ULID from the clock, the payment status is
        // PLATFORM_PREPAID, and the customer name and address are placeholders. A zero or negative
        // quantity becomes 1000. Phone, product code, name and unit price pass through as given.
        var payload = new Providers.MockFoodProvider.MockOrderPayload
        {
            OrderId = string.IsNullOrWhiteSpace(request.OrderId) ? "TEST-" + Domain.Ulid.NewUlid(clock.GetUtcNow()) : request.OrderId,
            PaymentStatus = string.IsNullOrWhiteSpace(request.PaymentStatus) ? "PLATFORM_PREPAID" : request.PaymentStatus,
            CustomerName = request.CustomerName ?? "Test Müşteri",
            CustomerPhone = request.CustomerPhone,
            DeliveryAddress = request.DeliveryAddress ?? "Test Adres",
            Items = request.Items.Select(i => new Providers.MockFoodProvider.MockItem
            {
                ProductCode = i.ProductCode,
                Name = i.Name,
                Quantity = i.Quantity <= 0 ? 1000 : i.Quantity,
                UnitPriceMinor = i.UnitPriceMinor,
            }).ToList(),
        };
        var scope = AuthenticatedScope.From(user);
        // Mock siparişi, gerçek sağlayıcılarla aynı yoldan ham JSON gövdesi olarak alınır.
        var result = await svc.IngestAsync(
            scope, "mock", JsonSerializer.Serialize(payload, Json), "USER", ct);
        // Created returns the order id, the auto-accept flag and the check id. Duplicate, for
        // example the same OrderId sent twice, answers 200 with duplicate = true. Any other
        // outcome is 400, with the outcome's enum name as the code.
        return result.Outcome switch
        {
            IngestOutcome.Created =>
                Results.Ok(new { orderId = result.OrderId, autoAccepted = result.AutoAccepted, checkId = result.CheckId }),
            IngestOutcome.Duplicate => Results.Ok(new { orderId = result.OrderId, duplicate = true }),
            _ => Results.BadRequest(new { message = result.Message, code = result.Outcome.ToString() }),
        };
    }
}
