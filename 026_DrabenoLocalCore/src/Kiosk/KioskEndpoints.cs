/*
 * Maps the kiosk HTTP API onto a route builder and implements each handler as a thin adapter over
 * kiosk services, repositories and a few direct SQL reads. Every handler except token issuance
 * builds an AuthenticatedScope from the signed-in principal, so tenant, branch, terminal and user
 * come from the token and not from the request; ListConfigsAsync also accepts an optional branchId
 * query value. Most mutating handlers run inside Guard, which turns a KioskValidationException
 * into a JSON body with a code and message and the exception's status code. Session responses are
 * projected through ToView, and ReasonFor supplies a customer-facing reason derived from the
 * session state. Admin-screen operations first call the PIN-gated unlock endpoint to get a ticket,
 * then send that ticket in a header that RequireTicket checks.
 */
using System.Net;
using System.Security.Claims;
using System.Linq;
using Dapper;
using Microsoft.AspNetCore.Http.Features;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.BearerToken;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.RateLimiting;

namespace Drabeno.LocalCore.Kiosk;

// Kiosk HTTP yüzeyi. Tüm akış bu uçların arkasında.
// Her endpoint:
//   • kiosk.* scope'u ister;
//   • tenant/branch/terminal'i yalnız token claim'inden alır;
//   • FE'ye her zaman TEKNİK NEDEN yerine MÜŞTERİ MESAJI gider.
public static class KioskEndpoints
{
    /// <summary>
    /// Registers every kiosk route and returns the same builder so calls can be chained. The
    /// session lifecycle routes need KioskSessionManage, config and catalog reads need
    /// KioskCatalogRead, checkout alone needs KioskCheckout, and provisioning, config, bundle and
    /// upsell administration need KioskConfigManage. The report route names the "report.view"
    /// policy as a literal string. Token issuance and admin unlock both use the "login" rate-limit
    /// policy.
    /// </summary>
    public static IEndpointRouteBuilder MapKioskEndpoints(this IEndpointRouteBuilder app)
    {
        // Kimlik verme: anonim, "login" hız limiti politikasıyla.
        app.MapPost("/kiosk/auth/token", IssueTokenAsync)
            .RequireRateLimiting("login")
            .AllowAnonymous();

        // Despite being a GET, this route has side effects. It expires idle sessions, reconciles
        // orphan drafts and consumes any pending shell action, so repeated calls do not all return
        // the same body.
        app.MapGet("/kiosk/terminal/state", TerminalStateAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);
        app.MapGet("/kiosk/config", GetEffectiveConfigAsync)
            .RequireAuthorization(Permissions.KioskCatalogRead);

        // Starting a session and every later session step share KioskSessionManage. Only the
        // checkout route further down switches to the separate KioskCheckout permission.
        app.MapPost("/kiosk/sessions", StartSessionAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);
        app.MapGet("/kiosk/sessions/{id}", GetSessionAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);
        app.MapPost("/kiosk/sessions/{id}/heartbeat", HeartbeatAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);
        app.MapPut("/kiosk/sessions/{id}/preferences", SetPreferencesAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);
        app.MapPost("/kiosk/sessions/{id}/cancel", CancelSessionAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);
        app.MapPost("/kiosk/sessions/{id}/ack", AcknowledgeAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);

        app.MapGet("/kiosk/catalog", GetCatalogAsync)
            .RequireAuthorization(Permissions.KioskCatalogRead);
        app.MapGet("/kiosk/catalog/images/{fileName}", GetCatalogImageAsync)
            .RequireAuthorization(Permissions.KioskCatalogRead);

        app.MapPut("/kiosk/sessions/{id}/cart", UpdateCartAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);
        // This is the only session route that needs KioskCheckout. A token that can manage
        // sessions but lacks this permission can build a cart and still be refused at checkout.
        app.MapPost("/kiosk/sessions/{id}/checkout", CheckoutAsync)
            .RequireAuthorization(Permissions.KioskCheckout);
        app.MapPost("/kiosk/sessions/{id}/back-to-cart", BackToCartAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);

        // ── Provision & config (kiosk cihaz kimliği + FE config) ─
        app.MapPost("/kiosk/admin/provision", ProvisionAsync)
            .RequireAuthorization(Permissions.KioskConfigManage);
        // Deprovision reads the terminal id from a KioskProvisionRequest body, the same request
        // type that provision uses.
        app.MapPost("/kiosk/admin/deprovision", DeprovisionAsync)
            .RequireAuthorization(Permissions.KioskConfigManage);
        app.MapGet("/kiosk/terminals", ListTerminalsAsync)
            .RequireAuthorization(Permissions.KioskConfigManage);
        app.MapGet("/kiosk/configs", ListConfigsAsync)
            .RequireAuthorization(Permissions.KioskConfigManage);
        app.MapPut("/kiosk/configs", UpsertConfigAsync)
            .RequireAuthorization(Permissions.KioskConfigManage);
        app.MapPut("/kiosk/configs/admin-pin", SetAdminPinAsync)
            .RequireAuthorization(Permissions.KioskConfigManage);

        // Bundle & cross-sell
        app.MapGet("/kiosk/bundles", ListBundlesAsync)
            .RequireAuthorization(Permissions.KioskConfigManage);
        app.MapPut("/kiosk/bundles", UpsertBundleAsync)
            .RequireAuthorization(Permissions.KioskConfigManage);
        app.MapDelete("/kiosk/bundles/{id}", DeleteBundleAsync)
            .RequireAuthorization(Permissions.KioskConfigManage);
        app.MapGet("/kiosk/upsell-rules", ListUpsellRulesAsync)
            .RequireAuthorization(Permissions.KioskConfigManage);
        // Upsell rule writes and deletes pass through QrMenuPublishTriggerFilter after the handler
        // runs. The bundle routes above do not carry this filter.
        app.MapPut("/kiosk/upsell-rules", UpsertUpsellRuleAsync)
            .RequireAuthorization(Permissions.KioskConfigManage)
            .AddEndpointFilter<Drabeno.LocalCore.Restaurant.QrMenuPublishTriggerFilter>();
        app.MapDelete("/kiosk/upsell-rules/{id}", DeleteUpsellRuleAsync)
            .RequireAuthorization(Permissions.KioskConfigManage)
            .AddEndpointFilter<Drabeno.LocalCore.Restaurant.QrMenuPublishTriggerFilter>();

        // Operasyon & dolandırıcılık bakışı
        app.MapGet("/kiosk/reports/summary", ReportSummaryAsync)
            .RequireAuthorization("report.view");

        // ── Yönetici: PIN-kapılı ayar/sync kaynağı ──
        app.MapPost("/kiosk/admin/unlock", AdminUnlockAsync)
            .RequireAuthorization(Permissions.KioskSessionManage)
            .RequireRateLimiting("login");
        // Lock needs only the session permission and no admin ticket. The four routes after it
        // also check the ticket inside their handlers.
        app.MapPost("/kiosk/admin/lock", AdminLockAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);
        app.MapGet("/kiosk/admin/status", AdminStatusAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);
        app.MapPost("/kiosk/admin/out-of-service", AdminOutOfServiceAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);
        app.MapPost("/kiosk/admin/sync", AdminSyncAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);
        app.MapPost("/kiosk/admin/shell-action", AdminShellActionAsync)
            .RequireAuthorization(Permissions.KioskSessionManage);

        // Returns the builder passed in so that more mappings can be chained onto it.
        return app;
    }

