/*
 * Record pairing a list of product ids with a single role string.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Restaurant.Recipes;

public sealed record SetProductRoleRequest(
    IReadOnlyList<string> ProductIds,
    string Role);
