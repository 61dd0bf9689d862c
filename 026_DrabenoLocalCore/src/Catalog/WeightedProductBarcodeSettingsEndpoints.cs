/*
 * Lets a tenant read and save its weighted-product barcode prefix, stored in one
 * barcode_profile_settings row per tenant. Reads fall back to the default prefix when the stored
 * value is missing or is not two digits. Both routes answer with the object built by Describe,
 * which also lists the weighted label prefixes taken from the tenant's profiles override JSON.
 * GetDefaultPrefixAsync gives other code the effective prefix, optionally inside an existing
 * transaction.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Technical;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Catalog;

/// <summary>
/// A null or blank Prefix clears the override rather than being rejected.
/// </summary>
public sealed record WeightedProductBarcodeSettingsRequest(string? Prefix);

public static class WeightedProductBarcodeSettingsEndpoints
{
    public static IEndpointRouteBuilder MapWeightedProductBarcodeSettingsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/backoffice/weighted-product-barcode-settings", GetAsync)
            .RequireAuthorization("product.view");
        app.MapPut("/backoffice/weighted-product-barcode-settings", SaveAsync)
            .RequireAuthorization("product.manage");
        return app;
    }

    /// <summary>
    /// Expects a connection that is already open; this method does not open it. A missing row, a
    /// null column or a malformed stored value all yield DefaultPrefix.
    /// </summary>
    public static async Task<string> GetDefaultPrefixAsync(IDbConnection conn, IDbTransaction? tx, string tenantId,
        CancellationToken ct)
    {
        var stored = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT weighted_product_prefix FROM barcode_profile_settings WHERE tenant_id=@TenantId",
            new { TenantId = tenantId }, tx, cancellationToken: ct));
        var prefix = stored?.Trim();
        return WeightedProductBarcode.IsValidPrefix(prefix) ? prefix! : WeightedProductBarcode.DefaultPrefix;
    }

    private static async Task<IResult> GetAsync(ClaimsPrincipal user, IDbConnectionFactory factory,
        CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        // With no row, the tuple comes back with both fields null, which reads as no override and
        // no profiles.
        var row = await conn.QuerySingleOrDefaultAsync<(string? Prefix, string? Profiles)>(new CommandDefinition(
            """
            SELECT weighted_product_prefix AS "Prefix", weighted_profiles_override AS "Profiles"
              FROM barcode_profile_settings WHERE tenant_id=@TenantId
            """, new { scope.TenantId }, cancellationToken: ct));
        // A stored value that is not two digits counts as no override, so HasOverride can be false
        // even when the column is not null.
        var hasOverride = WeightedProductBarcode.IsValidPrefix(row.Prefix?.Trim());
        var prefix = hasOverride ? row.Prefix!.Trim() : WeightedProductBarcode.DefaultPrefix;
        return Results.Ok(Describe(prefix, hasOverride, row.Profiles));
    }

    private static async Task<IResult> SaveAsync(WeightedProductBarcodeSettingsRequest request,
        ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // Whitespace-only input becomes null, which the upsert writes to clear the override.
        var prefix = string.IsNullOrWhiteSpace(request.Prefix) ? null : request.Prefix.Trim();
        if (prefix is not null && !WeightedProductBarcode.IsValidPrefix(prefix))
            return Results.BadRequest(new
            {
                Message = WeightedProductBarcode.InvalidPrefixMessage,
                Code = WeightedProductBarcode.InvalidPrefixCode,
            });

        var scope = AuthenticatedScope.From(user);
        var now = clock.GetUtcNow();
        using var conn = factory.Create();
        conn.Open();
        // On conflict only the prefix and the audit columns change. The existing row keeps its id
        // and its weighted_profiles_override. The new ULID is used only when the tenant has no row
        // yet.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO barcode_profile_settings (id, tenant_id, weighted_product_prefix, updated_at, updated_by_user_id)
            VALUES (@Id, @TenantId, @Prefix, @Now, @UserId)
            ON CONFLICT (tenant_id)
            DO UPDATE SET weighted_product_prefix=EXCLUDED.weighted_product_prefix,
                          updated_at=EXCLUDED.updated_at,
                          updated_by_user_id=EXCLUDED.updated_by_user_id
            """,
            new { Id = Ulid.NewUlid(now), scope.TenantId, Prefix = prefix, Now = now, UserId = scope.UserId },
            cancellationToken: ct));
        // The profiles override is read back after the write because the request does not carry it
        // and Describe needs it.
        var profiles = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT weighted_profiles_override FROM barcode_profile_settings WHERE tenant_id=@TenantId",
            new { scope.TenantId }, cancellationToken: ct));
        // HasOverride here follows the request, not a fresh read of the stored prefix.
        return Results.Ok(Describe(prefix ?? WeightedProductBarcode.DefaultPrefix, prefix is not null, profiles));
    }

    /// <summary>
    /// ExampleLabelBarcode uses PLU 1, so prefix "27" gives "2700001". Generate cannot throw here
    /// because both callers pass either a validated prefix or the default.
    /// </summary>
    private static object Describe(string prefix, bool hasOverride, string? weightedProfilesOverrideJson)
    {
        var weightedLabelPrefixes =
            BarcodeProfileEndpointRouteBuilderExtensions.WeightedLabelPrefixes(weightedProfilesOverrideJson);
        return new
        {
            Prefix = prefix,
            DefaultPrefix = WeightedProductBarcode.DefaultPrefix,
            HasOverride = hasOverride,
            PluLength = WeightedProductBarcode.PluLength,
            BarcodeLength = WeightedProductBarcode.BarcodeLength,
            ExampleLabelBarcode = WeightedProductBarcode.Generate(prefix, 1).Barcode,
            WeightedLabelPrefixes = weightedLabelPrefixes,
            // Mevcut ana prefix'in raf etiketi öneklerinden biri olup olmadığını gösterir.
            IsPrimaryAmongWeightedLabelPrefixes = weightedLabelPrefixes.Contains(prefix, StringComparer.Ordinal),
        };
    }
}
