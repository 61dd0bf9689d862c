/*
 * Exposes the HTTP side of a loyalty-platform integration. Admin routes read and save per-tenant
 * settings and drive the outbox worker, while point-of-sale routes forward identify, enroll,
 * balance, quote, reserve, cancel, scan-pay and app-member calls to an ILoyaltyClient. Every
 * handler first derives the tenant from the caller's claims through AuthenticatedScope, and each
 * repository query and client call uses that tenant id. Client outcomes for the point-of-sale
 * routes come back through ToResult, which turns a LoyaltyResult status into an HTTP status code.
 * Local customer rows are read from cari_hesap with Dapper, mostly through LoadCariAsync, which
 * runs the phone through LoyaltyPhone.ToE164 before it can reach the platform.
 */
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Loyalty.Contract;

namespace Drabeno.LocalCore.Loyalty;

/// <summary>
/// Bölge-platformu sadakat entegrasyonu: yerel yönetsel + POS taraf uçları.
/// POS uçları başarısızlıkta 4xx/503 DÖNER (asla 200-hatası) — satış mutabakatı için.
/// </summary>
public static class LoyaltyPlatformEndpoints
{
    /// <summary>
    /// Routes fall into two permission groups. Settings, status, catalog sync, requeue and
    /// run-cycle need restaurant.menu.manage. The sale-time routes need sale.create, except
    /// reserve, which needs discount.apply because it spends points. The enabled probe needs only
    /// an authenticated user.
    /// </summary>
    public static IEndpointRouteBuilder MapLoyaltyPlatformEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/loyalty/platform/settings", GetSettingsAsync).RequireAuthorization("restaurant.menu.manage");
        app.MapPut("/loyalty/platform/settings", SaveSettingsAsync).RequireAuthorization("restaurant.menu.manage");
        app.MapGet("/loyalty/platform/status", GetStatusAsync).RequireAuthorization("restaurant.menu.manage");
        app.MapPost("/loyalty/platform/sync-catalog", SyncCatalogAsync).RequireAuthorization("restaurant.menu.manage");
        app.MapPost("/loyalty/platform/outbox/requeue-dead", RequeueDeadAsync).RequireAuthorization("restaurant.menu.manage");
        app.MapPost("/loyalty/platform/run-cycle", RunCycleAsync).RequireAuthorization("restaurant.menu.manage");

