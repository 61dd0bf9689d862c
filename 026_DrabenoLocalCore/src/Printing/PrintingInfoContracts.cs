/*
 * Immutable request records that carry id lists for bulk product and category preparation-info
 * requests.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Printing;

public sealed record BulkProductPreparationInfoRequest(
    IReadOnlyList<string> Ids,
    string Mode,
    IReadOnlyList<string> PrinterProfileIds);

/// <summary>
/// Holds no category id of its own, only the printer profile ids.
/// </summary>
public sealed record SetCategoryPreparationInfoRequest(
    IReadOnlyList<string> PrinterProfileIds);
