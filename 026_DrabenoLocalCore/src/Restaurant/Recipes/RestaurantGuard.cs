/*
 * Gates recipe and stock operations on the tenant's industry capabilities.
 * IsRecipeModuleEnabledAsync is the shared check, with an optional cache. CheckAsync turns a
 * refusal into a 403 JSON response for endpoints, while EnsureAsync throws
 * RestaurantSectorException so that callers can pass a transaction.
 */
using System.Data;
using Drabeno.LocalCore.Industry;
using Microsoft.AspNetCore.Http;

namespace Drabeno.LocalCore.Restaurant.Recipes;

/// <summary>Fail-closed guards for reçete / recipe stock operations.</summary>
public static class RestaurantGuard
{
    /// <summary>Reçete modülü işletmenin sektör yeteneklerine göre etkin mi.</summary>
    public static async Task<bool> IsRecipeModuleEnabledAsync(
        IDbConnection conn,
        string tenantId,
        IDbTransaction? tx,
        CancellationToken ct,
        TenantCapabilityCache? cache = null)
    {
        var capsObj = await TenantCapabilities.LoadAsync(conn, tx, tenantId, ct, cache);
        // If the loaded object is null or not IndustryCapabilities, caps is null and the method
        // returns false, so the module stays closed.
        var caps = capsObj as IndustryCapabilities;
        return caps?.RecipesEnabled == true;
    }

    public static async Task<IResult?> CheckAsync(
        IDbConnection conn,
        string tenantId,
        CancellationToken ct,
        TenantCapabilityCache? cache = null)
    {
        var enabled = await IsRecipeModuleEnabledAsync(conn, tenantId, tx: null, ct, cache);
        // Null means allowed and the caller should continue; otherwise it returns the response.
        return enabled
            ? null
            : Results.Json(
                new
                {
                    error = "Bu işletme sektörü reçete/stok modülünü kullanamaz.",
                    code = "RECIPE_MODULE_SECTOR_DISABLED"
                },
                statusCode: StatusCodes.Status403Forbidden);
    }

    public static async Task EnsureAsync(
        IDbConnection conn,
        string tenantId,
        IDbTransaction? tx,
        CancellationToken ct,
        TenantCapabilityCache? cache = null)
    {
        var enabled = await IsRecipeModuleEnabledAsync(conn, tenantId, tx, ct, cache);
        if (!enabled) throw new RestaurantSectorException();
    }
}

public sealed class RestaurantSectorException : Exception
{
    /// <summary>
    /// Matches the code in CheckAsync's JSON body, so both paths report the same code.
    /// </summary>
    public string Code => "RECIPE_MODULE_SECTOR_DISABLED";

    public RestaurantSectorException()
        : base("Bu işletme sektörü reçete/stok modülünü kullanamaz.") { }
}
