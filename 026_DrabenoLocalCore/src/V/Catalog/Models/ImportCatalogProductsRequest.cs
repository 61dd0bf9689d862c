/*
 * Request record that carries the product import data as one Base64-encoded string.
 */
namespace Drabeno.LocalCore.V.Catalog.Models;

public sealed record ImportCatalogProductsRequest(string Base64);
