/*
 * Holds the data shapes used for kitchen dispatch of restaurant orders: row records read back from
 * storage, a dispatch result with shared preset values, and a platform reference that formats
 * courier details. CommittedWork gathers the batch id, job ids and online order id, then pushes
 * each job id onto a print queue signal. IrreversibleStep is a one-way flag that any thread can
 * read.
 */
namespace Drabeno.LocalCore.Restaurant;

public static partial class RestaurantOrderEndpoints
{
    private sealed record LineModifierCopyRow(
        string modifier_id,
        string? modifier_name_snapshot,
        long quantity,
        long unit_price_delta,
        string? note,
        long kitchen_visible);

    private sealed record DeclarationGateRow(
        string check_type,
        string lifecycle_status,
        string collection_method,
        string order_source);

    internal sealed record KitchenDispatchCoreResult(
        IReadOnlyList<string> JobIds,
        bool NotFound,
        bool NotOpen,
        string? BatchId = null,
        bool NothingPending = false)
    {
        /// <summary>
        /// ReplayOrEmpty and Empty both carry no job ids and no flags, except that Empty sets
        /// NothingPending; callers can only tell them apart by that flag.
        /// </summary>
        public static readonly KitchenDispatchCoreResult ReplayOrEmpty = new([], false, false);
        public static readonly KitchenDispatchCoreResult Empty = new([], false, false, NothingPending: true);
        public static readonly KitchenDispatchCoreResult NotFoundR = new([], true, false);
        public static readonly KitchenDispatchCoreResult NotOpenR = new([], false, true);
    }

    internal sealed record OnlinePlatformRef(string? Code, string? OrderCode, string? PickupCode = null, DateTimeOffset? ScheduledAt = null, string? PaymentStatus = null, string? DeliveryInstructions = null)
    {
        public string? ScheduledLabel(DateTimeOffset now, TimeZoneInfo timeZone)
        {
            // A null ScheduledAt gives a null label.
            if (ScheduledAt is not { } at) return null;
            var local = TimeZoneInfo.ConvertTime(at, timeZone);
            // Both instants are converted to timeZone first, so "same day" means the same local
            // calendar day. A time on that day prints as hours and minutes only; any other day
            // gets day.month in front.
            var day = TimeZoneInfo.ConvertTime(now, timeZone).Date;
            return local.ToString(local.Date == day ? "HH:mm" : "dd.MM HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only these three statuses pass through; any other value, including null, yields null.
        /// </summary>
        public string? CourierPayment => PaymentStatus is "PLATFORM_PREPAID" or "CASH_ON_DELIVERY" or "CARD_ON_DELIVERY" ? PaymentStatus : null;
    }

    private sealed class OnlinePlatformRow
    {
        public string? provider_code { get; set; }
        public string? provider_order_code { get; set; }
        public string? provider_display_order_id { get; set; }
        public string? order_type { get; set; }
        public string? provider_short_code { get; set; }
        public string? payment_status { get; set; }
        public string? delivery_instructions { get; set; }
        public string? scheduled_at { get; set; }
    }

    internal sealed class IrreversibleStep
    {
        /// <summary>
        /// Read and written with Volatile so a Begin on one thread is seen by Started on another.
        /// No member resets it to 0.
        /// </summary>
        private int _started;

        public bool Started => Volatile.Read(ref _started) == 1;

        public void Begin() => Volatile.Write(ref _started, 1);
    }

    internal sealed class CommittedWork
    {
        public string? BatchId { get; set; }
        public System.Collections.Generic.IReadOnlyList<string> JobIds { get; set; } = [];
        public string? OnlineOrderId { get; set; }
        public bool Mutated { get; set; }

        /// <summary>
        /// Each write is awaited before the next, so ids enter the queue in JobIds order.
        /// Cancelling ct stops the remaining ids, and an unset JobIds writes nothing.
        /// </summary>
        public async Task SignalPrintJobsAsync(Printing.PrintJobQueueSignal signal, CancellationToken ct)
        {
            foreach (var jobId in JobIds)
            {
                await signal.Writer.WriteAsync(jobId, ct);
            }
        }
    }

    /// <summary>
    /// The attributes fix the JSON names, whatever naming policy the serializer uses.
    /// </summary>
    internal sealed record CheckSettlingBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("code")]
        string Code,
        [property: System.Text.Json.Serialization.JsonPropertyName("retryable")]
        bool Retryable,
        [property: System.Text.Json.Serialization.JsonPropertyName("message")]
        string Message,
        [property: System.Text.Json.Serialization.JsonPropertyName("correlationId")]
        string CorrelationId);
}
