/*
 * Turns a device status code string into a FiscalCondition through a fixed table of exact codes,
 * then three prefix checks, then Unknown as the final fallback. Blank or null input returns
 * Unknown before any matching is tried. Exact codes match case-sensitively and on the whole
 * string, so "pavo_conn" or "PAVO_CONN " both yield Unknown. Because the switch tests its arms in
 * order, an exact entry is always chosen before any prefix rule, and a new code listed exactly
 * overrides a prefix it happens to share.
 */
using System;
using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

// Maps Pavo N86 status code strings to engine conditions.
public static class PavoCodeMap
{
    /// <summary>
    /// Worked cases: "PAVO_CONN" hits its exact arm and gives DeviceOff; "PAVO_CANCEL_STATUS_9"
    /// matches no constant, so the third prefix guard gives NotReady; "PAVO_HTTP" without the
    /// trailing underscore fails every guard and gives Unknown.
    /// </summary>
    public static FiscalCondition Classify(string? code)
    {
        // Null, empty and whitespace-only codes all stop here. The check also guarantees that code
        // is non-null in the switch below, where the StartsWith guards would otherwise throw a
        // NullReferenceException on null.
        if (string.IsNullOrWhiteSpace(code))
        {
            return FiscalCondition.Unknown;
        }

        // Constant patterns compare whole strings, so "PAVO_CONN_LOST" is its own entry and yields
        // NotReady, not DeviceOff. Likewise, "PAVO_CANCEL_UNCERTAIN" and "PAVO_CANCEL_EMPTY" do
        // not start with "PAVO_CANCEL_STATUS_" and need their own exact arms. The prefix guards
        // use ordinal comparison, so culture settings never change the result. Any code that
        // misses every arm falls to the discard and is reported as Unknown rather than raising an
        // error.
        return code switch
        {
            // --- Device unreachable at the network level.
            "PAVO_CONN" => FiscalCondition.DeviceOff,

            // --- Host, pairing, serial, fingerprint or certificate configuration.
            "PAVO_HOST_NOT_PRIVATE" => FiscalCondition.ConfigurationError,
            "PAVO_PAIRING_PENDING" => FiscalCondition.ConfigurationError,
            "PAVO_SERIAL_REQUIRED" => FiscalCondition.ConfigurationError,
            "PAVO_SERIAL_MISMATCH" => FiscalCondition.ConfigurationError,
            "PAVO_NOT_PAIRED" => FiscalCondition.ConfigurationError,
            "PAVO_NO_SERIAL" => FiscalCondition.ConfigurationError,
            "PAVO_CERT_MISMATCH" => FiscalCondition.ConfigurationError,
            "PAVO_71_SERIAL_MISMATCH" => FiscalCondition.ConfigurationError,
            "PAVO_74_FINGERPRINT_MISMATCH" => FiscalCondition.ConfigurationError,

            // --- OUT_OF_PAPER.
            "PAVO_14_OUT_OF_PAPER" => FiscalCondition.OutOfPaper,

            // --- BUSY: a command is already in flight or the device is mid-print.
            "PAVO_138_TECHPOS_BUSY" => FiscalCondition.Busy,
            "PAVO_SALE_IN_PROGRESS" => FiscalCondition.Busy,
            "PAVO_12_PRINTER_BUSY" => FiscalCondition.Busy,
            "PAVO_15_PRINTER_TOO_HOT" => FiscalCondition.Busy,
            "PAVO_20_DEVICE_BUSY" => FiscalCondition.Busy,
            "PAVO_30_ALREADY_PROCESSING_SALE" => FiscalCondition.Busy,
            "PAVO_90_RECEIPT_PRINTING" => FiscalCondition.Busy,
            "PAVO_194_DEVICE_NOT_READY" => FiscalCondition.Busy,
            "PAVO_145_ONGOING_CANCELLATION" => FiscalCondition.Busy,
            "PAVO_RESUME_PARTIALLY_PAID" => FiscalCondition.Busy,
            "PAVO_PENDING_NOT_ABANDONED" => FiscalCondition.Busy,

            // --- NOT_READY: sale state or transport outcome not settled.
            "PAVO_130_ONGOING_SALE" => FiscalCondition.NotReady,
            "PAVO_RESUME_SALE_GONE" => FiscalCondition.NotReady,
            "PAVO_CANCEL_UNCERTAIN" => FiscalCondition.NotReady,
            "PAVO_EMPTY_SALE_DATA" => FiscalCondition.NotReady,
            "PAVO_CONN_LOST" => FiscalCondition.NotReady,
            "PAVO_NO_RECEIPT_NO" => FiscalCondition.NotReady,
            "PAVO_RECOVERY_EMPTY" => FiscalCondition.NotReady,
            "PAVO_EMPTY_RESPONSE" => FiscalCondition.NotReady,
            "PAVO_KIOSK_MODE_NO_STATE" => FiscalCondition.NotReady,
            "PAVO_129_REPEATED_ORDER_NO" => FiscalCondition.NotReady,
            "PAVO_TIMEOUT" => FiscalCondition.NotReady,
            "PAVO_CANCEL_EMPTY" => FiscalCondition.NotReady,
            "PAVO_BAD_JSON" => FiscalCondition.NotReady,

            // --- ABANDONED: sale destroyed on the device.
            "PAVO_ABANDONED_101" => FiscalCondition.Abandoned,
            "PAVO_SALE_STATUS_7" => FiscalCondition.Abandoned,
            "PAVO_SALE_STATUS_11" => FiscalCondition.Abandoned,
            "PAVO_SALE_STATUS_13" => FiscalCondition.Abandoned,
            "PAVO_ABANDONED_19" => FiscalCondition.Abandoned,

            // --- DECLINED: card terminal declined the payment.
            "PAVO_CARD_DECLINED" => FiscalCondition.Declined,

            // --- EOD: end of day required.
            "PAVO_199_EOD_REQUIRED" => FiscalCondition.EndOfDayRequired,

            // --- CLOCK_SKEW: device clock disagrees with host.
            "PAVO_CLOCK_202" => FiscalCondition.ClockSkew,
            "PAVO_CLOCK_72" => FiscalCondition.ClockSkew,

            // --- VAT_REJECTED: device refuses a VAT rate.
            "PAVO_VAT_RATE_NOT_SUPPORTED" => FiscalCondition.VatRejected,

            // --- TENDER_MISMATCH: payment lines do not reconcile with the total.
            "PAVO_PAYMENT_TOTAL_MISMATCH" => FiscalCondition.TenderMismatch,

            // --- Printer or companion app failure.
            "PAVO_13_PRINTER_NOT_CONNECTED" => FiscalCondition.HardwareFault,
            "PAVO_161_RETURN_APP_MISSING" => FiscalCondition.HardwareFault,
            "PAVO_16_PRINTER_FAILED" => FiscalCondition.HardwareFault,

            // --- Prefix matches ----------------------------------------------
            _ when code.StartsWith("PAVO_HTTP_", StringComparison.Ordinal)
                => FiscalCondition.NotReady,
            _ when code.StartsWith("PAVO_SALE_UNCERTAIN_", StringComparison.Ordinal)
                => FiscalCondition.NotReady,
            _ when code.StartsWith("PAVO_CANCEL_STATUS_", StringComparison.Ordinal)
                => FiscalCondition.NotReady,

            _ => FiscalCondition.Unknown,
        };
    }
}
