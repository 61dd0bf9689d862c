/*
 * Immutable request records for creating, updating, finding or creating by name, and reordering
 * catalog categories.
 */
namespace Drabeno.LocalCore.V.Catalog.Models;

public sealed record CreateCatalogCategoryRequest(
    string Name,
    string? ParentId,
    string? Color = null,
    long? SortOrder = null);

/// <summary>
/// Unlike the create request, an update must give both SortOrder and RowVersion, since neither has
/// a default.
/// </summary>
public sealed record UpdateCatalogCategoryRequest(
    string Name,
    string? ParentId,
    string? Color,
    long SortOrder,
    long RowVersion);

public sealed record FindOrCreateCatalogCategoryRequest(string Name);

public sealed record ReorderCatalogCategoriesRequest(IReadOnlyList<string> OrderedIds);