    // ── /kiosk/auth/token ───────────────────────────────────────────────

    private static async Task<IResult> IssueTokenAsync(
        KioskTokenRequest request,
        HttpContext http,
        KioskIdentityService identity,
        TimeProvider clock,
        CancellationToken ct)
    {
        // Yalnız loopback istemci: diğer adresler için bu ucun
        // var olduğu anlaşılmaz (404).
        var peer = http.Connection.RemoteIpAddress;
        if (peer is not null && !IPAddress.IsLoopback(peer))
        {
            return Results.NotFound();
        }
        // The identity service yields null when the credential does not authenticate. The `is not
        // { } user` pattern handles that null and binds the non-null result to user in one step.
        var identityResult = await identity.AuthenticateAsync(request, ct);
        if (identityResult is not { } user)
        {
            // 401: kimlik doğrulanamadı.
            return Results.Json(
                new { code = "KIOSK_CREDENTIAL_INVALID",
                      message = "Kiosk kimliği doğrulanamadı." },
                statusCode: StatusCodes.Status401Unauthorized);
        }

        // The token lifetime is fixed at issue time. For example, issued at 10:00:00 UTC it
        // expires at 10:30:00 UTC. AllowRefresh is false, so the kiosk must request a new token
        // once it expires.
        var binding = new AuthenticationProperties
        {
            // Ömür bu ISSUE anından hesaplanır; refresh yok.
            IssuedUtc = clock.GetUtcNow(),
            ExpiresUtc = clock.GetUtcNow().AddMinutes(30),
            AllowRefresh = false
        };
        // Signing in with the bearer token scheme makes ASP.NET Core's bearer token handler write
        // the token response. The handler never builds a token body itself.
        return Results.SignIn(user.CreatePrincipal(), binding,
            BearerTokenDefaults.AuthenticationScheme);
    }

