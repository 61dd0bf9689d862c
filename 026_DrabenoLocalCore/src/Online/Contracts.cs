/*
 * Defines the data shapes for online ordering platforms. These include normalized incoming items,
 * modifiers and discounts, along with rows for connections, orders, order lines, the outbound
 * command queue and reporting rollups. Money is held as long minor units, and rates are held in
 * basis points, as the VAT set shows. Three helpers carry the only logic: OnlineUnmappedSettings
 * picks the kitchen-ticket name, OnlinePickupCode picks the pickup-board code, and
 * OnlineTimestamps normalizes stamps. The ScheduledAt setter on OnlineOrderRow runs through
 * OnlineTimestamps, so that field is stored already normalized.
 */
namespace Drabeno.LocalCore.Online;

/// <summary>
/// One order line in platform-neutral form; unit and total prices are carried separately and are
/// not checked against each other here, and ProviderLineId may be omitted and then stays null.
/// </summary>
public sealed record NormalizedOnlineItem(
    string ProviderItemId,
    string ProviderSku,
    string ProviderName,
    long Quantity,
    long UnitPriceMinor,
    long TotalPriceMinor,
    string CustomerNote,
    IReadOnlyList<NormalizedOnlineModifier> Modifiers,
    string? ProviderLineId = null);

public sealed record NormalizedOnlineModifier(
    string ProviderModifierId,
    string ProviderName,
    long Quantity,
    long UnitPriceMinor);

public sealed record NormalizedOnlineDiscount(
    string Name,
    long AmountMinor,
    string SponsoredBy,
    string ProviderReference);

