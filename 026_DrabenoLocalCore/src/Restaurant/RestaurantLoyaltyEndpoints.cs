/*
 * Serves a tenant's loyalty settings and customer point balances over HTTP, and writes earned
 * points to a ledger when a check is closed. Every handler takes the tenant id from the scope
 * built from the caller's claims and filters every query by it, so one tenant never reads or
 * writes another's rows. Settings live in one row per tenant in loyalty_settings. Balances are
 * never stored: they are summed from loyalty_ledger, which AccrueAsync appends to. AccrueAsync
 * reads the same settings row, so a change saved through the PUT endpoint affects later accruals.
 */
using System.Data;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>Restoran sadakat ayarı yazma isteği.</summary>
public sealed record UpsertLoyaltySettingsRequest(bool IsEnabled, int PointsPerHundred, int KurusPerPoint);

/// <summary>
/// Drabeno.RestaurantModule.Pos — sadakat ayarı + bakiye okuma + yönetici ayar güncelleme.
/// Puan verme (Earn) buradaki <c>AccrueAsync</c> ile yapılır.
/// </summary>
public static class RestaurantLoyaltyEndpoints
{
    public static IEndpointRouteBuilder MapRestaurantLoyaltyEndpoints(this IEndpointRouteBuilder app)
    {
        // Reading settings needs restaurant.check.manage, but changing them needs
        // restaurant.menu.manage, so a role that can run checks can see the settings without being
        // able to edit them.
        app.MapGet("/restaurant/loyalty/settings", GetSettingsAsync)
            .RequireAuthorization("restaurant.check.manage");
        app.MapPut("/restaurant/loyalty/settings", UpsertSettingsAsync)
            .RequireAuthorization("restaurant.menu.manage");
        app.MapGet("/restaurant/loyalty/customers/{customerId}/balance", GetBalanceAsync)
            .RequireAuthorization("restaurant.check.manage");
        return app;
    }

    private static async Task<IResult> GetSettingsAsync(
        System.Security.Claims.ClaimsPrincipal user,
        [FromServices] IDbConnectionFactory factory,
        [FromServices] SqlDialect dialect,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // is_enabled is wrapped by dialect.BoolAsInt and read into the long field of
        // LoyaltySettingsRow, which the response turns back into a bool.
        var sql = "SELECT " + dialect.BoolAsInt("is_enabled")
            + " AS is_enabled, points_per_hundred, kurus_per_point FROM loyalty_settings WHERE tenant_id=@TenantId";
        var row = await conn.QuerySingleOrDefaultAsync<LoyaltySettingsRow>(new CommandDefinition(
            sql, new { scope.TenantId }, cancellationToken: ct));

        // With no settings row, the response is disabled, 0 points per hundred and 100 per point,
        // rather than a 404.
        return Results.Ok(new
        {
            IsEnabled = (row?.is_enabled ?? 0) != 0,
            PointsPerHundred = row?.points_per_hundred ?? 0,
            KurusPerPoint = row?.kurus_per_point ?? 100
        });
    }

