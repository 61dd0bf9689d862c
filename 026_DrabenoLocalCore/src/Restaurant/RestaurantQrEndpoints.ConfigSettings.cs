/*
 * Serves the branch-scoped QR administration requests: soft-deleting a config, rotating its token,
 * reading and saving per-branch QR settings, and handing bulk table QR creation to a retry
 * wrapper. Each handler takes tenant and branch from the signed-in user through AuthenticatedScope
 * and opens its own connection from the factory. Reading and saving settings share SettingsView,
 * so both return the same fields. Saving overlays the request on the values that
 * RestaurantQrSecurity.LoadSettingsAsync returns, validates each field, and then writes them with
 * an update, falling back to an insert.
 */
using System.Security.Cryptography;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.CloudSync;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Services;

namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantQrEndpoints
{
    /// <summary>
    /// Soft delete: the row stays and gets deleted_at set. Because of the deleted_at IS NULL guard,
    /// a second delete matches zero rows.
    /// </summary>
    private static async Task<IResult> DeleteConfigAsync(
        string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_qr_configs SET deleted_at=@Now, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
            new { Id = id, Now = now, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // A missing id, another tenant's or branch's config and an already deleted config all give
        // the same 404.
        return updated == 0 ? Results.NotFound(new { error = "QR yapılandırması bulunamadı." }) : Results.Ok(new { ok = true });
    }

    /// <summary>
    /// The base URL is read on its own, apart from the security settings, and is null when the
    /// branch has no settings row.
    /// </summary>
    private static async Task<IResult> GetSettingsAsync(
        System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var baseUrl = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_url FROM restaurant_qr_settings WHERE branch_id=@BranchId",
            new { scope.BranchId }, cancellationToken: ct));
        var sec = await RestaurantQrSecurity.LoadSettingsAsync(conn, null, scope.BranchId, ct);
        return Results.Ok(SettingsView(baseUrl, sec));
    }

    /// <summary>
    /// Response shape for both the GET and the PUT of settings, so a client sees the same fields
    /// after saving as after reading.
    /// </summary>
    private static object SettingsView(string? baseUrl, RestaurantQrSecurity.Settings sec) => new
    {
        baseUrl,
        requireOpenTable = sec.RequireOpenTable,
        sessionHours = sec.SessionHours,
        orderWindowFrom = sec.OrderWindowFrom,
        orderWindowUntil = sec.OrderWindowUntil,
        autoAcceptMode = sec.AutoAcceptMode,
        pendingSlaMinutes = sec.PendingSlaMinutes,
        pendingTimeoutMinutes = sec.PendingTimeoutMinutes
    };

    /// <summary>
    /// Partial update: a null request field keeps the stored value. Checks run in order and the
    /// first failure returns 400 before anything is written.
    /// </summary>
    private static async Task<IResult> PutSettingsAsync(
        QrSettingsRequest request, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory,
        CloudSyncSettingsStore cloudSettings, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // Stored as an ISO 8601 round-trip string, whereas the config handlers pass the
        // DateTimeOffset itself.
        var now = clock.GetUtcNow().ToString("O");
        using var conn = factory.Create();
        conn.Open();

        string? baseUrl;
        if (request.BaseUrl is null)
        {
            baseUrl = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT base_url FROM restaurant_qr_settings WHERE branch_id=@BranchId",
                new { scope.BranchId }, cancellationToken: ct));
        }
        else
        {
            var raw = request.BaseUrl.Trim().TrimEnd('/');
            baseUrl = null;
            if (raw.Length > 0)
            {
                if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    return Results.BadRequest(new { error = "Taban adres http(s):// ile başlayan tam bir adres olmalı.", code = "INVALID_BASE_URL" });

                // The cloud settings are fetched only when a non-empty base URL is being set.
                var cloud = await cloudSettings.GetAsync(ct);
                if (Uri.TryCreate(cloud?.BaseUrl, UriKind.Absolute, out var cloudUri)
                    && string.Equals(uri.Host, cloudUri.Host, StringComparison.OrdinalIgnoreCase)
                    && uri.AbsolutePath.Trim('/').Length > 0)
                {
                    return Results.BadRequest(new { error = "Bulut adresine yol eklenemez; QR için bulut seçeneğini kullanın.", code = "BASE_URL_PATH_NOT_ALLOWED" });
                }

                baseUrl = raw;
            }
        }

        // Stored values supply every field the request omits.
        var current = await RestaurantQrSecurity.LoadSettingsAsync(conn, null, scope.BranchId, ct);
        var requireOpenTable = request.RequireOpenTable ?? current.RequireOpenTable;
        var sessionHours = request.SessionHours ?? current.SessionHours;
        // Inclusive range: 1 and 24 pass, 0 and 25 fail.
        if (sessionHours is < 1 or > 24)
            return Results.BadRequest(new { error = "Oturum süresi 1–24 saat olmalı.", code = "INVALID_SESSION_HOURS" });

        string? from = current.OrderWindowFrom;
        string? until = current.OrderWindowUntil;
        // The window is handled as a pair whenever either end is sent. If both ends are null or
        // blank, both are cleared. Otherwise both must normalize, or the request is rejected. For
        // example, from "" with until null clears the window.
        if (request.OrderWindowFrom is not null || request.OrderWindowUntil is not null)
        {
            var normalizedFrom = QrMenuResolver.NormalizeClock(request.OrderWindowFrom);
            var normalizedUntil = QrMenuResolver.NormalizeClock(request.OrderWindowUntil);
            var clearFrom = string.IsNullOrWhiteSpace(request.OrderWindowFrom);
            var clearUntil = string.IsNullOrWhiteSpace(request.OrderWindowUntil);
            if (clearFrom && clearUntil)
            {
                from = null;
                until = null;
            }
            else if (normalizedFrom is null || normalizedUntil is null)
            {
                return Results.BadRequest(new { error = "Sipariş saatleri HH:mm biçiminde ve ikisi birlikte verilmeli.", code = "INVALID_ORDER_WINDOW" });
            }
            else
            {
                from = normalizedFrom;
                until = normalizedUntil;
            }
        }

        // The stored or requested mode is trimmed and lowercased before the membership check, so
        // the normalized form is what gets stored.
        var mode = (request.AutoAcceptMode ?? current.AutoAcceptMode).Trim().ToLowerInvariant();
        if (!RestaurantQrSecurity.AutoAcceptModes.Contains(mode))
            return Results.BadRequest(new { error = "Otomatik kabul modu geçersiz (per_qr|none|takeaway|all).", code = "INVALID_AUTO_ACCEPT_MODE" });

        var sla = request.PendingSlaMinutes ?? current.PendingSlaMinutes;
        // Inclusive range of 1 to 120 minutes.
        if (sla is < 1 or > 120)
            return Results.BadRequest(new { error = "Gecikme eşiği 1–120 dakika olmalı.", code = "INVALID_SLA" });

        var timeout = request.PendingTimeoutMinutes ?? current.PendingTimeoutMinutes;
        // Zero is allowed, and the error text calls it off. The upper bound of 240 is inclusive.
        if (timeout is < 0 or > 240)
            return Results.BadRequest(new { error = "Zaman aşımı 0 (kapalı) – 240 dakika olmalı.", code = "INVALID_TIMEOUT" });

        // Built from the validated values only to shape the response. The SQL below uses the same
        // locals.
        var next = new RestaurantQrSecurity.Settings(requireOpenTable, sessionHours, from, until, mode, sla, timeout);

        // Booleans are written as 1 or 0. The update runs first because most branches already have
        // a row.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE restaurant_qr_settings SET base_url=@BaseUrl, require_open_table=@Req, session_hours=@Hours,
       order_window_from=@From, order_window_until=@Until, auto_accept_mode=@Mode, pending_sla_minutes=@Sla, pending_timeout_minutes=@Timeout,
       updated_at=@Now WHERE branch_id=@BranchId",
            new
            {
                scope.BranchId,
                BaseUrl = baseUrl,
                Req = requireOpenTable ? 1 : 0,
                Hours = sessionHours,
                From = from,
                Until = until,
                Mode = mode,
                Sla = sla,
                Timeout = timeout,
                Now = now
            },
            cancellationToken: ct));
        // Zero rows updated means this branch has no settings row yet, so one is inserted with the
        // same values.
        if (updated == 0)
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO restaurant_qr_settings (branch_id, base_url, require_open_table, session_hours, order_window_from, order_window_until, auto_accept_mode, pending_sla_minutes, pending_timeout_minutes, updated_at)
VALUES (@BranchId, @BaseUrl, @Req, @Hours, @From, @Until, @Mode, @Sla, @Timeout, @Now)",
                new
                {
                    scope.BranchId,
                    BaseUrl = baseUrl,
                    Req = requireOpenTable ? 1 : 0,
                    Hours = sessionHours,
                    From = from,
                    Until = until,
                    Mode = mode,
                    Sla = sla,
                    Timeout = timeout,
                    Now = now
                },
                cancellationToken: ct));

        return Results.Ok(SettingsView(baseUrl, next));
    }

    private static Task<IResult> BulkCreateForTablesAsync(
        BulkTableQrRequest request, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory,
        Microsoft.AspNetCore.Http.HttpContext http, TimeProvider clock, CancellationToken ct)
    {
        // The single attempt lives in BulkCreateForTablesOnceAsync. This method only passes it as
        // a closure, together with the HttpContext, to RestaurantOrderEndpoints.RetryInnerAsync.
        return RestaurantOrderEndpoints.RetryInnerAsync(http, () =>
            BulkCreateForTablesOnceAsync(request, user, factory, clock, ct), ct);
    }

    private static async Task<IResult> RotateTokenAsync(
        string id, System.Security.Claims.ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        // A "N"-format GUID is 32 hex characters without hyphens. Once the update commits, the old
        // token no longer matches in LoadConfigAsync, which looks configs up by token.
        var token = Guid.NewGuid().ToString("N");
        using var conn = factory.Create();
        conn.Open();
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE restaurant_qr_configs SET token=@Token, updated_at=@Now WHERE id=@Id AND tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL",
            new { Token = token, Now = now, Id = id, scope.TenantId, scope.BranchId }, cancellationToken: ct));
        // The response echoes the new token so the caller can print a fresh QR. Deleted, foreign
        // or missing configs give 404.
        return updated == 0 ? Results.NotFound(new { error = "QR yapılandırması bulunamadı." }) : Results.Ok(new { id, token });
    }

    /// <summary>Token → config.</summary>
    private static async Task<QrConfigRow?> LoadConfigAsync(System.Data.IDbConnection conn, System.Data.IDbTransaction? tx, string token, CancellationToken ct)
    {
        // Filtered by token alone, with no tenant or branch, and soft-deleted rows are skipped.
        // The optional transaction lets callers run it inside their own. It returns null when
        // nothing matches and throws if several rows match.
        return await conn.QuerySingleOrDefaultAsync<QrConfigRow>(new CommandDefinition(
            "SELECT id, tenant_id, branch_id, table_id, service_user_id, is_enabled, auto_accept, menu_id, ordering_enabled, service_calls_enabled, scope, hall_id FROM restaurant_qr_configs WHERE token=@Token AND deleted_at IS NULL",
            new { Token = token }, tx, cancellationToken: ct));
    }

}
