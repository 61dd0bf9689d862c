/*
 * Declares private data shapes nested in FiscalCoordinator: two positional records for sale lines
 * and payments, several mutable classes with settable properties for device, transaction,
 * decision, sale and settings values, and a record pairing a VAT-rate support result with a
 * profile row version and a timestamp. Non-nullable string properties start as "", so an unset one
 * reads as empty rather than null.
 */
using Drabeno.DeviceSdk.Fiscal;

namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    /// <summary>
    /// The final parameter, tax_mode, defaults to null, so a LineRow can be built from the first
    /// seven values alone.
    /// </summary>
    private sealed record LineRow(
        long    line_no,
        string  product_name,
        long    quantity,
        string? unit,
        long    unit_price,
        long    vat_rate_bp,
        string? variant_name,
        string? tax_mode = null);

    private sealed record PaymentRow(
        string id,
        string method,
        long   amount,
        long   externally_collected,
        long   okc_disi);

    private sealed class LastFailRow
    {
        public string? Code            { get; set; }
        public string? DeviceProfileId { get; set; }
    }

    private sealed class LastTxRow
    {
        public string? DeviceDocumentId    { get; set; }
        public string? DeviceProfileId     { get; set; }
        public string  Id                  { get; set; } = "";
        public string  DeviceTransactionId { get; set; } = "";
    }

    private sealed class StuckOwnerRow
    {
        public string? DeviceDocumentId { get; set; }
        public string? DeviceProfileId  { get; set; }
        public string? Code             { get; set; }
        public string  SaleId           { get; set; } = "";
        public string  TxId             { get; set; } = "";
        public string  DeviceTxId       { get; set; } = "";
    }

    private sealed class IntegrationSettingsRow
    {
        /// <summary>
        /// Being nullable, this can hold no value at all, which stays distinct from an explicit
        /// false.
        /// </summary>
        public bool? EnabledOverride { get; set; }
    }

    private sealed class PriorDecisionRow
    {
        public string? NewValue { get; set; }
        public string  Action   { get; set; } = "";
    }

    private sealed class DecisionSaleRow
    {
        public string Status       { get; set; } = "";
        public string FiscalStatus { get; set; } = "";
    }

    private sealed class DecisionTxRow
    {
        public string? DeviceDocumentId { get; set; }
        public string? DeviceProfileId  { get; set; }
        public string? Code             { get; set; }
        public string? Status           { get; set; }
        public string  Id               { get; set; } = "";
        public string  DeviceTxId       { get; set; } = "";
    }

    /// <summary>
    /// Keeps the profile row version and the time next to the result, so each entry records which
    /// profile state and moment it came from.
    /// </summary>
    private sealed record VatRateFailureCacheEntry(
        FiscalDeviceVatRateSupport Result,
        long                       ProfileRowVersion,
        DateTimeOffset             At);
}
