/*
 * Declares immutable request records carrying table layout items, quick-setup groups and table
 * default settings, with no behaviour of their own.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record SaveLayoutRequest(IReadOnlyList<TableLayoutItem> Items);

/// <summary>
/// Being a record, two groups with identical field values compare equal.
/// </summary>
public sealed record QuickSetupGroup(string HallName, string Prefix, int Start, int Count, int Capacity, string Shape);

public sealed record QuickSetupRequest(IReadOnlyList<QuickSetupGroup> Groups);

public sealed record TableDefaultsRequest(int Capacity, string TableType, string Shape, double Width, double Height);
