/*
 * Reads and writes one branch's restaurant charge settings row for the back-office panel, and
 * gives other code a reduced on/off view of the same row. Both endpoints build their response with
 * LoadResponseAsync, which reads the row and adds product names from the caller's tenant. The PUT
 * handler first validates the request, then does its product checks, the upsert and a re-read
 * inside one transaction, so the response shows the state that was just written. LoadFlagsAsync
 * runs the same row query but returns only booleans.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Restoran ücret ayarları — panel endpoint'leri + operatif okuyucu.
/// Şubenin branch_restaurant_settings satırını okur ve yazar.
/// </summary>
public static class RestaurantChargeSettings
{
    /// <summary>
    /// Registers GET and PUT on one path, both behind the tenant.manage authorization policy.
    /// </summary>
    public static IEndpointRouteBuilder MapRestaurantChargeSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/tenant/restaurant-charge-settings", GetAsync)
            .RequireAuthorization(new[] { "tenant.manage" });
        app.MapPut("/backoffice/tenant/restaurant-charge-settings", UpdateAsync)
            .RequireAuthorization(new[] { "tenant.manage" });
        return app;
    }

    /// <summary>
    /// Boolean columns come back through dialect.BoolAsInt as longs, so readers test them with ==
    /// 1L rather than treating them as bools.
    /// </summary>
    private sealed record Row(
        long ServiceCoverEnabled, string? ServiceProductId, string? CoverProductId,
        long ServicePercentBp, long CoverAmount,
        long DeliveryZoneFeeEnabled, string? DeliveryProductId);

    /// <summary>
    /// Filters only by branch_id and yields null when the branch has no settings row yet; every
    /// caller reads null as all features off and zero amounts.
    /// </summary>
    private static async Task<Row?> LoadRowAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string branchId, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(
            $"""
            SELECT {dialect.BoolAsInt("service_cover_enabled")} AS ServiceCoverEnabled,
                   service_charge_product_id AS ServiceProductId, cover_charge_product_id AS CoverProductId,
                   {dialect.AsLong("default_service_charge_percent_bp")} AS ServicePercentBp,
                   {dialect.AsLong("default_cover_charge_amount")} AS CoverAmount,
                   {dialect.BoolAsInt("delivery_zone_fee_enabled")} AS DeliveryZoneFeeEnabled,
                   default_delivery_fee_product_id AS DeliveryProductId
              FROM branch_restaurant_settings WHERE branch_id=@BranchId
            """,
            new { BranchId = branchId }, tx, cancellationToken: ct));

    /// <summary>
    /// Ortak okuyucu: şubenin ayar satırından hizmet/kuver/teslimat bayraklarını üretir.
    /// Satır yoksa tüm bayraklar kapalı döner.
    /// </summary>
    internal static async Task<RestaurantChargeFlags> LoadFlagsAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, string branchId, CancellationToken ct)
    {
        // A missing row gives all false. The service and cover flags also need the master switch,
        // so a stored product id with ServiceCoverEnabled = 0 reads as false. The delivery flags
        // are independent of each other: DeliveryZoneFeeEnabled = 0 with a product id gives
        // (false, true). row! is reached only when enabled is true, which needs a non-null row.
        var row = await LoadRowAsync(conn, tx, dialect, branchId, ct);
        var enabled = row?.ServiceCoverEnabled == 1L;
        return new RestaurantChargeFlags(enabled,
            enabled && row!.ServiceProductId is not null,
            enabled && row!.CoverProductId is not null,
            row?.DeliveryZoneFeeEnabled == 1L,
            row?.DeliveryProductId is not null);
    }

    private static async Task<RestaurantChargeSettingsResponse> LoadResponseAsync(
        IDbConnection conn, IDbTransaction? tx, SqlDialect dialect, AuthenticatedScope scope, CancellationToken ct)
    {
        var row = await LoadRowAsync(conn, tx, dialect, scope.BranchId, ct);
        // Collects the distinct non-null ids so one query fetches every name. A product used for
        // both service and cover is queried once.
        var refIds = new[] { row?.ServiceProductId, row?.CoverProductId, row?.DeliveryProductId }
            .Where(id => id is not null).Select(id => id!).Distinct(StringComparer.Ordinal).ToArray();
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        // Skips the lookup when the row is missing or has no product ids.
        if (refIds.Length > 0)
        {
            // This lookup has no deleted_at or is_active filter, so a soft-deleted or inactive
            // product still shows its name. An id not found in this tenant gets a null name.
            var rows = await conn.QueryAsync<(string Id, string Name)>(new CommandDefinition(
                "SELECT id, name FROM products WHERE tenant_id=@TenantId AND id IN @Ids",
                new { scope.TenantId, Ids = refIds }, tx, cancellationToken: ct));
            foreach (var (id, name) in rows) names[id] = name;
        }

        // A missing row maps to disabled switches, null ids and names, 0 bp and amount 0. The
        // percent is in basis points: 1250 means 12.5%.
        return new RestaurantChargeSettingsResponse(
            row?.ServiceCoverEnabled == 1L,
            row?.ServiceProductId, row?.ServiceProductId is { } sk && names.TryGetValue(sk, out var sn) ? sn : null,
            row?.CoverProductId, row?.CoverProductId is { } ck && names.TryGetValue(ck, out var cn) ? cn : null,
            (int)(row?.ServicePercentBp ?? 0L),
            row?.CoverAmount ?? 0L,
            row?.DeliveryZoneFeeEnabled == 1L,
            row?.DeliveryProductId, row?.DeliveryProductId is { } dk && names.TryGetValue(dk, out var dn) ? dn : null);
    }

    private static async Task<IResult> GetAsync(
        ClaimsPrincipal user, IDbConnectionFactory factory, SqlDialect dialect, CancellationToken ct)
    {
        // Tenant and branch come from the caller's claims, so a user can only read their own
        // branch's settings.
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        return Results.Ok(await LoadResponseAsync(conn, null, dialect, scope, ct));
    }

    private static IResult Invalid(string code, string message)
        => Results.BadRequest(new { message, code });

    private static async Task<IResult> UpdateAsync(
        [FromBody] UpdateRestaurantChargeSettingsRequest request, ClaimsPrincipal user,
        IDbConnectionFactory factory, SqlDialect dialect, TimeProvider clock, CancellationToken ct)
    {
        // Blank or whitespace ids become null, so "  " counts as no product. Other ids are trimmed
        // before they are checked and stored.
        var serviceProductId = Normalize(request.ServiceChargeProductId);
        var coverProductId = Normalize(request.CoverChargeProductId);
        var deliveryProductId = Normalize(request.DeliveryFeeProductId);

        // The valid range is 0 to 10 000 basis points, where 10 000 is 100% and 1500 is 15%.
        if (request.DefaultServiceChargePercentBp is < 0 or > 10_000)
            return Invalid("CHARGE_SETTINGS_INVALID_PERCENT", "Varsayılan servis yüzdesi 0-100 aralığında olmalıdır.");
        if (request.DefaultCoverChargeAmount < 0)
            return Invalid("CHARGE_SETTINGS_INVALID_AMOUNT", "Varsayılan kuver tutarı negatif olamaz.");
        // At least one of the service or cover products is needed only while the switch is on. Ids
        // sent with the switch off are still stored.
        if (request.ServiceCoverEnabled && serviceProductId is null && coverProductId is null)
            return Invalid("SERVICE_COVER_PRODUCT_REQUIRED",
                "Servis / Kuver açıkken en az bir hizmet ürünü (servis veya kuver) seçilmelidir.");
        if (request.DeliveryZoneFeeEnabled && deliveryProductId is null)
            return Invalid("DELIVERY_FEE_PRODUCT_REQUIRED",
                "Teslimat bölgesi ücreti açıkken teslimat ücreti ürünü seçilmelidir.");

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // One transaction covers the product checks, the upsert and the re-read, so a failure at
        // any step leaves the row as it was.
        using var tx = conn.BeginTransaction();
        try
        {
            // Each referenced product must belong to the tenant, not be soft-deleted, and be
            // active. The first failure rolls back and returns 400 before anything is written.
            foreach (var productId in new[] { serviceProductId, coverProductId, deliveryProductId })
            {
                if (productId is null) continue;
                var exists = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                    "SELECT COUNT(*) FROM products WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL AND is_active",
                    new { Id = productId, scope.TenantId }, tx, cancellationToken: ct));
                if (exists == 0)
                {
                    tx.Rollback();
                    return Invalid("CHARGE_PRODUCT_UNAVAILABLE", "Seçilen hizmet ürünü aktif değil veya bulunamıyor.");
                }
            }

            // Upsert keyed on branch_id. Every column is overwritten, so an omitted product id
            // clears the stored one. Booleans are written as 1 or 0 to match how they are read
            // back.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO branch_restaurant_settings
                 (branch_id, service_cover_enabled, service_charge_product_id, cover_charge_product_id,
                  default_service_charge_percent_bp, default_cover_charge_amount,
                  delivery_zone_fee_enabled, default_delivery_fee_product_id, updated_at)
                VALUES (@BranchId, @ServiceCoverEnabled, @ServiceProductId, @CoverProductId,
                  @PercentBp, @CoverAmount, @DeliveryZoneFeeEnabled, @DeliveryProductId, @Now)
                ON CONFLICT (branch_id) DO UPDATE SET
                    service_cover_enabled = @ServiceCoverEnabled,
                    service_charge_product_id = @ServiceProductId,
                    cover_charge_product_id = @CoverProductId,
                    default_service_charge_percent_bp = @PercentBp,
                    default_cover_charge_amount = @CoverAmount,
                    delivery_zone_fee_enabled = @DeliveryZoneFeeEnabled,
                    default_delivery_fee_product_id = @DeliveryProductId,
                    updated_at = @Now
                """,
                new
                {
                    scope.BranchId,
                    ServiceCoverEnabled = request.ServiceCoverEnabled ? 1 : 0,
                    ServiceProductId = serviceProductId,
                    CoverProductId = coverProductId,
                    PercentBp = request.DefaultServiceChargePercentBp,
                    CoverAmount = request.DefaultCoverChargeAmount,
                    DeliveryZoneFeeEnabled = request.DeliveryZoneFeeEnabled ? 1 : 0,
                    DeliveryProductId = deliveryProductId,
                    Now = now
                }, tx, cancellationToken: ct));

            // Reading inside the same transaction returns the just-written values together with
            // their product names.
            var response = await LoadResponseAsync(conn, tx, dialect, scope, ct);
            tx.Commit();
            return Results.Ok(response);
        }
        catch
        {
            // Any exception, including cancellation, rolls back and is rethrown.
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input, otherwise the trimmed value.
    /// </summary>
    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
