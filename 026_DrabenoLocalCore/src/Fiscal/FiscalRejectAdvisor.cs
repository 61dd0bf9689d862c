/*
 * Turns a device rejection into one advice code string. The structured condition is checked first,
 * and only conditions with no case, including None with a non-blank error code, fall back to
 * keyword checks on the lowercased device message. Anything still unmatched becomes
 * CashierDecision.
 */
using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Mali basımın cihaz tarafından reddedilme nedenini operatöre çözüm önerisine dönüştürür;
/// öneri yalnız yönlendirmedir, karar operatördedir.
/// </summary>
public static class FiscalRejectAdvisor
{
    /// <summary>
    /// Advice codes are plain string constants returned by Advise; None means no advice is offered.
    /// </summary>
    public const string None = "None";
    public const string CheckConnection = "CheckConnection";
    public const string ResumePaper = "ResumePaper";
    public const string Reconcile = "Reconcile";
    public const string RePairDevice = "RePairDevice";
    public const string TakeZReport = "TakeZReport";
    public const string RetryThenTakeZReport = "RetryThenTakeZReport";
    public const string FixDeviceClock = "FixDeviceClock";
    public const string CheckDeviceState = "CheckDeviceState";
    public const string FixVatRate = "FixVatRate";
    public const string CashierDecision = "CashierDecision";
    public const string CallSupport = "CallSupport";
    public const string EnableExternalCardAsCash = "EnableExternalCardAsCash";
    public const string CheckPaymentType = "CheckPaymentType";

    public static string Advise(FiscalCondition condition, string? errorCode, string? deviceMessage)
    {
        // None comes back here only when there is no condition and a blank error code. A condition
        // of None with an error code goes on to the message checks.
        if (condition == FiscalCondition.None && string.IsNullOrWhiteSpace(errorCode)) return None;
        switch (condition)
        {
            case FiscalCondition.DeviceOffline: return CheckConnection;
            case FiscalCondition.PaperOut:
            case FiscalCondition.PrinterPaused:
                return ResumePaper;
            case FiscalCondition.PrinterSensorError: return CheckDeviceState;
            case FiscalCondition.ZReportPending: return TakeZReport;
            case FiscalCondition.DateTimeExpired: return FixDeviceClock;
            case FiscalCondition.VatRateInvalid: return FixVatRate;
            case FiscalCondition.DuplicateCommand:
            case FiscalCondition.CommandInProgress:
            case FiscalCondition.DuplicateDocument:
                return Reconcile;
            case FiscalCondition.DayMismatch: return RePairDevice;
            case FiscalCondition.AlreadyStarted: return RetryThenTakeZReport;
            case FiscalCondition.HardwareFault: return CallSupport;
            // This condition deliberately maps to None even when an error code is present.
            case FiscalCondition.InternalVatGroupEncoding: return None;
            case FiscalCondition.SuspendedPaperPresent:
            case FiscalCondition.GenericRejection:
                return CashierDecision;
        }

        // The checks run in order. A message containing both "gün sonu" and "saat" yields
        // TakeZReport, because the Z-report check comes before the clock check.
        var msg = (deviceMessage ?? string.Empty).ToLowerInvariant();
        if (msg.Contains("z rapor") || msg.Contains("gün sonu") || msg.Contains("gun sonu")) return TakeZReport;
        if (msg.Contains("tarih") || msg.Contains("saat")) return FixDeviceClock;
        if (msg.Contains("mühür") || msg.Contains("muhur") || msg.Contains("mali hafıza") ||
            msg.Contains("mali hafiza") || msg.Contains("hafıza dolu") || msg.Contains("hafiza dolu")) return CallSupport;
        // A message matching no keyword, including an empty or null message, defaults to
        // CashierDecision.
        return CashierDecision;
    }
}
