/*
 * Serves the read and full overwrite of a product's QR menu details, always limited to the
 * caller's tenant and to products that are not soft-deleted. GET reads the five columns and turns
 * the stored CSV tag columns back into lists with ProductMenuDetails.Split. PUT checks the tags
 * against the fixed code lists and checks calories and prep minutes against their ranges before
 * opening a connection, then writes all five columns plus updated_at in one UPDATE. The PUT reply
 * is built from the normalized CSV values, not the raw request, so it matches what a later GET
 * returns.
 */
using System.Security.Claims;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.Catalog;

/// <summary>
/// Ürün QR menü detay uçları: lokal <c>products</c> tablosundaki
/// <c>allergen_tags</c>/<c>diet_tags</c>/<c>calories_kcal</c>/<c>prep_minutes</c>/<c>is_featured</c> kolonları
/// (NULL = "bilinmiyor"). Güncelleme <see cref="QrMenuPublishTriggerFilter"/> filtresiyle yayım tetikler.
/// </summary>
public static class ProductMenuDetailsEndpoints
{
    public static IEndpointRouteBuilder MapProductMenuDetailsEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/catalog/products/{id}/menu-details", GetAsync).RequireAuthorization("product.view");
        // The publish filter is attached only to PUT, because a GET changes nothing that would
        // need republishing.
        app.MapPut("/catalog/products/{id}/menu-details", PutAsync)
            .RequireAuthorization("product.manage")
            .AddEndpointFilter<QrMenuPublishTriggerFilter>();
        return app;
    }

    static async Task<IResult> GetAsync(string id, ClaimsPrincipal user, IDbConnectionFactory factory, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        var row = await conn.QuerySingleOrDefaultAsync<DetailsRow?>(new CommandDefinition(
            "SELECT allergen_tags, diet_tags, calories_kcal, prep_minutes, is_featured FROM products WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL",
            new { Id = id, scope.TenantId }, cancellationToken: ct));
        if (row is null) return Results.NotFound(new { error = "Ürün bulunamadı." });
        return Results.Ok(ToDto(row));
    }

    static async Task<IResult> PutAsync(
        string id, UpdateProductMenuDetailsRequest request, ClaimsPrincipal user, IDbConnectionFactory factory, TimeProvider clock, CancellationToken ct)
    {
        // A null or empty list gives null, which clears the column. The first unknown code stops
        // the check. For example, [" Milk", "gluten"] is stored as "gluten,milk", in AllergenCodes
        // order.
        var allergens = ProductMenuDetails.ToCsv(request.Allergens, ProductMenuDetails.AllergenCodes, out var invalidAllergen);
        if (invalidAllergen is not null)
            return Results.BadRequest(new { error = $"Geçersiz alerjen kodu: {invalidAllergen}", code = "MENU_DETAILS_ALLERGEN_INVALID" });
        var dietTags = ProductMenuDetails.ToCsv(request.DietTags, ProductMenuDetails.DietCodes, out var invalidDiet);
        if (invalidDiet is not null)
            return Results.BadRequest(new { error = $"Geçersiz beslenme etiketi: {invalidDiet}", code = "MENU_DETAILS_DIET_INVALID" });
        // A null value matches neither bound, so it passes and clears the column. Both ends are
        // allowed: 0 and 20000 are accepted.
        if (request.CaloriesKcal is < 0 or > ProductMenuDetails.MaxCaloriesKcal)
            return Results.BadRequest(new { error = $"Kalori 0 ile {ProductMenuDetails.MaxCaloriesKcal} arasında olmalı.", code = "MENU_DETAILS_CALORIES_INVALID" });
        if (request.PrepMinutes is < 0 or > ProductMenuDetails.MaxPrepMinutes)
            return Results.BadRequest(new { error = $"Hazırlama süresi 0 ile {ProductMenuDetails.MaxPrepMinutes} dakika arasında olmalı.", code = "MENU_DETAILS_PREP_INVALID" });

        var scope = AuthenticatedScope.From(user);
        using var conn = factory.Create();
        conn.Open();
        const string sql = @"UPDATE products
   SET allergen_tags=@Allergens, diet_tags=@DietTags, calories_kcal=@Calories, prep_minutes=@Prep, is_featured=@Featured, updated_at=@Now
 WHERE id=@Id AND tenant_id=@TenantId AND deleted_at IS NULL";
        // A null or false IsFeatured is stored as 0.
        var affected = await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            Id = id, scope.TenantId, Allergens = allergens, DietTags = dietTags,
            Calories = request.CaloriesKcal, Prep = request.PrepMinutes,
            Featured = request.IsFeatured == true ? 1 : 0, Now = clock.GetUtcNow(),
        }, cancellationToken: ct));
        // Zero rows means the id is unknown, belongs to another tenant, or is soft-deleted.
        if (affected == 0) return Results.NotFound(new { error = "Ürün bulunamadı." });
        return Results.Ok(new ProductMenuDetailsDto(ProductMenuDetails.Split(allergens), ProductMenuDetails.Split(dietTags), request.CaloriesKcal, request.PrepMinutes, request.IsFeatured == true));
    }

    /// <summary>
    /// Integer columns arrive as long and are cast to int. Any nonzero is_featured counts as true.
    /// </summary>
    static ProductMenuDetailsDto ToDto(DetailsRow row) => new(
        ProductMenuDetails.Split(row.allergen_tags), ProductMenuDetails.Split(row.diet_tags),
        row.calories_kcal is null ? null : (int)row.calories_kcal.Value,
        row.prep_minutes is null ? null : (int)row.prep_minutes.Value,
        row.is_featured != 0);

    /// <summary>
    /// The parameter names match the column names, so Dapper maps the row without SQL aliases.
    /// </summary>
    sealed record DetailsRow(string? allergen_tags, string? diet_tags, long? calories_kcal, long? prep_minutes, long is_featured);
}
