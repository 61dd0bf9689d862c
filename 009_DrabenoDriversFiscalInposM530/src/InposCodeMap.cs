/*
 * Translates device result code strings into the SDK's FiscalCondition values, so callers can
 * respond to a device error by its category rather than its exact text.
 */
using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.Drivers.Fiscal.InposM530;

/// <summary>
/// Inpos UF-01/02 (§1.5 FR_RET) result code → <see cref="FiscalCondition"/>.
/// </summary>
public static class InposCodeMap
{
    /// <summary>
    /// Matching is exact and case-sensitive, and several codes share one condition:
    /// "INPOS_GMP3_PAIRING" yields SerialMismatch. Any code not listed, including null or empty,
    /// falls through to Unknown.
    /// </summary>
    public static FiscalCondition Classify(string code) => code switch
    {
        // Bridge / USB-serial / sidecar not connected or not initialized
        "INPOS_NOT_CONNECTED" or "INPOS_NOT_INITIALIZED" or "INPOS_SIDECAR_DOWN"
            => FiscalCondition.NotConnected,
        "INPOS_NO_PAPER" => FiscalCondition.NoPaper,
        "INPOS_SERIAL_MISMATCH" or "INPOS_GMP3_PAIRING" => FiscalCondition.SerialMismatch,
        "INPOS_BUSY" => FiscalCondition.Busy,
        "INPOS_NO_SECTION_FOR_VAT" => FiscalCondition.NoTaxTable,
        "INPOS_SALE_UNCERTAIN" or "INPOS_NO_ACTIVE_SALE" or "INPOS_RECOVER_UNCERTAIN"
            => FiscalCondition.SaleUncertain,
        "INPOS_PHASE_PENDING" => FiscalCondition.PhasePending,
        _ => FiscalCondition.Unknown,
    };
}
