/*
 * Records shaping ikram reason responses and the create and update request bodies.
 */
namespace Drabeno.LocalCore.Restaurant;

public sealed record IkramReasonResponse(string Id, string Label, int SortOrder, bool IsActive);

/// <summary>
/// SortOrder is nullable here but required on update.
/// </summary>
public sealed record CreateIkramReasonRequest(string Label, int? SortOrder);

public sealed record UpdateIkramReasonRequest(string Label, int SortOrder, bool IsActive);
