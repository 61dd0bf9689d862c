/*
 * Carries the fields of a hall create-or-update request, with an optional Id.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record UpsertHallRequest(string? Id, string Name, string? Code, string? Description, bool? IsActive, int SortOrder);