/// <summary>
/// Settings and state for one platform connection; HasSecret is only a flag, and this row carries
/// no secret value itself.
/// </summary>
public sealed class OnlineConnectionRow
{
    public string Id { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string BranchId { get; set; } = string.Empty;
    public string ProviderCode { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string IntegrationMode { get; set; } = "UNKNOWN";
    public bool IsEnabled { get; set; }
    public string ProviderStoreId { get; set; }
    public string HealthStatus { get; set; } = "DISCONNECTED";
    public bool AutoAccept { get; set; }
    public long DefaultPrepMinutes { get; set; }
    public string AutoReadyMode { get; set; } = "PREP_TIME";
    public string? CapabilitiesJson { get; set; }
    public string? LastEventAt { get; set; }
    public string? LastPullCursor { get; set; }
    public bool HasSecret { get; set; }
    public bool NotifySound { get; set; }
    public bool NotifyWindows { get; set; }
    public bool BringToFront { get; set; }
    public bool CloseOnEndOfDay { get; set; }
    public long? AutoPickedUpMinutes { get; set; }
    public long CommissionRateBp { get; set; }
    public long CommissionFixedMinor { get; set; }
    public string? ServiceUserId { get; set; }
    public long RowVersion { get; set; }
}

public sealed class OnlineUnmappedSettings
{
    public const string ModePlatform = "PLATFORM";
    public const string ModePos = "POS";
    public const string ModeBoth = "BOTH";

    /// <summary>
    /// Defaults to 1000 bp, which is 10% in the VatRates set; nothing in this class rejects a value
    /// outside that set.
    /// </summary>
    public long VatRateBp { get; set; } = 1000;
    public string KitchenNameMode { get; set; } = ModePlatform;

    /// <summary>Which name the ticket prints beside the POS name: none when the mode is POS or the names match, the platform's alone for PLATFORM, both for BOTH.</summary>
    public string? KitchenNameFor(string posName, string? platformName)
    {
        // Names are trimmed before the case-insensitive, culture-aware check, so POS "Burger" and
        // platform " burger " count as equal and return null; a blank platform name also returns
        // null in every mode.
        if (string.IsNullOrWhiteSpace(platformName) || KitchenNameMode == ModePos
            || string.Equals(posName.Trim(), platformName.Trim(), StringComparison.CurrentCultureIgnoreCase))
            return null;
        // In BOTH mode, POS "Burger" and platform "Cheese Burger" give "Burger · Cheese Burger";
        // the POS name is not trimmed here, and PLATFORM gives just "Cheese Burger".
        return KitchenNameMode == ModeBoth ? posName + " · " + platformName.Trim() : platformName.Trim();
    }

    /// <summary>
    /// Uses an ordinal comparer, so "pos" is not a valid mode; KitchenNameFor also compares modes
    /// with ==, which is likewise case-sensitive.
    /// </summary>
    public static readonly IReadOnlySet<string> Modes = new HashSet<string>(StringComparer.Ordinal) { ModePlatform, ModePos, ModeBoth };
    public static readonly IReadOnlySet<long> VatRates = new HashSet<long> { 100 /* 1% */, 1000 /* 10% */, 2000 /* 20% */ };
}

/// <summary>
/// Sales rollup for items grouped by provider item, name and VAT rate; MappedProductId and
/// MappedProductName are nullable, so a row can exist with no product linked.
/// </summary>
public sealed class OnlineUnmappedSaleRow
{
    public string ProviderCode { get; set; } = "";
    public string ProviderItemId { get; set; } = "";
    public string Name { get; set; } = "";
    public long VatRateBp { get; set; }
    public long LineCount { get; set; }
    public long QuantityScaled { get; set; }
    public long TotalMinor { get; set; }
    public long VatMinor { get; set; }
    public long StockCorrectedLines { get; set; }

    public string? MappedProductId { get; set; }
    public string? MappedProductName { get; set; }
}

/// <summary>
/// One order received from a platform; it links to a local check and sale through the nullable
/// CheckId and SaleId.
/// </summary>
public sealed class OnlineOrderRow
{
    public string Id { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string BranchId { get; set; } = string.Empty;
    public string ConnectionId { get; set; }
    public string ProviderCode { get; set; } = string.Empty;
    public string ProviderStoreId { get; set; }
    public string ProviderOrderId { get; set; } = string.Empty;
    public string? ProviderDisplayOrderId { get; set; }
    public string OrderType { get; set; } = "DELIVERY";
    public string? CustomerName { get; set; }
    public string? CustomerPhoneMasked { get; set; }
    public string? CustomerNote { get; set; }
    public string? RestaurantNote { get; set; }
    public string? DeliveryAddress { get; set; }
    public double? DeliveryLat { get; set; }
    public double? DeliveryLng { get; set; }

    /// <summary>The platform's own delivery-area code.</summary>
    public string? DeliveryRegion { get; set; }
    public long SubtotalMinor { get; set; }
    public long DiscountMinor { get; set; }
    public long DeliveryFeeMinor { get; set; }
    public long ServiceFeeMinor { get; set; }
    public long TipMinor { get; set; }
    public long TotalMinor { get; set; }
    /// <summary>
    /// "TRY" is only the default used when no currency is set.
    /// </summary>
    public string Currency { get; set; } = "TRY";
    public string? PaymentMethodRaw { get; set; }
    public string PaymentStatus { get; set; } = "UNKNOWN";
    public string PaymentOwner { get; set; } = "PLATFORM";
    public string DeliveryOwner { get; set; } = "PLATFORM";
    public string? ProviderStatusRaw { get; set; }
    public string NormalizedStatus { get; set; } = "RECEIVED";
    public bool HasUnmappedItems { get; set; }
    public string? CheckId { get; set; }
    public string? SaleId { get; set; }

    /// <summary>
    /// Stored exactly as assigned, unlike ScheduledAt just below, which is normalized.
    /// </summary>
    public string? ReceivedAt { get; set; }
    public string? ScheduledAt
    {
        get => _scheduledAt;
        // Every assignment passes through ToIso: blank text becomes null, a parseable stamp is
        // rewritten as UTC, and unparseable text is kept as given.
        set => _scheduledAt = OnlineTimestamps.ToIso(value);
    }
    /// <summary>
    /// Backing field, so reads return the normalized text rather than what was assigned.
    /// </summary>
    private string? _scheduledAt;
    public long RowVersion { get; set; }

    public string? PlatformTotalStatus { get; set; }
    public string? PlatformTotalWarning { get; set; }

    public bool IsTest { get; set; }
    public string? ItemsChangeStatus { get; set; }
    public string? ItemsChangeNote { get; set; }
    public string? ItemsChangeAt { get; set; }

    public string? DeliveryInstructions { get; set; }

    /// <summary>The platform's own order code, shown on the pickup board ahead of the running number.</summary>
    public string? ProviderShortCode { get; set; }
    public string? HubBrandId { get; set; }
    public string? BrandName { get; set; }
    public string? RejectReason { get; set; }
}

/// <summary>
/// Trims its result; for example, short code " A12 " with display id "1045" gives "A12", a blank
/// short code with " 1045" gives "1045", and both blank gives null.
/// </summary>
public static class OnlinePickupCode
{
    /// <summary>What the board shows: the platform's own code whenever there is one, otherwise the display id.</summary>
    public static string? Of(string? shortCode, string? displayId)
        => string.IsNullOrWhiteSpace(shortCode) ? (string.IsNullOrWhiteSpace(displayId) ? null : displayId.Trim()) : shortCode.Trim();
}

/// <summary>Normalizes timestamps from online platforms. Offset-less stamps are read as UTC.</summary>
public static class OnlineTimestamps
{
    /// <summary>
    /// Parsing uses the invariant culture, so the result does not depend on the machine locale, and
    /// failure returns null rather than throwing. ToIso parses once through this method; a stamp at
    /// 10:00 with offset +02:00 comes back at 08:00 ending "+00:00", because the "O" format on a
    /// DateTimeOffset writes the offset explicitly.
    /// </summary>
    public static DateTimeOffset? Parse(string? text)
        => DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var at) ? at : null;

    /// <summary>A parsed stamp comes back UTC, written out by the offset it carried; only a stamp that never parsed keeps its spelling.</summary>
    public static string? ToIso(string? text)
        => string.IsNullOrWhiteSpace(text) ? null
         : Parse(text) is var at and not null ? at.Value.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture)
         : text;
}

/// <summary>
/// A stored order line. ProviderItemId and ProviderSku are nullable here, though
/// NormalizedOnlineItem declares them non-null.
/// </summary>
public sealed class OnlineOrderItemRow
{
    public string Id { get; set; } = string.Empty;
    public string OrderId { get; set; } = string.Empty;
    public long LineNo { get; set; }
    public string? ProviderItemId { get; set; }
    public string? ProviderSku { get; set; }
    public string? MappedProductId { get; set; }
    public string ProviderName { get; set; } = string.Empty;
    public long Quantity { get; set; }
    public long UnitPriceMinor { get; set; }
    public long TotalPriceMinor { get; set; }
    public string? CustomerNote { get; set; }
    public string? ProviderLineId { get; set; }
}

/// <summary>
/// One outbound platform command. Status starts as "Pending", while AttemptCount and MaxAttempts
/// start at 0 unless set, and LastError holds the latest failure text.
/// </summary>
public sealed class OnlineQueueRow
{
    public string Id { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string BranchId { get; set; }
    public string ProviderCode { get; set; } = string.Empty;
    public string? OrderId { get; set; }
    public string Command { get; set; }
    public string? PayloadJson { get; set; }
    public string Status { get; set; } = "Pending";
    public long AttemptCount { get; set; }
    public long MaxAttempts { get; set; }
    public string? LastError { get; set; }
}

public sealed class OnlineProviderSummaryRow
{
    public string ProviderCode { get; set; } = string.Empty;
    public long OrderCount { get; set; }
    public long RejectedCount { get; set; }
    public long CancelledCount { get; set; }
    public long DeliveredCount { get; set; }
    public long GrossMinor { get; set; }
}

/// <summary>
/// Per-platform sales with commission split in two: SnapshotCommissionMinor is already an amount,
/// while UnsnapshottedGrossMinor is gross with no such amount. At a CommissionRateBp of 1500, 10000
/// minor of gross corresponds to 1500 minor.
/// </summary>
public sealed class OnlineSalesPlatformRow
{
    public string ProviderCode { get; set; } = string.Empty;
    public long OrderCount { get; set; }
    public long DeliveredCount { get; set; }
    public long RejectedCount { get; set; }
    public long CancelledCount { get; set; }
    public long GrossMinor { get; set; }
    public long CommissionRateBp { get; set; }
    public long SnapshotCommissionMinor { get; set; }
    public long UnsnapshottedGrossMinor { get; set; }
}

/// <summary>
/// Orders and gross totals grouped by payment status, whose default text is "UNKNOWN".
/// </summary>
public sealed class OnlinePaymentOwnershipRow
{
    public string PaymentStatus { get; set; } = "UNKNOWN";
    public long OrderCount { get; set; }
    public long GrossMinor { get; set; }
}

/// <summary>
/// Settlement totals per platform, holding gross, commission and net side by side as separate
/// fields.
/// </summary>
public sealed class OnlineSettlementRollupRow
{
    public string ProviderCode { get; set; } = string.Empty;
    public long SettlementCount { get; set; }
    public long SettledGrossMinor { get; set; }
    public long SettledCommissionMinor { get; set; }
    public long SettledNetMinor { get; set; }
}
