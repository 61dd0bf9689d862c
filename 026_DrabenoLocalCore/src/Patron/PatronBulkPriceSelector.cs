/*
 * Immutable record holding three nullable selection criteria: a product id list, a category id and
 * a search term.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Patron;

public sealed record PatronBulkPriceSelector(
    IReadOnlyList<string>? ProductIds,
    string? CategoryId,
    string? SearchTerm);