    private static async Task<IResult> UpsertSettingsAsync(
        UpsertLoyaltySettingsRequest request,
        System.Security.Claims.ClaimsPrincipal user,
        [FromServices] IDbConnectionFactory factory,
        [FromServices] TimeProvider clock,
        CancellationToken ct)
    {
        // A PointsPerHundred of 0 passes this check; AccrueAsync then writes nothing, so 0
        // switches accrual off even when IsEnabled is true.
        if (request.PointsPerHundred < 0 || request.KurusPerPoint < 1)
            return Results.BadRequest(new { Error = "Geçersiz sadakat ayarı." });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // The count and the INSERT or UPDATE that depends on it run in one serializable
        // transaction, so the branch choice and the write share one view of the table.
        using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            // tenant başına tek satır — varsa güncelle, yoksa ekle (UPSERT)
            var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT COUNT(*) FROM loyalty_settings WHERE tenant_id=@TenantId",
                new { scope.TenantId }, tx, cancellationToken: ct));
            if (exists > 0)
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE loyalty_settings SET is_enabled=@IsEnabled, points_per_hundred=@Pph, kurus_per_point=@Kpp, updated_at=@Now WHERE tenant_id=@TenantId",
                    new { request.IsEnabled, Pph = request.PointsPerHundred, Kpp = request.KurusPerPoint, Now = now, scope.TenantId },
                    tx, cancellationToken: ct));
            }
            else
            {
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO loyalty_settings (tenant_id, is_enabled, points_per_hundred, kurus_per_point, updated_at) VALUES (@TenantId, @IsEnabled, @Pph, @Kpp, @Now)",
                    new { scope.TenantId, request.IsEnabled, Pph = request.PointsPerHundred, Kpp = request.KurusPerPoint, Now = now },
                    tx, cancellationToken: ct));
            }
            tx.Commit();
        }
        catch { tx.Rollback(); throw; }

        return Results.Ok(new { Ok = true });
    }

    private static async Task<IResult> GetBalanceAsync(
        string customerId,
        System.Security.Claims.ClaimsPrincipal user,
        [FromServices] IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();

        // SUM(points) = müşterinin tüm ledger satırlarının toplamı — ayrı bir
        // sayaç tablosunda tutulmaz.
        var balance = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            "SELECT COALESCE(SUM(points),0) FROM loyalty_ledger WHERE tenant_id=@TenantId AND customer_id=@CustomerId",
            new { scope.TenantId, CustomerId = customerId }, cancellationToken: ct));
        return Results.Ok(new { CustomerId = customerId, Balance = balance });
    }

    /// <summary>
    /// Hesap kapanışında çağrılır — ayrı PUAN TABLOSU YOK; her kazanım ledger'a satır olarak
    /// yazılır. <paramref name="customerId"/> boşsa veya ayar kapalıysa/puan oranı 0'sa hiçbir
    /// şey yazılmaz. Puan = ödenen toplamdaki her tam 100₺ için PointsPerHundred puan.
    /// </summary>
    internal static async Task AccrueAsync(
        IDbConnectionFactory factory, string tenantId, string? customerId, string saleId, string checkId,
        long grandTotalMinor, DateTimeOffset now, CancellationToken ct)
    {
        // A sale with no customer attached accrues nothing, and no connection is opened for it.
        if (string.IsNullOrWhiteSpace(customerId)) return;

        using var conn = factory.Create();
        conn.Open();

        var raw = await conn.QuerySingleOrDefaultAsync(new CommandDefinition(
            "SELECT is_enabled, points_per_hundred, kurus_per_point FROM loyalty_settings WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, cancellationToken: ct));
        // The row is read untyped and each column goes through Convert.ToInt64, which accepts a
        // bool (true becomes 1) as well as any integer column type.
        LoyaltySettingsRow? settings = raw is null ? null : new LoyaltySettingsRow(
            Convert.ToInt64((object)raw.is_enabled),
            Convert.ToInt64((object)raw.points_per_hundred),
            Convert.ToInt64((object)raw.kurus_per_point));
        if (settings is null || settings.is_enabled == 0 || settings.points_per_hundred <= 0) return;

        // Integer division keeps only whole 10000-minor-unit blocks (100₺). For example, a total
        // of 34999 with PointsPerHundred 5 gives 3 × 5 = 15 points, and 9999 gives 0, which
        // returns on the next line without a ledger row.
        var points = (grandTotalMinor / 10000L) * settings.points_per_hundred;
        if (points <= 0) return;

        // Each accrual is a new 'Earn' ledger row tied to the sale and check ids; it runs without
        // a transaction of its own.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO loyalty_ledger (id, tenant_id, customer_id, points, kind, sale_id, check_id, note, created_at)
            VALUES (@Id, @TenantId, @CustomerId, @Points, 'Earn', @SaleId, @CheckId, 'Satış puanı', @Now)
            """, new
        {
            Id = Ulid.NewUlid(now), TenantId = tenantId, CustomerId = customerId,
            Points = points, SaleId = saleId, CheckId = checkId, Now = now
        }, cancellationToken: ct));
    }

    /// <summary>
    /// Lower-case property names match the SQL column aliases so Dapper can map them by name;
    /// AccrueAsync builds the record by hand instead.
    /// </summary>
    private sealed record LoyaltySettingsRow(long is_enabled, long points_per_hundred, long kurus_per_point);
}
