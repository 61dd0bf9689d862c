/*
 * Request bodies for table service: opening a table, changing its waiter or guest count, and
 * grouping tables under a primary table.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record OpenTableRequest(int GuestCount, string? WaiterUserId, string? Note);

public sealed record ChangeWaiterRequest(string WaiterUserId);

public sealed record ChangeGuestCountRequest(int GuestCount);

public sealed record CreateTableGroupRequest(string Name, IReadOnlyList<string> TableIds, string PrimaryTableId);
