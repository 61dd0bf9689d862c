/*
 * Maps the ordering panel's routes for listing, adding and deleting product aliases and for
 * previewing order text, each behind an authorization policy. The alias handlers build the
 * caller's scope from the claims principal, pass it to ProductAliasStore and turn the store's
 * result into an HTTP status. The preview handler first checks the text. It then opens one
 * connection, loads the scope's matchable products with their aliases and interprets the text
 * against a ProductMatcher. Only when that yields quote requests does it price them through
 * CartQuoteService on the same connection.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Drabeno.LocalCore.Auth;

namespace Drabeno.LocalCore.Ordering;

/// <summary>
/// Sipariş panelinin uçları: metinden sepet ÖNERİSİ (persiste edilmez) + takma ad YÖNETİMİ
/// (tanınamayan satırlar için eklenen / düzeltilen adlar).
/// </summary>
public static class OrderingEndpoints
{
    public static IEndpointRouteBuilder MapOrderingEndpoints(this IEndpointRouteBuilder app)
    {
        // ---- Ürün alias'ları ----
        app.MapGet("/catalog/product-aliases", ListAliasesAsync).RequireAuthorization("product.view");
        // Reading aliases needs only product.view, but adding or deleting one needs
        // product.manage.
        app.MapPost("/catalog/product-aliases", AddAliasAsync).RequireAuthorization("product.manage");
        app.MapDelete("/catalog/product-aliases/{id}", DeleteAliasAsync).RequireAuthorization("product.manage");

        // ---- Sipariş metni önizleme ----
        app.MapPost("/ordering/text/preview", PreviewAsync).RequireAuthorization("product.view");
        return app;
    }

    private static async Task<IResult> ListAliasesAsync(
        string? productId, ClaimsPrincipal user, ProductAliasStore store, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        var items = await store.ListAsync(scope, productId, ct);
        return Results.Ok(new { items });
    }

    private static async Task<IResult> AddAliasAsync(
        AddProductAliasRequest request, ClaimsPrincipal user, ProductAliasStore store, CancellationToken ct)
    {
        // Only the product id is checked and trimmed here; alias and source go to the store as
        // sent, and any rejection comes back as an outcome.
        if (string.IsNullOrWhiteSpace(request.ProductId))
            return Results.BadRequest(new { error = "Ürün seçilmedi.", code = "PRODUCT_REQUIRED" });
        var scope = AuthenticatedScope.From(user);
        var (outcome, view) = await store.AddAsync(scope, request.ProductId.Trim(), request.Alias, request.Source, ct);
        // Every outcome other than the three named ones becomes 400 ALIAS_INVALID. The Added
        // branch relies on the store returning a non-null view.
        return outcome switch
        {
            ProductAliasAddOutcome.Added =>
                Results.Created("/catalog/product-aliases/" + view!.Id, view),
            ProductAliasAddOutcome.ProductNotFound =>
                Results.NotFound(new { error = "Ürün bulunamadı.", code = "PRODUCT_NOT_FOUND" }),
            ProductAliasAddOutcome.Duplicate =>
                Results.Conflict(new { error = "Bu takma ad bu ürüne zaten bağlı.", code = "ALIAS_EXISTS" }),
            _ => Results.BadRequest(new
            {
                error = "Takma ad 2–60 karakter olmalı; kaynak MANUAL ya da LEARNED.",
                code = "ALIAS_INVALID"
            }),
        };
    }

    private static async Task<IResult> DeleteAliasAsync(
        string id, ClaimsPrincipal user, ProductAliasStore store, CancellationToken ct)
    {
        var scope = AuthenticatedScope.From(user);
        // The store's true or false result maps to 204 with no body or to 404 ALIAS_NOT_FOUND.
        var ok = await store.DeleteAsync(scope, id, ct);
        return ok
            ? Results.NoContent()
            : Results.NotFound(new { error = "Takma ad bulunamadı.", code = "ALIAS_NOT_FOUND" });
    }

    /// <summary>
    /// Measured in UTF-16 chars through string.Length, so 1000 is accepted and 1001 is rejected.
    /// </summary>
    public const int MaxTextLength = 1000;

    private static async Task<IResult> PreviewAsync(
        OrderTextPreviewRequest request, ClaimsPrincipal user, Data.IDbConnectionFactory factory,
        CartQuoteService quotes, CancellationToken ct)
    {
        // Null, empty or whitespace-only text is rejected first, which guarantees Text is non-null
        // for the length check below.
        if (string.IsNullOrWhiteSpace(request.Text))
            return Results.BadRequest(new { error = "Metin boş.", code = "TEXT_REQUIRED" });
        // Sınırsız metin kabul etme.
        if (request.Text.Length > MaxTextLength)
            return Results.BadRequest(new { error = $"Metin en fazla {MaxTextLength} karakter olabilir.", code = "FIELD_TOO_LONG" });
        var scope = AuthenticatedScope.From(user);
        // One connection serves both the catalog load and the quote, and is disposed when the
        // handler returns; no transaction is passed to either call.
        using var conn = factory.Create();
        conn.Open();
        // The whole matchable catalog for the tenant and branch is loaded on every preview
        // request.
        var products = await OrderingCatalog.LoadMatchablesAsync(conn, null, scope.TenantId, scope.BranchId, ct);
        var matcher = new ProductMatcher(products);
        var interpretation = OrderTextInterpreter.Interpret(request.Text, matcher);
        var quoteRequests = OrderTextInterpreter.ToQuoteRequests(interpretation);
        // When no line produces a quote request, pricing is skipped and cartQuote is null in the
        // response.
        var quote = quoteRequests.Count == 0
            ? null
            : await quotes.QuoteAsync(conn, null, scope, quoteRequests, request.DeliveryZoneId, ct);
        // Enum values are sent as their names, and candidates are filled only for Ambiguous lines,
        // giving an empty array otherwise.
        return Results.Ok(new
        {
            normalized = interpretation.Normalized,
            flags = interpretation.Flags,
            needsClarification = interpretation.NeedsClarification,
            warnings = interpretation.Warnings,
            lines = interpretation.Lines.Select(l => new
            {
                index = l.Index,
                action = l.Action.ToString(),
                status = l.Status.ToString(),
                phrase = l.Phrase,
                product = l.Product, // kesin eşleşme
                candidates = l.Status == ProductMatchStatus.Ambiguous
                    ? l.Candidates : Array.Empty<ProductCandidate>(), // belirsiz: aday listesi
                quantity = l.Quantity,
                quantityGiven = l.QuantityGiven,
                weightGiven = l.WeightGiven,
                notes = l.Notes,
            }),
            cartQuote = quote,
        });
    }
}
