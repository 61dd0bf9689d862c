/*
 * Request and item records for the POS shortcut endpoints: creating a product shortcut with an
 * optional category, moving a shortcut to another category, and reordering shortcuts by id with
 * explicit sort values.
 */
using Drabeno.LocalCore.Technical;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Industry;
using Microsoft.AspNetCore.Routing;

namespace Drabeno.LocalCore.Pos;

public sealed record CreatePosShortcutRequest(string ProductId, string? CategoryId = null);
public sealed record MovePosShortcutCategoryRequest(string? CategoryId);
public sealed record PosShortcutOrderItem(string Id, long SortOrder);
/// <summary>
/// Items is nullable, so a request body without items binds to null rather than to an empty list.
/// </summary>
public sealed record ReorderPosShortcutsRequest(IReadOnlyList<PosShortcutOrderItem>? Items);
