/*
 * Immutable row pairing a category's identifier and name with summed cost and count.
 */
namespace Drabeno.LocalCore.Features.Reports.Models;

public sealed record WasteCategoryItem(string CategoryId, string CategoryName, long CostMinor, long Count);