        app.MapPost("/loyalty/platform/identify", IdentifyAsync).RequireAuthorization("sale.create");
        app.MapPost("/loyalty/platform/enroll", EnrollAsync).RequireAuthorization("sale.create");
        app.MapGet("/loyalty/platform/customers/{customerId}/balance", BalanceAsync).RequireAuthorization("sale.create");
        app.MapPost("/loyalty/platform/quote", QuoteAsync).RequireAuthorization("sale.create");
        app.MapPost("/loyalty/platform/reserve", ReserveAsync).RequireAuthorization("discount.apply");
        app.MapPost("/loyalty/platform/cancel", CancelAsync).RequireAuthorization("sale.create");
        app.MapPost("/loyalty/platform/scan-pay", ScanPayAsync).RequireAuthorization("sale.create");
        app.MapPost("/loyalty/platform/app-member", AppMemberAsync).RequireAuthorization("sale.create");
        // This is a lightweight check for clients that only need to know whether to show loyalty
        // features. It returns just the IsUsable flag of the resolved settings, with no URL or
        // token information.
        app.MapGet("/loyalty/platform/enabled", async (ClaimsPrincipal user, LoyaltySettingsRepository settings, CancellationToken ct) =>
        {
            var scope = AuthenticatedScope.From(user);
            var s = await settings.ResolveAsync(scope.TenantId, ct);
            return Results.Ok(new { enabled = s.IsUsable });
        }).RequireAuthorization();
        return app;
    }

    /// <summary>
    /// Returns the resolved settings next to the LoyaltyOptions defaults so the panel can compare
    /// them. Neither token is ever sent back; only hasToken booleans derived from non-blank values
    /// are returned. catalogSyncMinutes is always taken from the defaults, not from saved settings.
    /// </summary>
    private static async Task<IResult> GetSettingsAsync(ClaimsPrincipal user, LoyaltySettingsRepository settings, LoyaltyOptions defaults, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var s = await settings.ResolveAsync(scope.TenantId, ct);
        return Results.Ok(new
        {
            // Enabled = EFEKTİF (ayarlar ?? env) — UI bunu gösterir.
            enabled = s.Enabled,
            baseUrl = s.BaseUrl,
            hasToken = !string.IsNullOrWhiteSpace(s.AgentToken),
            enabledSince = s.EnabledSince,
            // Harcama (commit) özelliği düğmesi: DB etkin değeri.
            commandsEnabled = s.CommandsEnabled,
            // ORTAM (appsettings/env) — paneldeki "default" referansı.
            defaults = new
            {
                enabled = defaults.Enabled,
                baseUrl = defaults.BaseUrl,
                hasToken = !string.IsNullOrWhiteSpace(defaults.AgentToken),
                commandsEnabled = defaults.CommandsEnabled,
            },
            catalogSyncMinutes = defaults.CatalogSyncMinutes,
        });
    }

    private static async Task<IResult> SaveSettingsAsync(SaveLoyaltyPlatformSettingsRequest request, ClaimsPrincipal user, LoyaltySettingsRepository settings, CancellationToken ct)
    {
        // Only a non-blank override is checked, and it must parse as an absolute URI. For example,
        // "/api" fails here with INVALID_BASE_URL before anything is saved, while a blank value
        // skips the check.
        if (!string.IsNullOrWhiteSpace(request.BaseUrlOverride) && !System.Uri.TryCreate(request.BaseUrlOverride, UriKind.Absolute, out _))
            return Results.BadRequest(new { message = "Geçersiz platform adresi.", errorCode = "INVALID_BASE_URL" });

        var scope = AuthenticatedScope.From(user);
        var token = request.AgentTokenOverride;
        // A blank token in the request is replaced by the currently resolved token. This lets the
        // panel save other fields without resending or wiping the stored token.
        if (string.IsNullOrWhiteSpace(token))
            token = (await settings.ResolveAsync(scope.TenantId, ct)).AgentToken; // kaydedilen değer varsa koru (token unutulmaz)

        // YALNIZ DB'ye yazılır (ortama/env'e DEĞİL) — hızlı mağaza desenindeki panel-tabanlı ayar.
        await settings.SaveAsync(scope.TenantId, request.EnabledOverride, request.BaseUrlOverride, token, scope.UserId, ct, request.CommandsEnabledOverride);
        // SaveAsync receives the override values as sent, so a null Enabled or CommandsEnabled
        // override is passed through rather than replaced.
        return Results.Ok(new { saved = true });
    }

    private static async Task<IResult> GetStatusAsync(ClaimsPrincipal user, LoyaltyOutboxRepository outbox, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Passes through the repository's per-state outbox counts for this tenant (pending,
        // failed, sent, rejected, dead) together with its last error text.
        var s = await outbox.StatsAsync(scope.TenantId, ct);
        return Results.Ok(new { pending = s.Pending, failed = s.Failed, sent = s.Sent, rejected = s.Rejected, dead = s.Dead, lastError = s.LastError });
    }

    private static async Task<IResult> SyncCatalogAsync(ClaimsPrincipal user, LoyaltyOutboxWorker worker, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The response's enqueued value is whatever EnqueueCatalogSyncAsync returns for this
        // tenant.
        var enqueued = await worker.EnqueueCatalogSyncAsync(scope.TenantId, ct);
        return Results.Ok(new { enqueued });
    }

    private static async Task<IResult> RequeueDeadAsync(ClaimsPrincipal user, LoyaltyOutboxRepository outbox, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The response's requeued value is the count returned by the repository for this tenant's
        // dead rows.
        var requeued = await outbox.RequeueDeadAsync(scope.TenantId, ct);
        return Results.Ok(new { requeued });
    }

    private static async Task<IResult> RunCycleAsync(ClaimsPrincipal user, LoyaltyOutboxWorker worker, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Tam recon döngüsü — süpürme + outbox satırları.
        var r = await worker.RunTenantCycleAsync(scope.TenantId, ct);
        return Results.Ok(new { sweptCommits = r.SweptCommits, sweptReturns = r.SweptReturns, sweptCancels = r.SweptCancels, processed = r.Processed });
    }

    /// <summary>
    /// Any combination of identifiers may be sent. The phone is converted with ToE164 first so it
    /// matches the same form that enrollment sends.
    /// </summary>
    private static async Task<IResult> IdentifyAsync(LoyaltyIdentifyRequest request, ClaimsPrincipal user, ILoyaltyClient client, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var result = await client.IdentifyAsync(scope.TenantId, new SearchMembersDto
        {
            Phone = LoyaltyPhone.ToE164(request.Phone),
            ExternalId = request.ExternalId,
            Email = request.Email,
            CardBarcode = request.CardBarcode,
            LoyaltyQr = request.LoyaltyQr
        }, ct);
        return ToResult(result);
    }

    private static async Task<IResult> EnrollAsync(LoyaltyEnrollRequest request, ClaimsPrincipal user, ILoyaltyClient client,
        LoyaltySnapshotBuilder snapshots, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Member data comes from the local customer row, not from the request. The platform
        // ExternalId is the local cari id, which BalanceAsync later searches by. An unknown id for
        // this tenant returns 404 and the platform is not called.
        var cari = await LoadCariAsync(factory, scope.TenantId, request.CustomerId, ct);
        if (cari is null) return Results.NotFound(new { message = "Cari bulunamadı.", errorCode = "CUSTOMER_NOT_FOUND" });

        var result = await client.EnrollAsync(scope.TenantId, new EnrollMemberDto
        {
            ExternalId = cari.Id,
            Phone = cari.Phone,
            Email = cari.Email,
            FullName = cari.Name,
            Source = "maydaypos"
        }, ct);
        return ToResult(result);
    }

    /// <summary>
    /// The linked member is found by searching with ExternalId set to the local cari id, and only
    /// the first array element is used. A failed lookup goes through ToResult. An OK body that is
    /// not an array, or is an empty array, gives linked=false with "0" amounts.
    /// </summary>
    private static async Task<IResult> BalanceAsync(string customerId, ClaimsPrincipal user, ILoyaltyClient client, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var cari = await LoadCariAsync(factory, scope.TenantId, customerId, ct);
        if (cari is null) return Results.NotFound(new { message = "Cari bulunamadı.", errorCode = "CUSTOMER_NOT_FOUND" });

        var result = await client.IdentifyAsync(scope.TenantId, new SearchMembersDto { ExternalId = cari.Id }, ct);
        if (!result.IsOk) return ToResult(result);
        var members = result.Body!.Value;
        if (members.ValueKind != JsonValueKind.Array || members.GetArrayLength() == 0)
            return Results.Ok(new { customerId, linked = false, memberId = (string?)null, spendable = "0", balance = "0" });
        var member = members[0];
        // If the member has no balance property, the default JsonElement has ValueKind Undefined.
        // Both spendable and balance then fall back to "0" through the Object checks below.
        var balance = member.TryGetProperty("balance", out var bm) ? bm : default;
        return Results.Ok(new
        {
            customerId,
            linked = true,
            memberId = member.TryGetProperty("id", out var id) ? id.GetString() : null,
            spendable = balance.ValueKind == JsonValueKind.Object && balance.TryGetProperty("spendable", out var s) ? s.GetString() : "0",
            balance = balance.ValueKind == JsonValueKind.Object && balance.TryGetProperty("balance", out var b) ? b.GetString() : "0"
        });
    }

    /// <summary>
    /// The sale snapshot is bound as raw JSON and forwarded unchanged. This handler does no shape
    /// validation.
    /// </summary>
    private static async Task<IResult> QuoteAsync(System.Text.Json.JsonElement snapshot, ClaimsPrincipal user, ILoyaltyClient client, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var result = await client.QuoteAsync(scope.TenantId, snapshot, ct);
        return ToResult(result);
    }

    private static async Task<IResult> ReserveAsync(LoyaltyReserveRequest request, ClaimsPrincipal user, ILoyaltyClient client, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The request is mapped through BuildReserve, which trims the proof token, turns a blank
        // token into null and copies the selected reward ids into a new list.
        var result = await client.ReserveAsync(scope.TenantId, BuildReserve(request), ct);
        return ToResult(result);
    }

    // Jenerik ödül talebi: reserve gövdesi — birleşik (puanlı) akış:
    // kanıt + puan + seçilen ödül/kampanya kimlikleri TEK talep (ÇIFT DÜŞÜM YOK).
    internal static ReserveDto BuildReserve(LoyaltyReserveRequest request)
        => new()
        {
            ExternalSaleId = request.ExternalSaleId,
            MemberId = request.MemberId,
            QuoteId = request.QuoteId,
            SaleFingerprint = request.SaleFingerprint,
            RequestedPoints = request.RequestedPoints,
            DiscountKurus = request.DiscountKurus,
            SelectedRewardIds = request.SelectedRewardIds is { } ids ? [.. ids] : null,
            // Kanıt jetonu — platform doğrular, yalnız geçerliyse düşer.
            ProofToken = string.IsNullOrWhiteSpace(request.ProofToken) ? null : request.ProofToken.Trim()
        };

    private static async Task<IResult> CancelAsync(LoyaltyCancelRequest request, ClaimsPrincipal user, ILoyaltyClient client, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Only the external sale id and reason are forwarded. The platform identifies the
        // reservation to cancel by the sale id.
        var result = await client.CancelAsync(scope.TenantId, new CancelReservationDto { ExternalSaleId = request.ExternalSaleId, Reason = request.Reason }, ct);
        return ToResult(result);
    }

    private static async Task<IResult> ScanPayAsync(LoyaltyScanPayRequest request, ClaimsPrincipal user, ILoyaltyClient client, CancellationToken ct)
    {
        // Both the QR token and the external sale id must be non-blank. Amount and snapshot are
        // forwarded unchecked in an anonymous object.
        if (string.IsNullOrWhiteSpace(request.Token) || string.IsNullOrWhiteSpace(request.ExternalSaleId))
            return Results.BadRequest(new { message = "Karekod ve satış kimliği zorunludur.", errorCode = "INVALID_SCAN_PAY" });
        var scope = AuthenticatedScope.From(user);
        var result = await client.ScanPayAsync(scope.TenantId, new { token = request.Token, externalSaleId = request.ExternalSaleId, amount = request.Amount, snapshot = request.Snapshot }, ct);
        return ToResult(result);
    }

    private static async Task<IResult> AppMemberAsync(LoyaltyAppMemberRequest request, ClaimsPrincipal user, ILoyaltyClient client, IDbConnectionFactory factory, CancellationToken ct)
    {
        // A blank token is rejected with 400 before the tenant is resolved or the platform is
        // called.
        if (string.IsNullOrWhiteSpace(request.Token)) return Results.BadRequest(new { message = "Karekod okunamadı.", errorCode = "TOKEN_REQUIRED" });
        var scope = AuthenticatedScope.From(user);
        // Kasa ekranı (asıl yol): sepetteki cariyle EŞLEŞTİR → ExternalId gider, platform cariyi bulur/oluşturur
        // (autoCreateByExternalId) ve üyeyi cariye bağlar. cariId bizdeyse doğrudan ExternalId budur (yerel Id).
        string? customerId = string.IsNullOrWhiteSpace(request.CustomerId) ? null : request.CustomerId.Trim();
        // When a customer id is given, it must exist in this tenant or the call stops with 404.
        // This existence check ignores is_active and tip, unlike the candidate query further down.
        if (customerId is not null && await LoadCariAsync(factory, scope.TenantId, customerId, ct) is null)
            return Results.NotFound(new { message = "Cari bulunamadı.", errorCode = "CUSTOMER_NOT_FOUND" });

        var result = await client.LinkAppMemberAsync(scope.TenantId, new LinkAppMemberDto { Token = request.Token.Trim(), ExternalId = customerId, Source = "maydaypos" }, ct);

        System.Text.Json.JsonElement body;
        // Only an OK result with a JSON object body continues. A rejection with HTTP 409 is
        // returned as 409 with message and code, whereas ToResult would turn a rejected 409 into
        // 400. Every other failure goes through ToResult.
        if (result.IsOk && result.Body is { } b && b.ValueKind == System.Text.Json.JsonValueKind.Object)
            body = b;
        else
            return result.Status == LoyaltyStatus.Rejected && result.HttpStatus == 409
                ? Results.Json(new { message = result.ErrorMessage, errorCode = result.ErrorCode }, statusCode: StatusCodes.Status409Conflict)
                : ToResult(result);

        // Platform `externalIds` listesi: adaylardan ilki, yerelde fiilen var olan aktif müşteri cari olmalı.
        if (customerId is null && body.TryGetProperty("externalIds", out var ids) && ids.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            // Non-string entries are dropped, and the platform's order is kept so that the first
            // match wins below.
            var candidates = ids.EnumerateArray().Where(i => i.ValueKind == System.Text.Json.JsonValueKind.String).Select(i => i.GetString()!).ToArray();
            if (candidates.Length > 0)
            {
                using var conn = factory.Create();
                conn.Open();
                // The query keeps only active rows of customer type in this tenant. Returned ids
                // are trimmed at the end and compared ordinally against the candidates.
                var existing = (await conn.QueryAsync<string>(
                    new CommandDefinition("SELECT id FROM cari_hesap WHERE tenant_id=@TenantId AND is_active=1 AND tip IN ('musteri','her_ikisi') AND id IN @Ids",
                        new { TenantId = scope.TenantId, Ids = candidates }, cancellationToken: ct)))
                    .Select(id => id.TrimEnd()).ToHashSet(StringComparer.Ordinal);
                // The first candidate in platform order that exists locally is chosen. For
                // example, with candidates [A, B] where only B is present, customerId becomes B.
                // If none match, customerId stays null.
                customerId = candidates.FirstOrDefault(existing.Contains);
            }
        }

        // Each member field falls back when missing or not a string: name and number to null,
        // points to "0". linked is true only for a JSON true value.
        return Results.Ok(new
        {
            member = new
            {
                id = body.TryGetProperty("memberId", out var mid) ? mid.GetString() : null,
                fullName = body.TryGetProperty("fullName", out var fn) && fn.ValueKind == System.Text.Json.JsonValueKind.String ? fn.GetString() : null,
                membershipNumber = body.TryGetProperty("membershipNumber", out var mnum) && mnum.ValueKind == System.Text.Json.JsonValueKind.String ? mnum.GetString() : null,
                points = body.TryGetProperty("points", out var ent) && ent.ValueKind == System.Text.Json.JsonValueKind.String ? ent.GetString() : "0"
            },
            // Eşleşen mevcut yerel cari kimliği (yoksa null).
            customerId,
            // Platform üyeyi cariye bağladıysa true.
            linked = body.TryGetProperty("linked", out var ln) && ln.ValueKind == System.Text.Json.JsonValueKind.True
        });
    }

    /// <summary>
    /// A non-OK status is never returned as 200. Ok sends the platform body as raw JSON, or the
    /// text null if there is none. Rejected gives 404 only when the platform said 404, otherwise
    /// 400, and includes the body as detail. NotConfigured gives 409. Any other status gives 503.
    /// </summary>
    private static IResult ToResult(LoyaltyResult r) => r.Status switch
    {
        LoyaltyStatus.Ok => Results.Content(r.Body?.GetRawText() ?? "null", "application/json"),
        LoyaltyStatus.Rejected => Results.Json(new { message = r.ErrorMessage, errorCode = r.ErrorCode, detail = r.Body }, statusCode: r.HttpStatus == 404 ? 404 : 400),
        LoyaltyStatus.NotConfigured => Results.Json(new { message = r.ErrorMessage, errorCode = r.ErrorCode }, statusCode: 409),
        _ => Results.Json(new { message = r.ErrorMessage, errorCode = r.ErrorCode }, statusCode: 503),
    };

    /// <summary>
    /// Looks up one row by id and tenant, with no active or type filter, and returns null when
    /// nothing matches. Dapper's QuerySingleOrDefaultAsync throws if more than one row matches.
    /// </summary>
    private static async Task<CariRef?> LoadCariAsync(IDbConnectionFactory factory, string tenantId, string customerId, CancellationToken ct)
    {
        using var conn = factory.Create();
        conn.Open();
        var cari = await conn.QuerySingleOrDefaultAsync<CariRef>(
            new CommandDefinition("SELECT id AS Id, unvan AS Name, telefon AS Phone, eposta AS Email FROM cari_hesap WHERE id=@Id AND tenant_id=@TenantId", new { Id = customerId, TenantId = tenantId }, cancellationToken: ct));
        if (cari is null) return null;
        // The stored phone is rewritten through ToE164 on the returned object only; the database
        // row is not changed.
        cari.Phone = LoyaltyPhone.ToE164(cari.Phone);
        return cari;
    }

    /// <summary>
    /// Holds the fields that the query aliases as Id, Name, Phone and Email. Dapper maps the
    /// columns to these properties by those aliases.
    /// </summary>
    private sealed class CariRef
    {
        public string Id { get; set; } = "";
        public string? Name { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
    }
}
