/*
 * Immutable snapshot of a printer's online, paper, cover and error state, stamped with its check
 * time.
 */
namespace Drabeno.DeviceSdk.Printing;

public sealed record PrinterStatus(
    PrinterOnlineState Online,
    PaperState Paper,
    CoverState Cover,
    bool HasCutterError,
    bool HasGenericError,
    DateTimeOffset CheckedAtUtc,
    bool StatusUnsupported);
