namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Outcome of a cashier-initiated fiscal slip reprint. One of three cases is
/// observable at the response level so the caller (HTTP layer) can decide what
/// kind of audit event to emit without inspecting device internals:
///   - All flags false + non-null FiscalReceiptNo: device accepted the print.
///   - DeviceNotReady: device is connected and reporting state, but the printer
///     refused (cover open, paper out, etc.). Caller may retry after the operator
///     fixes the hardware — no audit, no fiscal-receipt replacement.
///   - DeviceUnreachable: device could not be reached over the wire (COM-port
///     timeout, AligoPOS HTTP error, etc.). The device's internal state may be
///     unknown — likely paper-cutter-related — and the only "known cancelled"
///     path is via <see cref="ReconciledCancelled"/> if the device prints a
///     CANCEL slip on POLL.
///
/// ReconcileError carries any &lt;RC&gt; value reported by the device's RESULT slip;
/// it is independent of the printer-side flags above and only set when the device
/// explicitly reports a cancellation code AND ReconciledCancelled is true.
/// </summary>
public sealed record FiscalReprintResponse(
    string SaleId,
    string FiscalStatus,
    string? FiscalReceiptNo,
    bool DeviceNotReady,
    bool DeviceUnreachable,
    bool DeviceConfirmedCancelled,
    bool ReconciledCancelled,
    string? ReconcileError,
    string Message,
    string FiscalAction,      // "REPRINT" | "RESET"
    string? FiscalErrorCode,  // device <ERR> value, RESET path only
    bool FiscalIsMock = false,
    int? CardFailureStreak = null);  // cashier-attended failed card attempts so far; non-null only when FiscalStatus != "Success"
