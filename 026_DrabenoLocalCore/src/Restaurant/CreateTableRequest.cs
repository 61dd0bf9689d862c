/*
 * Immutable positional records carrying input for creating, updating, bulk-creating and
 * bulk-deleting tables in a hall, plus per-table layout geometry; they hold no behavior and
 * compare by value.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Restaurant;

public sealed record CreateTableRequest(
    string HallId,
    string Name,
    string Code,
    int Capacity,
    string TableType,
    string Shape,
    string? CustomColor,
    int SortOrder
);

public sealed record UpdateTableRequest(
    string HallId,
    string Name,
    string Code,
    int Capacity,
    string TableType,
    string Shape,
    string? CustomColor,
    bool IsActive,
    int SortOrder
);

/// <summary>
/// Shape and CodePrefix are nullable here, unlike Shape in CreateTableRequest.
/// </summary>
public sealed record BulkCreateTablesRequest(
    string HallId,
    string Prefix,
    int Start,
    int Count,
    int Capacity,
    string TableType,
    string? Shape,
    string? CodePrefix
);

public sealed record BulkDeleteTablesRequest(
    IReadOnlyList<string> Ids
);

/// <summary>
/// Every geometry field is nullable, so an item may carry any subset of position, size and
/// rotation.
/// </summary>
public sealed record TableLayoutItem(
    string Id,
    double? PosX,
    double? PosY,
    double? Width,
    double? Height,
    double? Rotation
);
