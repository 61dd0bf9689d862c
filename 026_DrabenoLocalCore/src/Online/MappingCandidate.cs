/*
 * Positional record holding a product id and name, plus an optional stock code and price, compared
 * by value.
 */
namespace Drabeno.LocalCore.Online;

public sealed record MappingCandidate(string ProductId, string Name, string? StockCode, long? PriceMinor);
