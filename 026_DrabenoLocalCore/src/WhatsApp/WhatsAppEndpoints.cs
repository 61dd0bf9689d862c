/*
 * Serves the HTTP endpoints for a branch's WhatsApp channel: settings reads and writes, status and
 * connection views, the conversation list and detail, staff takeover, release and reply, sidecar
 * link and logout, and a simulator that feeds the conversation engine. Handlers take tenant,
 * branch and user from the caller's claims through AuthenticatedScope and scope their queries and
 * sidecar calls to them. Database handlers open one connection per request, and writers commit a
 * single transaction only after all their steps finish. Sidecar calls pass through
 * ConnectionStateFor and ServesScope because the one sidecar client may be serving another branch,
 * and link and logout turn lifecycle failures into 409 responses.
 */
using System.Data;
using System.Net.Http;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.WhatsApp;

public static class WhatsAppEndpoints
{
    /// <summary>
    /// Groups the routes by policy: read views need online.order.view, conversation changes need
    /// online.order.accept, and settings writes, the simulator and connection management need
    /// online.provider.config. It returns the same builder so calls can be chained.
    /// </summary>
    public static IEndpointRouteBuilder MapWhatsAppEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/whatsapp/status", StatusAsync).RequireAuthorization("online.order.view");
        app.MapGet("/whatsapp/settings", GetSettingsAsync).RequireAuthorization("online.order.view");
        app.MapPut("/whatsapp/settings", PutSettingsAsync).RequireAuthorization("online.provider.config");
        app.MapGet("/whatsapp/conversations", ListAsync).RequireAuthorization("online.order.view");
        app.MapGet("/whatsapp/conversations/{id}", DetailAsync).RequireAuthorization("online.order.view");
        app.MapPost("/whatsapp/conversations/{id}/takeover", TakeoverAsync)
            .RequireAuthorization("online.order.accept");
        app.MapPost("/whatsapp/conversations/{id}/release", ReleaseAsync)
            .RequireAuthorization("online.order.accept");
        app.MapPost("/whatsapp/conversations/{id}/reply", ReplyAsync)
            .RequireAuthorization("online.order.accept");
        app.MapPost("/whatsapp/simulator/messages", SimulateAsync)
            .RequireAuthorization("online.provider.config");
        app.MapGet("/whatsapp/connection", ConnectionAsync)
            .RequireAuthorization("online.provider.config");
        app.MapPost("/whatsapp/connection/link", LinkAsync)
            .RequireAuthorization("online.provider.config");
        app.MapPost("/whatsapp/connection/logout", LogoutAsync)
            .RequireAuthorization("online.provider.config");
        return app;
    }

    /// <summary>
    /// Returns the stored settings together with auto_accept, which is read straight from the
    /// branch's whatsapp marketplace connection row. A missing or soft-deleted row makes the scalar
    /// null, and null compares unequal to 1, so it counts as false.
    /// </summary>
    private static async Task<IResult> GetSettingsAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory,
        WhatsAppStore store, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var s = await store.GetSettingsAsync(conn, null, scope.TenantId, scope.BranchId, ct);
        var autoAccept = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT auto_accept FROM online_marketplace_connections WHERE tenant_id=@TenantId AND branch_id=@BranchId AND provider_code='whatsapp' AND deleted_at IS NULL",
            new { scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // responseMode is derived from two flags: bot on with auto_accept 1 gives AUTO, bot on
        // with 0 or null gives SEMI, and bot off gives MANUAL whatever auto_accept holds.
        return Results.Ok(new
        {
            s,
            autoAccept = autoAccept == 1,
            // Settings modalı tek dropdown; iki alandan türetilir (Auto ⟺ AutoAccept=true).
            responseMode = s.BotEnabled ? (autoAccept == 1 ? "AUTO" : "SEMI") : "MANUAL",
            paused = s.IsOrderingPaused(clock.GetUtcNow())
        });
    }

    /// <summary>
    /// Combines branch settings, channel counters from the store and the scope-gated sidecar state
    /// into one status payload. The account phone is only included when that gated state is
    /// CONNECTED.
    /// </summary>
    private static async Task<IResult> StatusAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory,
        WhatsAppStore store, WhatsAppSidecarState sidecar, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var s = await store.GetSettingsAsync(conn, null, scope.TenantId, scope.BranchId, ct);
        var c = await store.GetChannelCountsAsync(conn, scope.TenantId, scope.BranchId, ct);
        // Bayat sidecar snapshot'ı (/link sonrası) başka şubeyi çalışıyor diye bu şubeye gösterilemez —
        // connection status (ConnectionStateFor) ile aynı kapı: kapsam dışı şube DISABLED.
        var state = ConnectionStateFor(sidecar, scope);
        return Results.Ok(new
        {
            state,
            accountPhone = state == "CONNECTED" ? sidecar.Snapshot.Remote?.AccountPhone : null,
            botEnabled = s.BotEnabled,
            paused = s.IsOrderingPaused(clock.GetUtcNow()),
            queuedOutbound = c.QueuedOutbound,
            failedOutbound = c.FailedOutbound,
            needsStaff = c.NeedsStaff,
            lastInboundAt = c.LastInboundAt
        });
    }

    /// <summary>
    /// Kullanıcının kapsamına göre etkin durum. Sidecar tek istemcilidir: takılı istemci
    /// başka bir şubeye hizmet ediyorsa bu şube DISABLED görür, başka şubenin telefonu
    /// ve durumu bu şubeye gösterilmez.
    /// </summary>
    private static string ConnectionStateFor(WhatsAppSidecarState sidecar, AuthenticatedScope scope)
    {
        // Only a target that names a different tenant or branch yields DISABLED. A null target
        // falls through to the sidecar's own state, which is unlike ServesScope, where a null
        // target counts as not serving.
        var snap = sidecar.Snapshot;
        if (snap.Target is { } target
            && (target.TenantId != scope.TenantId || target.BranchId != scope.BranchId))
            return "DISABLED";
        return sidecar.ConnectionState;
    }

    /// <summary>
    /// O an takılı istemci bu kapsama mı ait — snapshot'ın kendi Target'ına göre
    /// (restart sürerken bayat istemciye istek atılmasın).
    /// </summary>
    private static bool ServesScope(WhatsAppSidecarSnapshot snap, AuthenticatedScope scope)
    {
        // A null target returns false, so callers get no client until the supervisor has assigned
        // a target that matches both tenant and branch.
        var target = snap.Target;
        return target is not null
            && target.TenantId == scope.TenantId && target.BranchId == scope.BranchId;
    }

    /// <summary>
    /// Remote details such as pairing code, errors and phone are only exposed when the snapshot
    /// targets this scope, while supervisorState and restartCount come from the raw snapshot for
    /// every caller. A QR is fetched only when the remote is LINKING, reports a QR and a client
    /// exists.
    /// </summary>
    private static async Task<IResult> ConnectionAsync(
        ClaimsPrincipal user, WhatsAppSidecarState sidecar, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var state = ConnectionStateFor(sidecar, scope);
        var snap = sidecar.Snapshot;
        var remote = ServesScope(snap, scope) ? snap.Remote : null;
        string? qr = null;
        // The filter swallows HTTP and timeout failures only while the request itself is not
        // cancelled, so a caller who disconnects still sees the cancellation propagate.
        if (remote is { State: "LINKING", HasQr: true } && sidecar.Client is { } qrClient)
        {
            // Sidecar yeniden başlarken geçici hata yutulur; restart birkaç saniye içinde
            // geri getirir, UI zaten bunu izliyor.
            try { qr = await qrClient.GetQrAsync(ct); }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException)
                && !ct.IsCancellationRequested) { qr = null; }
        }
        return Results.Ok(new
        {
            state,
            supervisorState = snap.State,
            qr,
            pairingCode = remote?.PairingCode,
            method = remote?.LinkMethod,
            lastError = remote?.LastError,
            lastDisconnectCode = remote?.LastDisconnectCode,
            accountPhone = remote?.AccountPhone,
            connectedSince = remote?.ConnectedSince,
            sidecarVersion = remote?.SidecarVersion,
            restartCount = snap.RestartCount
        });
    }

    private static async Task<IResult> LinkAsync(
        WhatsAppLinkRequest r, ClaimsPrincipal user, IDbConnectionFactory factory,
        WhatsAppSidecarState sidecar, TimeProvider clock, CancellationToken ct)
    {
        // Any value other than "code" (case-insensitive), including null, selects QR linking, and
        // in that case no phone is needed.
        var method = string.Equals(r.Method, "code", StringComparison.OrdinalIgnoreCase) ? "code" : "qr";
        string? phone = null;
        if (method == "code")
        {
            // Keeps only digits, strips every leading zero and prefixes 90 to 10-digit numbers.
            // For example, "0532 111 22 33" becomes 05321112233, then 5321112233 (10 digits), then
            // 905321112233 (12 digits, accepted), and "+90 532 111 22 33" is already 905321112233
            // and stays as it is. Results shorter than 11 or longer than 15 digits are rejected
            // with PHONE_INVALID.
            var digits = new string((r.Phone ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.StartsWith('0')) digits = digits.TrimStart('0');
            if (digits.Length == 10) digits = "90" + digits;
            if (digits.Length is < 11 or > 15)
                return Results.BadRequest(new { message = "Telefon numarası geçersiz (ör. 0532 111 22 33).", code = "PHONE_INVALID" });
            phone = digits;
        }
        var scope = AuthenticatedScope.From(user);
        using (var conn = factory.Create())
        {
            conn.Open();
            // Passes a null auto-accept value before the sidecar is asked to reevaluate. The using
            // block closes the connection before the wait below, which can last up to 15 seconds.
            await ConversationEngine.EnsureConnectionAsync(conn, null, scope.TenantId, scope.BranchId, null, clock.GetUtcNow(), ct);
        }
        // Şube değişmişse supervisor eski restart task'ını iptal edip yenisini o şube için
        // başlatır — kısa süre bu şubenin istemcisi henüz yok. Bekleme yanıt kontratını
        // değiştirmez (başarıda 202, terminal durumda/timeout'ta 409).
        sidecar.RequestReevaluation();
        // If no client for this scope appears within 15 seconds, or a terminal state persists, the
        // response is a 409 carrying the current scope-gated state.
        var client = await WaitForClientAsync(sidecar, scope, TimeSpan.FromSeconds(15), ct);
        if (client is null)
            return Unavailable(ConnectionStateFor(sidecar, scope));
        try
        {
            // A WhatsAppSidecarException becomes a 400 with the sidecar's own code, lifecycle
            // failures become a 409 RESTARTING, and any other exception propagates.
            await client.LinkAsync(method, phone, ct);
        }
        catch (WhatsAppSidecarException ex)
        {
            return Results.BadRequest(new { message = "Eşleştirme başlatılamadı.", code = ex.Code });
        }
        catch (Exception ex) when (IsSidecarTransient(ex, ct))
        {
            return Unavailable("RESTARTING");
        }
        return Results.Accepted();
    }

    private static async Task<IResult> LogoutAsync(
        ClaimsPrincipal user, WhatsAppSidecarState sidecar, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Unlike LinkAsync, nothing is awaited here: if the current client does not serve this
        // scope, the 409 is returned immediately.
        var client = ServesScope(sidecar.Snapshot, scope) ? sidecar.Client : null;
        if (client is null)
            return Unavailable(ConnectionStateFor(sidecar, scope));
        try
        {
            await client.LogoutAsync(ct);
        }
        catch (Exception ex) when (IsSidecarTransient(ex, ct))
        {
            // Restart araya girdiyse (istemci bertaraf edildi) ham 500 yerine 409.
            return Unavailable("RESTARTING");
        }
        return Results.NoContent();
    }

    /// <summary>
    /// Sidecar istemci/süreç yaşam döngüsü kaynaklı beklenen geçici arıza (restart araya
    /// girdi, istemci bu arada disposed edildi). Gerçek kod hataları (NRE, aritmetik) bunlara
    /// dahil değil — onlar maskelenmez.
    /// </summary>
    private static bool IsSidecarTransient(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException or ObjectDisposedException or System.Text.Json.JsonException
        || (ex is TaskCanceledException && !ct.IsCancellationRequested);

    /// <summary>
    /// Every unavailable case returns 409 with the fixed code WHATSAPP_SIDECAR_UNAVAILABLE, echoes
    /// the state and picks the message with UnavailableMessage.
    /// </summary>
    private static IResult Unavailable(string state) =>
        Results.Conflict(new
        {
            message = UnavailableMessage(state),
            code = "WHATSAPP_SIDECAR_UNAVAILABLE",
            state
        });

    /// <summary>
    /// Polls the snapshot every 250 ms using the wall clock rather than the injected TimeProvider.
    /// With a 15-second timeout, a terminal state such as NOT_INSTALLED gives up once just over 2
    /// seconds have passed (about nine polls), while other states wait the full 15 seconds (about
    /// sixty polls). Task.Delay throws if ct is cancelled.
    /// </summary>
    private static async Task<IWhatsAppSidecarClient?> WaitForClientAsync(
        WhatsAppSidecarState sidecar, AuthenticatedScope scope, TimeSpan timeout, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        while (true)
        {
            var snap = sidecar.Snapshot;
            if (sidecar.Client is { } ok && ServesScope(snap, scope))
                return ok;
            // Terminal durum hemen 409 sayılmaz: supervisor yeni hedefi henüz görmemiş olabilir,
            // o an snapshot bayattır — kısa bir süre tanınır; diğer durumlarda zaman aşımına dek beklenir.
            var age = DateTime.UtcNow - started;
            var terminal = snap.State is "NOT_INSTALLED" or "OTHER_TERMINAL" or "UNSUPPORTED";
            if ((terminal && age > TimeSpan.FromSeconds(2)) || age >= timeout)
                return null;
            await Task.Delay(250, ct);
        }
    }

    /// <summary>
    /// States with no case of their own, including RESTARTING and CONNECTED, fall to the default
    /// "starting, try again in a few seconds" message.
    /// </summary>
    private static string UnavailableMessage(string state) => state switch
    {
        "NOT_INSTALLED" => "WhatsApp bağlantı bileşeni bu bilgisayarda kurulu değil.",
        "OTHER_TERMINAL" => "WhatsApp bağlantısı şubenin Online PC'sinde çalışır; telefonu o bilgisayardan bağlayın.",
        "UNSUPPORTED" => "WhatsApp bağlantısı yalnız Windows bilgisayarda çalışır.",
        "DISABLED" => "WhatsApp kanalı bu şube için açık değil.",
        _ => "WhatsApp bağlantı bileşeni başlatılıyor; birkaç saniye sonra tekrar deneyin."
    };

    private static async Task<IResult> PutSettingsAsync(
        WhatsAppSettingsRequest r, ClaimsPrincipal user, IDbConnectionFactory factory,
        WhatsAppStore store, TimeProvider clock, CancellationToken ct)
    {
        // Ranges are inclusive. DraftTtlMinutes 4 is rejected and 5 is accepted, and
        // StaffPauseMinutes 1440 is accepted while 1441 is rejected.
        if (r.StaffPauseMinutes is < 1 or > 1440
            || r.DraftTtlMinutes is < 5 or > 1440
            || r.StaleMessageMinutes is < 1 or > 1440)
        {
            return Results.BadRequest(new { message = "Süre ayarları 1–1440 dakika (taslak ömrü en az 5) olmalı.", code = "WHATSAPP_SETTINGS_INVALID" });
        }
        if (!r.AllowDelivery && !r.AllowPickup)
        {
            return Results.BadRequest(new { message = "Paket servis ya da gel-al'dan en az biri açık olmalı.", code = "WHATSAPP_SETTINGS_INVALID" });
        }
        // A null WelcomeText skips this check, because null?.Length > 500 evaluates to false.
        if (r.WelcomeText?.Length > 500)
        {
            return Results.BadRequest(new { message = "Karşılama metni en fazla 500 karakter.", code = "FIELD_TOO_LONG" });
        }
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // The settings and the connection row's auto-accept value are written in one transaction.
        // If either call throws, the transaction is disposed without a commit.
        using var tx = conn.BeginTransaction();
        await store.SaveSettingsAsync(conn, tx, scope.TenantId, scope.BranchId,
            new WhatsAppSettings
            {
                BotEnabled = r.BotEnabled,
                AllowDelivery = r.AllowDelivery,
                AllowPickup = r.AllowPickup,
                AllowCash = r.AllowCash,
                AllowCard = r.AllowCard,
                StaffPauseMinutes = r.StaffPauseMinutes,
                DraftTtlMinutes = r.DraftTtlMinutes,
                StaleMessageMinutes = r.StaleMessageMinutes,
                WelcomeText = string.IsNullOrWhiteSpace(r.WelcomeText) ? null : r.WelcomeText.Trim()
            }, now, ct);
        await ConversationEngine.EnsureConnectionAsync(conn, tx, scope.TenantId, scope.BranchId, r.AutoAccept, now, ct);
        tx.Commit();
        return Results.NoContent();
    }

    /// <summary>
    /// The optional needsStaff query value defaults to false, and the list is capped at 100 rows.
    /// Last messages for all returned ids are loaded in one call, and a conversation with no entry
    /// gets a null lastMessage.
    /// </summary>
    private static async Task<IResult> ListAsync(
        bool? needsStaff, ClaimsPrincipal user, IDbConnectionFactory factory,
        WhatsAppStore store, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var rows = await store.ListConversationsAsync(conn, scope.TenantId, scope.BranchId,
            needsStaff ?? false, 100, ct);
        var last = await store.LastMessagesAsync(conn, scope.TenantId, rows.Select(r => r.Id).ToList(), ct);
        return Results.Ok(new
        {
            items = rows.Select(r => new
            {
                r.Id,
                r.ChatKey,
                r.PhoneNormalized,
                r.DisplayName,
                r.CustomerId,
                needsStaff = r.NeedsStaff == 1,
                r.BotPausedUntil,
                r.LastInboundAt,
                r.UpdatedAt,
                lastMessage = last.TryGetValue(r.Id, out var lm) ? new { direction = lm.Direction, body = lm.Body } : null
            })
        });
    }

    // Konuşma görünümü liste satırıyla birebir; şube dışı = 404.
    private static async Task<IResult> DetailAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory,
        WhatsAppStore store, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // The lookup is by tenant only, and the branch comparison afterwards makes another
        // branch's conversation look the same as a missing one (404). The detail returns up to 200
        // messages and a draft that may be null.
        var c = await store.GetConversationAsync(conn, null, scope.TenantId, id, ct);
        if (c is null || c.BranchId != scope.BranchId)
            return Results.NotFound(new { message = "Konuşma bulunamadı.", code = "CONVERSATION_NOT_FOUND" });
        var messages = await store.ListMessagesAsync(conn, scope.TenantId, id, 200, ct);
        var draft = await store.GetActiveDraftAsync(conn, null, id, ct);
        return Results.Ok(new
        {
            conversation = View(c),
            messages = messages.Select(m => new
            {
                m.Id, m.Direction, m.Author, kind = m.Kind, m.Body, m.SendStatus, m.CreatedAt
            }),
            draft = draft is null ? null : new
            {
                draft.Id, draft.Status, draft.Lines, draft.Fulfillment,
                draft.AddressText, draft.PaymentMethod, quoteTotal = draft.QuoteTotal
            }
        });
    }

    /// <summary>
    /// A shared projection, so takeover and release responses match a list row. NeedsStaff is
    /// stored as an integer and exposed as a bool.
    /// </summary>
    private static object View(WhatsAppConversationRow c) => new
    {
        c.Id, c.ChatKey, c.PhoneNormalized, c.DisplayName, c.CustomerId,
        needsStaff = c.NeedsStaff == 1,
        c.BotPausedUntil, c.LastInboundAt, c.UpdatedAt
    };

    private static Task<IResult> TakeoverAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory,
        WhatsAppStore store, TimeProvider clock, CancellationToken ct)
        => MutateAsync(id, user, factory, store, clock, ct, (c, s, scope, now) =>
        {
            // The pause lasts at least one minute. With now at 12:00Z and StaffPauseMinutes 0, the
            // pause ends at 12:01Z. The value is stored as a round-trip ("O") timestamp string.
            c.BotPausedUntil = now.AddMinutes(Math.Max(1, s.StaffPauseMinutes)).ToString("O");
            c.PausedByUserId = scope.UserId;
            c.PendingJson = null;   // personel müdahalesi: yarım kalmış onay/staff taslağı kapanır
        }, resetConfirmation: true); // devir sonrası = yeni onay turu

    private static Task<IResult> ReleaseAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory,
        WhatsAppStore store, TimeProvider clock, CancellationToken ct)
        => MutateAsync(id, user, factory, store, clock, ct, (c, _, _, _) =>
        {
            // Release clears the pause, its owner, the needs-staff flag and pending state, but
            // unlike takeover it leaves the confirmation unchanged.
            c.BotPausedUntil = null;
            c.PausedByUserId = null;
            c.NeedsStaff = 0;
            c.PendingJson = null;
        });

    /// <summary>
    /// Personelden WhatsApp'a giden mesaj: konuşma personele devredilir (bot duraklatılır,
    /// onay sıfırlanır) ve mesaj giden kuyruğa eklenip gönderim tetiklenir.
    /// </summary>
    private static async Task<IResult> ReplyAsync(
        string id, WhatsAppReplyRequest r, ClaimsPrincipal user, IDbConnectionFactory factory,
        WhatsAppStore store, WhatsAppSidecarState sidecar, TimeProvider clock, CancellationToken ct)
    {
        // The length is checked before trimming, so leading and trailing spaces count toward the
        // 2000-character limit, while blank text is rejected.
        if (string.IsNullOrWhiteSpace(r.Text) || r.Text.Length > 2000)
            return Results.BadRequest(new { message = "Mesaj 1–2000 karakter olmalı.", code = "TEXT_INVALID" });
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var c = await store.GetConversationAsync(conn, tx, scope.TenantId, id, ct);
        if (c is null || c.BranchId != scope.BranchId)
        {
            tx.Rollback();
            return Results.NotFound(new { message = "Konuşma bulunamadı.", code = "CONVERSATION_NOT_FOUND" });
        }
        var s = await store.GetSettingsAsync(conn, tx, scope.TenantId, scope.BranchId, ct);
        // Repeats the takeover changes inline, so the pause, the confirmation reset and the
        // outbound message commit together in one transaction.
        c.BotPausedUntil = now.AddMinutes(Math.Max(1, s.StaffPauseMinutes)).ToString("O");
        c.PausedByUserId = scope.UserId;
        c.PendingJson = null;
        await store.UpdateConversationAsync(conn, tx, c, now, ct);
        await store.ResetConfirmationAsync(conn, tx, c.Id, now, ct);
        var messageId = await store.EnqueueOutboundAsync(conn, tx, scope.TenantId, c.Id,
            "STAFF_POS", r.Text.Trim(), null, now, ct);
        tx.Commit();
        // The flush is requested only after the commit. If any earlier step throws, the
        // transaction is disposed uncommitted and no flush is requested.
        sidecar.RequestOutboundFlush();
        return Results.Ok(new { messageId });
    }

    /// <summary>Tam zarf + kapsam kontrolü — mobil liste/detayla birebir tutarlı, şube dışı = 404.</summary>
    private static async Task<IResult> MutateAsync(
        string id, ClaimsPrincipal user, IDbConnectionFactory factory,
        WhatsAppStore store, TimeProvider clock, CancellationToken ct,
        Action<WhatsAppConversationRow, WhatsAppSettings, AuthenticatedScope, DateTimeOffset> change,
        bool resetConfirmation = false)
    {
        // The order is load inside the transaction, check scope, load settings, apply the
        // delegate, update, optionally reset the confirmation, then commit. The delegate receives
        // the settings and now so that the pause can be derived from StaffPauseMinutes.
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        using var tx = conn.BeginTransaction();
        var c = await store.GetConversationAsync(conn, tx, scope.TenantId, id, ct);
        if (c is null || c.BranchId != scope.BranchId)
        {
            tx.Rollback();
            return Results.NotFound(new { message = "Konuşma bulunamadı.", code = "CONVERSATION_NOT_FOUND" });
        }
        var s = await store.GetSettingsAsync(conn, tx, scope.TenantId, scope.BranchId, ct);
        change(c, s, scope, now);
        await store.UpdateConversationAsync(conn, tx, c, now, ct);
        // İstenirse (personel devri) onay sıfırlanır: yeni müşteri oturumu.
        if (resetConfirmation)
            await store.ResetConfirmationAsync(conn, tx, c.Id, now, ct);
        tx.Commit();
        return Results.Ok(View(c));
    }

    /// <summary>
    /// Simülasyon: gerçek gelen mesajla aynı motordan geçer; harici istek yapılmaz.
    /// </summary>
    private static async Task<IResult> SimulateAsync(
        WhatsAppSimulatedMessage m, ClaimsPrincipal user,
        ConversationEngine engine, CancellationToken ct)
    {
        // The chat key must be non-blank and at most 120 characters before trimming. A missing
        // Kind defaults to "text", and a null FromMe counts as false. The engine's result is
        // returned unchanged.
        if (string.IsNullOrWhiteSpace(m.ChatKey) || m.ChatKey.Length > 120)
            return Results.BadRequest(new { message = "Sohbet anahtarı gerekli (en fazla 120 karakter).", code = "CHAT_KEY_REQUIRED" });
        var result = await engine.HandleInboundAsync(AuthenticatedScope.From(user),
            new InboundMessage(m.ChatKey.Trim(), m.Phone, m.DisplayName, m.Text, m.WaMessageId, m.SentAt,
                string.IsNullOrWhiteSpace(m.Kind) ? "text" : m.Kind,
                m.FromMe == true),
            ct);
        return Results.Ok(result);
    }
}
