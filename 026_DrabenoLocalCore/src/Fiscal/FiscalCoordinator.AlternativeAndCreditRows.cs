/*
 * Declares the private data shapes the fiscal coordinator passes between its methods. Sale, check
 * and credit rows are mutable classes with parameterless construction and settable properties.
 * Their non-nullable strings default to empty, so they are never null. Result and resolution types
 * are immutable records compared by value.
 */
using System.IO.Ports;
using System.Text.Json;
using Dapper;
using Drabeno.DeviceSdk;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Merkezi fiscal koordinatör.
/// </summary>
public sealed partial class FiscalCoordinator
{
    private sealed record AltRevertResult(
        bool Reverted,
        bool ShiftClosed,
        string? Error)
    {
        /// <summary>
        /// A shared instance for a completed revert with an open shift and no error; record
        /// equality lets any equal result match it.
        /// </summary>
        public static readonly AltRevertResult Done =
            new(true, false, null);
    }

    /// <summary>
    /// Pairs a rejection with the payment snapshot it applies to.
    /// </summary>
    private sealed record AltChange(
        AltReject Reject,
        AlternativePaymentSnapshot Snapshot);

    private sealed class AltSaleRow
    {
        public string Id { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string TerminalId { get; set; } = "";

        public long GrandTotal { get; set; }

        /// <summary>
        /// TotalDiscount is kept separate from GrandTotal rather than folded into it.
        /// </summary>
        public long TotalDiscount { get; set; }
        public string? SaleChannel { get; set; }

        public string? ShiftId { get; set; }

        public string FiscalStatus { get; set; } = "";
        public string Status { get; set; } = "";
    }

    private sealed class AltCheckRow
    {
        public string Id { get; set; } = "";
        public string CheckType { get; set; } = "";
    }

    private sealed class CreditLegRow
    {
        public string? CariId { get; set; }
        public long Amount { get; set; }
    }

    /// <summary>
    /// Joins credit fields with the sale's own status. RowVersion and Attempts are 64-bit values
    /// like the amounts.
    /// </summary>
    private sealed class CreditPendingRow
    {
        public string SaleId { get; set; } = "";
        public string CariId { get; set; } = "";
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public long CreditAmount { get; set; }
        public long AllocatedAmount { get; set; }
        public string Status { get; set; } = "";
        public long Attempts { get; set; }
        public string? DeviceProfileId { get; set; }
        public string? DeviceTxId { get; set; }
        public string? DeviceDocumentId { get; set; }
        public string? LastErrorCode { get; set; }
        public string? FiscalReceiptNo { get; set; }
        public long RowVersion { get; set; }
        public string? DocumentNo { get; set; }
        public string SaleStatus { get; set; } = "";
    }

    /// <summary>
    /// A class rather than a value, so one instance can be shared and its Error set after creation.
    /// </summary>
    private sealed class CardTourTrace { public FiscalError? Error { get; set; } }

    private sealed record AbandonedTxRow(string DeviceDocumentId, string DeviceProfileId);

    /// <summary>
    /// SingleCardPreAdd defaults to false, so callers may omit it.
    /// </summary>
    private readonly record struct DeviceResolution(
        IFiscalDevice? Device,
        string? ProfileId,
        DeviceResolveKind Kind,
        bool SingleCardPreAdd = false);

        /// <summary>
        /// All four fields are nullable, so a completed sale may lack any of them.
        /// </summary>
        private sealed record CompletedSaleRow(
            string? DeviceTxId,
            string? DeviceProfileId,
            string? FiscalReference,
            string? FiscalReceiptNo);
}
