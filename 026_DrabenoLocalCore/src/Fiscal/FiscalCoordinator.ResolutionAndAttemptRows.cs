/*
 * Declares the data shapes the fiscal coordinator passes around. ResolutionInputs gathers every
 * value for one device resolution into a single immutable record. The mutable row classes and
 * positional records carry sale, attempt, ownership, fiscal-event and line values. None of these
 * types holds behaviour, so their property names, types and nullability are the only contract
 * between code that fills them and code that reads them.
 */
using System.Text.Json;
using Dapper;
using Drabeno.DeviceSdk;
using Drabeno.Drivers.Fiscal;
using Drabeno.LocalCore.Data;
using Microsoft.Data.Sqlite;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Fiscal-receipt coordination: device resolution inputs and the sharing settings.
/// </summary>
public sealed partial class FiscalCoordinator
{
    /// <summary>All reads for one resolution.</summary>
    internal sealed record ResolutionInputs(
        string TenantId,
        string BranchId,
        string? TerminalId,
        string? RequestedProfileId,
        bool? EnabledOverride,
        SharingSettings Sharing,
        FiscalDeviceBehavior Behavior,
        bool TerminalPrefersShared,
        long ActiveTerminalCount,
        bool AnyPushDevice,
        FiscalDeviceProfileRow? Requested,
        FiscalDeviceProfileRow? Bound,
        FiscalDeviceProfileRow? UnboundDefault);

    /// <summary>
    /// Nullable bools keep an absent setting apart from an explicit false, while the two counts are
    /// plain longs that always hold a number.
    /// </summary>
    private sealed class ResolutionContextRow
    {
        public bool? EnabledOverride { get; set; }
        public bool? AllowSharedDevice { get; set; }
        public bool? ForceSharedDevice { get; set; }
        public bool? SingleCardPreAdd { get; set; }
        /// <summary>
        /// Typed as a nullable long rather than a bool, so null and any integer value can be held
        /// here.
        /// </summary>
        public long? TerminalFiscalShared { get; set; }
        public long ActiveTerminalCount { get; set; }
        /// <summary>
        /// A count, whereas ResolutionInputs carries only the bool AnyPushDevice.
        /// </summary>
        public long PushDeviceCount { get; set; }
    }

    private sealed class DeviceBehaviorRow
    {
        public bool? SingleCardPreAdd { get; set; }
    }

    internal readonly record struct SharingSettings(bool AllowShared, bool ForceShared);
}



/// <summary>
/// Fiscal-receipt pull-device rows: attempt claims, ownership, sale and line reads,
/// and fiscal event data.
/// </summary>
public sealed partial class FiscalCoordinator
{
    /// <summary>
    /// DeviceTxId is nullable, so a claim can carry a kind with no device transaction id.
    /// </summary>
    private readonly record struct AttemptClaim(AttemptClaimKind Kind, string? DeviceTxId);

    private sealed record AttemptRow(
        string RequestId,
        SaleRow Sale,
        string DriverKey,
        string? DeviceProfileId,
        string VatJson,
        DateTimeOffset Now);

    private sealed class OwnershipRow
    {
        public string? SaleStatus { get; set; }
        public string? AttemptStatus { get; set; }
    }

    private sealed class SingleOwnerAttemptRow
    {
        public bool? Enabled { get; set; }
    }

    /// <summary>
    /// The positional parameters are snake_case and become the property names, so renaming one
    /// renames the property. Money amounts are long integers.
    /// </summary>
    private sealed record SaleRow(
        string id,
        string tenant_id,
        string branch_id,
        string terminal_id,
        long grand_total,
        long total_discount,
        string fiscal_status);

    private sealed class FiscalEventSaleRow
    {
        /// <summary>
        /// Strings start empty, so a new instance has no null tenant or branch.
        /// </summary>
        public string TenantId { get; set; } = "";
        public string BranchId { get; set; } = "";
        public string? TerminalId { get; set; }
    }

    private sealed class FiscalEventTxRow
    {
        public string Id { get; set; } = "";
        public string? FiscalReceiptNo { get; set; }
        public string? FiscalReference { get; set; }
        public string? DeviceSerial { get; set; }
        public string? DeviceModel { get; set; }
        public string? DeviceProfileId { get; set; }
        public string? DeviceResponseCode { get; set; }
        public string? ErrorMessageMasked { get; set; }
        /// <summary>
        /// IsRetryable is a long and FinishedAt a string, not bool or date types.
        /// </summary>
        public long IsRetryable { get; set; }
        public string? FinishedAt { get; set; }
    }

    /// <summary>
    /// Quantities and amounts are long integers, named in snake_case like SaleRow.
    /// </summary>
    private sealed record PullLineRow(
        long quantity,
        string name,
        long unit_price,
        string payment_method,
        long discount_amount,
        long line_total,
        string status,
        string fiscal_item_type);
}
