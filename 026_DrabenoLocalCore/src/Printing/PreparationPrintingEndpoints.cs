/*
 * Immutable request records carrying a mode, optional printer profile id and kind, singly or with
 * a list of ids.
 */
namespace Drabeno.LocalCore.Printing;

public sealed record SetPreparationPrinterRequest(
    string Mode,
    string? PrinterProfileId,
    string? PrinterKind = null);

public sealed record BulkPreparationPrinterRequest(
    IReadOnlyList<string> Ids,
    string Mode,
    string? PrinterProfileId,
    string? PrinterKind = null);
