/*
 * Immutable records carrying a cancel reason's label, sort order and active flag in requests and
 * responses.
 */
namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// SortOrder may be omitted on create, but the update request requires it.
/// </summary>
public sealed record CreateCancelReasonRequest(string Label, int? SortOrder);

public sealed record UpdateCancelReasonRequest(string Label, int SortOrder, bool IsActive);

public sealed record CancelReasonResponse(string Id, string Label, int SortOrder, bool IsActive);
