/*
 * Immutable record for one category row, with an id, a name, a nullable parent id and a long sort
 * order.
 */
namespace Drabeno.LocalCore.Patron;

public sealed record PatronCategoryListItem(
    string Id,
    string Name,
    string? ParentId,
    long SortOrder);
