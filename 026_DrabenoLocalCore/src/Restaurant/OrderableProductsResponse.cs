/*
 * Pairs the list of orderable products with their categories in one immutable response.
 */
using System.Text.Json.Serialization;

namespace Drabeno.LocalCore.Restaurant;

public sealed record OrderableProductsResponse(IReadOnlyList<OrderableProduct> Items, IReadOnlyList<OrderableCategory> Categories);