    // ── /kiosk/terminal/state ───────────────────────────────────────────

    private static async Task<IResult> TerminalStateAsync(
        ClaimsPrincipal user,
        KioskConfigRepository configs,
        KioskReadinessService readiness,
        KioskSessionService sessions,
        KioskCheckoutService checkout,
        IDbConnectionFactory factory,
        TimeProvider clock,
        KioskReadinessTracker tracker,
        KioskShellSignals signals,
        CancellationToken ct)
    {
        // All reads below are scoped to the tenant, branch and terminal carried in the token
        // claims.
        var scope = AuthenticatedScope.From(user);
        // Idle timeout burada da uygulanır.
        await sessions.ExpireIdleAsync(scope.TenantId, scope.TerminalId, ct);
        // Önceki süreçten kalan yetim taslaklar uzlaştırılır.
        await checkout.ReconcileOrphanDraftsAsync(scope, ct);

        // Config + sürüm + terminal türü + aktif oturum tek bağlantıda okunur.
        using var conn = factory.Create();
        // The connection is opened synchronously and shared by the config, version, terminal-kind
        // and active-session reads. Idle expiry and orphan reconciliation ran before it, so the
        // active session read here already reflects both.
        conn.Open();
        var config = await configs.ResolveAsync(conn, scope.TenantId,
            scope.BranchId, scope.TerminalId, ct);
        var version = await configs.VersionAsync(conn, scope.TenantId,
            scope.BranchId, scope.TerminalId, ct);
        // Terminal türü FE'ye iletilir; bulunamazsa "?".
        var kindSql = "SELECT terminal_kind FROM terminals WHERE id=@Id";
        // ExecuteScalarAsync returns null when no terminal row matches the id, and that null
        // becomes "?". The query is keyed only on the terminal id from the token.
        var kind = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                kindSql, new { Id = scope.TerminalId },
                cancellationToken: ct))
            ?? "?";
        var active = await sessions.GetActiveAsync(conn, scope, ct);

        // The verdict decides the shell state. Ready maps to READY, a not-ready reason of
        // "kiosk_disabled" maps to DISABLED, and any other not-ready reason, including a null one,
        // maps to OUT_OF_SERVICE.
        var verdict = await readiness.EvaluateAsync(scope, config, ct);
        var shellState = verdict.Ready
            ? "READY"
            : verdict.Reason == "kiosk_disabled"
                ? "DISABLED"
                : "OUT_OF_SERVICE";
        // The tracker records the verdict with the current time and whether a session is active.
        // It is called on every state check, so it reflects the terminal's most recent poll.
        tracker.Observe(scope.TerminalId, verdict, active is not null, clock.GetUtcNow());

        // The view carries both the customer-facing Reason and the TechnicalReason from the
        // verdict. The active session's reason comes from ReasonFor. ConfigVersion lets the client
        // see when the config has changed. Because signals.Consume removes the pending action,
        // only the first state call after a shell action is queued receives it.
        return Results.Ok(new KioskTerminalStateView(
            Status: shellState,
            Reason: verdict.Reason,
            TechnicalReason: verdict.TechnicalReason,
            TerminalId: scope.TerminalId,
            TerminalKind: kind,
            ActiveSession: active?.ToView(ReasonFor(active)),
            ConfigVersion: version,
            CheckedAt: clock.GetUtcNow(),
            // Bekleyen shell komutu varsa teslim edilir ve temizlenir.
            ShellAction: signals.Consume(scope.TerminalId)));
    }

    // ── /kiosk/config ──────────────────────────────────────────────────

    private static async Task<IResult> GetEffectiveConfigAsync(
        ClaimsPrincipal user, KioskConfigRepository configs, CancellationToken ct)
    {
        // Returns the config as resolved for this terminal's tenant, branch and terminal, without
        // overlaying anything here.
        var scope = AuthenticatedScope.From(user);
        var config = await configs.ResolveAsync(
            scope.TenantId, scope.BranchId, scope.TerminalId, ct);
        return Results.Ok(config);
    }

    // ── /kiosk/sessions ─────────────────────────────────────────────────

    private static Task<IResult> StartSessionAsync(
        KioskStartSessionRequest request,
        ClaimsPrincipal user,
        KioskSessionService sessions,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // A missing body is replaced with a request whose two fields are null, so the service
            // always receives a non-null request. The 201 response carries a Location of
            // /kiosk/sessions/{id} and a view with no reason.
            var row = await sessions.StartAsync(
                AuthenticatedScope.From(user),
                request ?? new KioskStartSessionRequest(null, null),
                ct);
            return Results.Created(
                "/kiosk/sessions/" + row.Id, row.ToView(reason: null));
        });

    private static Task<IResult> GetSessionAsync(
        string id,
        ClaimsPrincipal user,
        KioskSessionService sessions,
        CancellationToken ct) =>
        Guard(async () =>
        {
            var row = await sessions.GetAsync(
                AuthenticatedScope.From(user), id, ct);
            // A session the service does not find for this scope returns a 404 with
            // KIOSK_SESSION_NOT_FOUND. A found session is returned with the reason ReasonFor
            // derives from its state.
            return row is null
                ? Results.Json(
                    new { code = "KIOSK_SESSION_NOT_FOUND",
                          message = "Oturum bulunamadı." },
                    statusCode: StatusCodes.Status404NotFound)
                : Results.Ok(row.ToView(ReasonFor(row)));
        });

    private static Task<IResult> HeartbeatAsync(
        string id,
        ClaimsPrincipal user,
        KioskSessionService sessions,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // The heartbeat is delegated to TouchAsync. A validation failure there surfaces
            // through Guard with the exception's own status code.
            var row = await sessions.TouchAsync(
                AuthenticatedScope.From(user), id, ct);
            return Results.Ok(row.ToView(reason: null));
        });

    private static Task<IResult> SetPreferencesAsync(
        string id,
        KioskStartSessionRequest request,
        ClaimsPrincipal user,
        KioskSessionService sessions,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // This reuses the start-session request shape but forwards only Language and
            // ServiceMode. Unlike StartSessionAsync, it has no fallback when the body is null.
            var row = await sessions.SetPreferencesAsync(
                AuthenticatedScope.From(user),
                id,
                request.Language,
                request.ServiceMode,
                ct);
            return Results.Ok(row.ToView(reason: null));
        });

    private static Task<IResult> CancelSessionAsync(
        string id,
        ClaimsPrincipal user,
        KioskCheckoutService checkout,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // Cancellation goes through the checkout service rather than the session service, as
            // do the cart and back-to-cart steps.
            var row = await checkout.CancelAsync(
                AuthenticatedScope.From(user), id, ct);
            return Results.Ok(row.ToView(reason: null));
        });

    private static Task<IResult> BackToCartAsync(
        string id,
        ClaimsPrincipal user,
        KioskCheckoutService checkout,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // Oturum sepete geri döner; müşteri sepeti düzenleyip yeniden
            // ödemeye geçebilir.
            var row = await checkout.BackToCartAsync(
                AuthenticatedScope.From(user), id, ct);
            return Results.Ok(row.ToView(reason: null));
        });

    private static Task<IResult> AcknowledgeAsync(
        string id,
        ClaimsPrincipal user,
        KioskSessionService sessions,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // Acknowledge is handled by the session service and answers with a view that has no
            // reason.
            var row = await sessions.AcknowledgeAsync(
                AuthenticatedScope.From(user), id, ct);
            return Results.Ok(row.ToView(reason: null));
        });

    // ── /kiosk/catalog ──────────────────────────────────────────────────

    private static async Task<IResult> GetCatalogAsync(
        ClaimsPrincipal user,
        HttpContext http,
        KioskCatalogService catalog,
        KioskConfigRepository configs,
        CancellationToken ct)
    {
        // The full catalog is loaded and its ETag computed before the header comparison. A 304
        // therefore saves only the response payload, not the server's work.
        var scope = AuthenticatedScope.From(user);
        var config = await configs.ResolveAsync(
            scope.TenantId, scope.BranchId, scope.TerminalId, ct);
        var view = await catalog.LoadAsync(scope, config, ct);

        // Katalog ETag: FE If-None-Match ile gönderir, eşitse 304 + payload
        // yok (FE önbellekteki kataloğu kullanmaya devam eder).
        if (http.Request.Headers.IfNoneMatch.ToString() == view.ETag)
        {
            // The comparison is an exact string match on the whole If-None-Match header. A weak
            // tag, a quoted variant or a list of several tags does not match, and the full catalog
            // is returned.
            return Results.StatusCode(StatusCodes.Status304NotModified);
        }

        http.Response.Headers.ETag = view.ETag;
        // no-cache lets the client store the catalog but makes it revalidate on each request,
        // which is what drives the If-None-Match round trip above.
        http.Response.Headers.CacheControl = "no-cache";
        return Results.Ok(view);
    }

    /// <summary>
    /// The image lookup uses only the tenant id from the token. The optional w query value is
    /// passed through unchanged, and a null w reaches ServeAsync as null.
    /// </summary>
    private static Task<IResult> GetCatalogImageAsync(
        string fileName,
        int? w,
        ClaimsPrincipal user,
        IDbConnectionFactory factory,
        Drabeno.LocalCore.Infrastructure.IAppDataPaths appDataPaths,
        HttpContext http,
        CancellationToken ct) =>
        CatalogProductImages.ServeAsync(
            fileName,
            w,
            AuthenticatedScope.From(user).TenantId,
            factory,
            appDataPaths,
            http,
            ct);

    // ── /kiosk/sessions/{id}/cart ───────────────────────────────────────

    private static Task<IResult> UpdateCartAsync(
        string id,
        KioskCartUpdateRequest request,
        ClaimsPrincipal user,
        KioskCheckoutService checkout,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // The cart update is sent to the checkout service together with the session id from
            // the route.
            var row = await checkout.UpdateCartAsync(
                AuthenticatedScope.From(user), id, request, ct);
            return Results.Ok(row.ToView(reason: null));
        });

    private static Task<IResult> CheckoutAsync(
        string id,
        HttpContext http,
        ClaimsPrincipal user,
        KioskCheckoutService checkout,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // Idempotency-Key başlığı oturum id'sine EŞİT olmalı
            // (çift tık / timeout sonrası retry aynı oturumu hedefler).
            var key = http.Request.Headers["Idempotency-Key"].ToString();
            // The comparison is ordinal and case-sensitive, and a missing header reads as an empty
            // string. For id "abc", the header "abc" passes, while "ABC" or no header at all
            // returns 400.
            if (!string.Equals(key, id, StringComparison.Ordinal))
            {
                return Results.Json(
                    new { code = "KIOSK_IDEMPOTENCY_KEY_REQUIRED",
                          message = "Idempotency-Key başlığı oturum kimliğine eşit olmalı." },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            // A blocked outcome returns 409 with the reason, the session view and the cart items
            // that have issues. Otherwise the response is 202 with a Location pointing to the
            // session.
            var outcome = await checkout.CheckoutAsync(
                AuthenticatedScope.From(user), id, ct);
            if (outcome.Blocked)
            {
                // Ödeme denenmedi (409). FE reason'u müşteri diline çevirir;
                // cartWithIssues sorunlu kalemleri taşır.
                return Results.Json(
                    new { code = "KIOSK_CHECKOUT_BLOCKED",
                          reason = outcome.Reason,
                          session = outcome.Session.ToView(outcome.Reason),
                          cartWithIssues = outcome.CartWithIssues },
                    statusCode: StatusCodes.Status409Conflict);
            }
            return Results.Accepted(
                "/kiosk/sessions/" + id, outcome.Session.ToView(reason: null));
        });

    // ── Provision (kiosk cihaz kimliği) ─────────────────────────────────

    private static Task<IResult> ProvisionAsync(
        KioskProvisionRequest request,
        ClaimsPrincipal user,
        KioskIdentityService identity,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // RotateSecret is a nullable bool, so comparing it with true turns null into false.
            // The TerminalId null-forgiving operator only silences the compiler and does not check
            // for null.
            var response = await identity.ProvisionAsync(
                AuthenticatedScope.From(user),
                request.TerminalId!,
                request.RotateSecret == true,
                ct);
            return Results.Ok(response);
        });

    private static Task<IResult> DeprovisionAsync(
        KioskProvisionRequest request,
        ClaimsPrincipal user,
        KioskIdentityService identity,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // A successful deprovision returns 204 with no body.
            await identity.DeprovisionAsync(
                AuthenticatedScope.From(user), request.TerminalId!, ct);
            return Results.NoContent();
        });

    // ── Config CRUD ─────────────────────────────────────────────────────

    private static async Task<IResult> ListConfigsAsync(
        ClaimsPrincipal user, KioskConfigRepository configs,
        string? branchId, CancellationToken ct)
    {
        // The tenant comes from the token, but the branch filter is the optional branchId query
        // value. It may be null, in which case the repository decides what to list.
        var scope = AuthenticatedScope.From(user);
        var rows = await configs.ListAsync(scope.TenantId, branchId, ct);
        // Each row is labelled "branch" or "terminal" depending on whether it has a TerminalId.
        // The credential hash itself is never returned, only whether one exists as the provisioned
        // flag, along with the credential and row versions.
        return Results.Ok(
            rows.Select(r => new
            {
                r.Id, r.BranchId, r.TerminalId,
                config = r.ToConfig(r.TerminalId is null ? "branch" : "terminal"),
                provisioned = r.CredentialHash is not null,
                r.CredentialVersion, r.RowVersion
            }));
    }

    private static Task<IResult> UpsertConfigAsync(
        KioskConfigUpsertRequest request,
        ClaimsPrincipal user,
        KioskConfigRepository configs,
        CancellationToken ct) =>
        Guard(async () =>
        {
            var scope = AuthenticatedScope.From(user);
            // The upsert is scoped to the token's tenant and branch and records the calling user's
            // id. The response has the same shape as each row of the config list.
            var row = await configs.UpsertAsync(
                scope.TenantId, scope.BranchId, request, scope.UserId, ct);
            return Results.Ok(new
            {
                row.Id, row.BranchId, row.TerminalId,
                config = row.ToConfig(row.TerminalId is null ? "branch" : "terminal"),
                provisioned = row.CredentialHash is not null,
                row.CredentialVersion, row.RowVersion
            });
        });

    // Oturum durumunun "neden"i → oturum kartındaki customerMessage'a:
    // yalnız haber verilmesi gereken durumlara anlamlı bir neden; diğerleri null.
    private static string? ReasonFor(KioskSessionService.Row? row) =>
        row?.State switch
        {
            "PAYMENT_DECLINED" =>
                row.LastErrorCode == "USER_CANCELLED"
                    ? "payment_cancelled"
                    : "card_declined",
            "RESULT_UNKNOWN" => "result_unknown",
            "EXPIRED" => "idle_timeout",
            "CANCELLED" =>
                row.LastErrorCode == "PAYMENT_PENDING_TIMEOUT"
                    ? "idle_timeout"
                    : null,
            "OUT_OF_SERVICE" => "device_not_ready",
            _ => null
        };

    // Domain hatası → HTTP çevirisi (kod + müşteri mesajı gövdede,
    // durum kodu istisnadan).
    private static async Task<IResult> Guard(Func<Task<IResult>> action)
    {
        // Only KioskValidationException is translated into a response. Any other exception
        // propagates to the ASP.NET Core pipeline unchanged.
        try
        {
            return await action();
        }
        catch (KioskValidationException ex)
        {
            return Results.Json(
                new { code = ex.Code, message = ex.Message },
                statusCode: ex.StatusCode);
        }
    }

    // ── /kiosk/configs/admin-pin ────────────────────────────────────────

    private static Task<IResult> SetAdminPinAsync(
        KioskAdminPinRequest request,
        ClaimsPrincipal user,
        KioskConfigRepository configs,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // A blank or whitespace TerminalId is sent as null and any other value is trimmed. A
            // blank PIN is sent as null and the response then reports pinSet as false. For
            // example, " 1234 " is stored as "1234" and gives pinSet true.
            var scope = AuthenticatedScope.From(user);
            await configs.SetAdminPinAsync(
                scope.TenantId,
                scope.BranchId,
                string.IsNullOrWhiteSpace(request.TerminalId) ? null : request.TerminalId.Trim(),
                string.IsNullOrWhiteSpace(request.Pin) ? null : request.Pin.Trim(),
                scope.UserId,
                ct);
            return Results.Ok(new { ok = true, pinSet = !string.IsNullOrWhiteSpace(request.Pin) });
        });

    // ── /kiosk/admin/unlock|lock|status ────────────────────────────────

    private static async Task<IResult> AdminUnlockAsync(
        KioskAdminUnlockRequest request,
        ClaimsPrincipal user,
        KioskAdminService admin,
        CancellationToken ct)
    {
        // The request may be null here, in which case a null PIN is passed to the admin service.
        var scope = AuthenticatedScope.From(user);
        var result = await admin.UnlockAsync(scope, request?.Pin, ct);
        if (result.Ok)
        {
            return Results.Ok(new { ticket = result.Ticket, expiresAt = result.ExpiresAt });
        }
        // KIOSK_ADMIN_LOCKED becomes 429 and KIOSK_ADMIN_PIN_NOT_SET becomes 409. Any other
        // failure code, such as a wrong PIN, becomes 401. The body includes retryAfter so the
        // admin screen can show the wait.
        var statusCode = result.Code == "KIOSK_ADMIN_LOCKED"
            ? StatusCodes.Status429TooManyRequests
            : result.Code == "KIOSK_ADMIN_PIN_NOT_SET"
                ? StatusCodes.Status409Conflict
                : StatusCodes.Status401Unauthorized;
        return Results.Json(
            new { code = result.Code, message = result.Message, retryAfter = result.RetryAfterSeconds },
            statusCode: statusCode);
    }

    /// <summary>
    /// The Async suffix aside, this handler is synchronous and needs no ticket. It locks the
    /// terminal named in the token.
    /// </summary>
    private static IResult AdminLockAsync(ClaimsPrincipal user, KioskAdminService admin)
    {
        admin.Lock(AuthenticatedScope.From(user).TerminalId);
        return Results.Ok(new { ok = true });
    }

    // Yönetici endpoint'lerinin paylaştığı kapı: geçerli ticket yoksa 401.
    private static IResult? RequireTicket(HttpContext http, ClaimsPrincipal user, KioskAdminService admin)
    {
        // Returns null when the ticket is valid. Callers treat any non-null result as the denial
        // response to return at once. A missing header reaches IsTicketValid as an empty string,
        // and validation is bound to the token's terminal id.
        var scope = AuthenticatedScope.From(user);
        var ticket = http.Request.Headers["X-Kiosk-Admin-Ticket"].ToString();
        if (!admin.IsTicketValid(scope.TerminalId, ticket))
        {
            return Results.Json(
                new { code = "KIOSK_ADMIN_TICKET_REQUIRED", message = "Yönetici oturumu yok ya da süresi doldu." },
                statusCode: StatusCodes.Status401Unauthorized);
        }
        return null;
    }

    private static async Task<IResult> AdminStatusAsync(
        HttpContext http,
        ClaimsPrincipal user,
        KioskAdminService admin,
        KioskConfigRepository configs,
        KioskReadinessService readiness,
        CancellationToken ct)
    {
        // The ticket is checked before any config or readiness work. The config and verdict passed
        // to StatusAsync are computed the same way as in the terminal state endpoint.
        if (RequireTicket(http, user, admin) is { } denied) return denied;
        var scope = AuthenticatedScope.From(user);
        var config = await configs.ResolveAsync(scope.TenantId, scope.BranchId, scope.TerminalId, ct);
        var verdict = await readiness.EvaluateAsync(scope, config, ct);
        var status = await admin.StatusAsync(scope, config, verdict, ct);
        return Results.Ok(status);
    }

    private static Task<IResult> AdminOutOfServiceAsync(
        KioskAdminOutOfServiceRequest request,
        HttpContext http,
        ClaimsPrincipal user,
        KioskAdminService admin,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // The ticket check runs inside Guard, so both a ticket denial and a validation
            // exception from the service become JSON responses. The cause is always passed as
            // "admin_screen".
            if (RequireTicket(http, user, admin) is { } denied) return denied;
            await admin.SetOutOfServiceAsync(
                AuthenticatedScope.From(user), request.Forced, "admin_screen", ct);
            return Results.Ok(new { ok = true, forced = request.Forced });
        });

    // "Yapılandırmayı yenile": config ve katalog yeniden yüklenir, katalog
    // özeti (ürün/kategori sayısı, etag) döner ve eylem kaydedilir.
    private static Task<IResult> AdminSyncAsync(
        HttpContext http,
        ClaimsPrincipal user,
        KioskAdminService admin,
        KioskConfigRepository configs,
        KioskCatalogService catalog,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // The catalog is reloaded through the same path as GET /kiosk/catalog. The response
            // carries only the product and category counts and the ETag, not the catalog itself.
            if (RequireTicket(http, user, admin) is { } denied) return denied;
            var scope = AuthenticatedScope.From(user);
            var config = await configs.ResolveAsync(scope.TenantId, scope.BranchId, scope.TerminalId, ct);
            var view = await catalog.LoadAsync(scope, config, ct);
            await admin.RecordShellActionAsync(scope, "sync", "admin_screen", ct);
            return Results.Ok(new
            {
                ok = true,
                products = view.Products.Count,
                categories = view.Categories.Count,
                etag = view.ETag
            });
        });

    private static Task<IResult> AdminShellActionAsync(
        KioskAdminShellActionRequest request,
        HttpContext http,
        ClaimsPrincipal user,
        KioskAdminService admin,
        CancellationToken ct) =>
        Guard(async () =>
        {
            if (RequireTicket(http, user, admin) is { } denied) return denied;
            // The action is trimmed and lowercased before matching, so " Restart " becomes
            // "restart". A missing action becomes null and falls through to the 400 below.
            var action = request.Action?.Trim().ToLowerInvariant();
            if (action is not ("restart" or "exit"))
            {
                return Results.Json(
                    new { code = "KIOSK_SHELL_ACTION_INVALID", message = "action: restart | exit" },
                    statusCode: StatusCodes.Status400BadRequest);
            }
            var scope = AuthenticatedScope.From(user);
            // The action is recorded first and the terminal is locked afterwards. The response
            // echoes the normalized action.
            await admin.RecordShellActionAsync(scope, action, "admin_screen", ct);
            // Lock: komut uygulanırken ekran PIN arkasında kalsın.
            admin.Lock(scope.TerminalId);
            return Results.Ok(new { ok = true, action });
        });

    // ── Bundle CRUD ─────────────────────────────────────────────────────

    private static async Task<IResult> ListBundlesAsync(
        ClaimsPrincipal user, KioskBundleService bundles,
        Drabeno.LocalCore.Data.IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The list is scoped to the token's tenant, with branchId passed as null and onlyActive
        // set to true, on a connection this handler opens and disposes.
        var rows = await bundles.ListAsync(conn, scope.TenantId, branchId: null, onlyActive: true, ct);
        return Results.Ok(new { bundles = rows });
    }

    private static Task<IResult> UpsertBundleAsync(
        KioskBundleService.BundleUpsertRequest request,
        ClaimsPrincipal user,
        KioskBundleService bundles,
        CancellationToken ct) =>
        Guard(async () =>
        {
            var row = await bundles.UpsertAsync(AuthenticatedScope.From(user), request, ct);
            return Results.Ok(row);
        });

    private static async Task<IResult> DeleteBundleAsync(
        string id, ClaimsPrincipal user, KioskBundleService bundles, CancellationToken ct)
    {
        // DeleteAsync reports whether a bundle was found for this scope: 204 when one was found,
        // plain 404 when not.
        var found = await bundles.DeleteAsync(AuthenticatedScope.From(user), id, ct);
        return found ? Results.NoContent() : Results.NotFound();
    }

    // ── Upsell rule CRUD ────────────────────────────────────────────────

    private static async Task<IResult> ListUpsellRulesAsync(
        ClaimsPrincipal user, KioskUpsellService upsell,
        Drabeno.LocalCore.Data.IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Uses the same listing arguments as the bundle list: tenant from the token, null branch
        // and active rules only.
        var rows = await upsell.ListAsync(conn, scope.TenantId, branchId: null, onlyActive: true, ct);
        return Results.Ok(new { rules = rows });
    }

    private static Task<IResult> UpsertUpsellRuleAsync(
        KioskUpsellService.RuleUpsertRequest request,
        ClaimsPrincipal user,
        KioskUpsellService upsell,
        CancellationToken ct) =>
        Guard(async () =>
        {
            var row = await upsell.UpsertAsync(AuthenticatedScope.From(user), request, ct);
            return Results.Ok(row);
        });

    private static async Task<IResult> DeleteUpsellRuleAsync(
        string id, ClaimsPrincipal user, KioskUpsellService upsell, CancellationToken ct)
    {
        // As with bundles, a rule that is not found yields a bare 404, and this handler runs
        // outside Guard.
        var found = await upsell.DeleteAsync(AuthenticatedScope.From(user), id, ct);
        return found ? Results.NoContent() : Results.NotFound();
    }

    // ── Operasyon & dolandırıcılık bakışı ──────────────────────────────

    private static Task<IResult> ReportSummaryAsync(
        string? from,
        string? to,
        string? terminalId,
        ClaimsPrincipal user,
        KioskReportService reports,
        CancellationToken ct) =>
        Guard(async () =>
        {
            // The from, to and terminalId query strings are passed on as raw strings, and the
            // report service interprets them. Its validation exceptions surface through Guard.
            var summary = await reports.SummaryAsync(
                AuthenticatedScope.From(user), from, to, terminalId, ct);
            return Results.Ok(summary);
        });

    // ── /kiosk/terminals (admin terminal listesi) ──────────────────────

    private static async Task<IResult> ListTerminalsAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // Lists the non-deleted terminals of the token's tenant and branch, ordered by code. A
        // terminal counts as provisioned when any kiosk_configs row for it has a credential hash,
        // which the EXISTS test computes as 1 or 0.
        var sql = @"SELECT t.id, t.code, t.name, t.terminal_kind, t.is_active,
       CASE WHEN EXISTS (SELECT 1 FROM kiosk_configs k WHERE k.terminal_id=t.id AND k.credential_hash IS NOT NULL) THEN 1 ELSE 0 END
  FROM terminals t
 WHERE t.tenant_id=@TenantId AND t.branch_id=@BranchId AND t.deleted_at IS NULL
 ORDER BY t.code";
        // Dapper maps the value tuple by column position, so the SELECT order must match the tuple
        // fields. is_active and the CASE result are read as long and turned into booleans below.
        var rows = await conn.QueryAsync<(string Id, string Code, string Name, string Kind, long Active, long Provisioned)>(
            new CommandDefinition(sql, new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // The response echoes the caller's own terminal id. isCurrent marks the row whose id
        // equals it, so the admin screen can highlight the terminal it is running on.
        return Results.Ok(new
        {
            terminalId = scope.TerminalId,
            terminals = rows.Select(r => new
            {
                id = r.Id,
                code = r.Code,
                name = r.Name,
                kind = r.Kind,
                isActive = r.Active != 0,
                provisioned = r.Provisioned != 0,
                isCurrent = r.Id == scope.TerminalId,
            }).ToList()
        });
    }
}
