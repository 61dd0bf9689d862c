/*
 * Turns scale read results into status payloads and fans status changes out to any number of
 * independent subscribers. FromResult maps a reading, a timeout or another error to a payload, and
 * Waiting and PortClosed build fixed disconnected states. Each Subscribe call creates its own
 * bounded channel keyed by a fresh id. Publish writes one change into every registered channel,
 * and Unsubscribe removes the channel and completes its writer so the reader can finish.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Channels;

namespace Drabeno.LocalCore.Scale;

public sealed record ScaleStatusPayload(
    bool Connected,
    string Driver,
    decimal? WeightKg = null,
    bool? Stable = null,
    DateTimeOffset? ReadAtUtc = null,
    string? Code = null,
    string? Message = null,
    bool? Retryable = null)
{
    public static ScaleStatusPayload FromResult(
        ScaleSettingsFingerprint fingerprint,
        Drabeno.DeviceSdk.Scale.ScaleResult<Drabeno.DeviceSdk.Scale.ScaleReading> result)
    {
        var driver = fingerprint.DriverLabel;
        if (result.IsSuccess)
        {
            var reading = result.Value;
            return new ScaleStatusPayload(true, driver, reading.WeightKg, reading.Stable, reading.ReadAtUtc);
        }

        // A timeout is still reported as connected, with Stable false and no weight, rather than
        // as an error payload with a code.
        if (result.Error.Kind == Drabeno.DeviceSdk.Scale.ScaleErrorKind.Timeout)
        {
            return new ScaleStatusPayload(true, driver, Stable: false);
        }

        return new ScaleStatusPayload(
            false,
            driver,
            Code: result.Error.Code,
            Message: result.Error.UserMessage,
            Retryable: result.Error.IsRetryable);
    }

    public static ScaleStatusPayload Waiting(string driver)
    {
        return new ScaleStatusPayload(
            Connected: false,
            Driver: driver,
            Code: "E_WAITING",
            Message: "Terazi baglandi, veri bekleniyor. Terazinin acik oldugunu kontrol edin.",
            Retryable: true);
    }

    public static ScaleStatusPayload PortClosed(string driver)
    {
        return new ScaleStatusPayload(
            Connected: false,
            Driver: driver,
            Code: "E_CONN",
            Message: "Terazi baglantisi kapandi, yeniden baglaniliyor.",
            Retryable: true);
    }

    /// <summary>
    /// Driver, ReadAtUtc, Message and Retryable are not compared, so two readings of 1.250 kg, both
    /// stable, taken at different times count as the same state; null gives false.
    /// </summary>
    public bool SameStateAs(ScaleStatusPayload? other)
    {
        return other is not null &&
               Connected == other.Connected &&
               WeightKg == other.WeightKg &&
               Stable == other.Stable &&
               string.Equals(Code, other.Code, StringComparison.Ordinal);
    }
}

public sealed record ScaleStatusChange(ScaleSettingsFingerprint Fingerprint, ScaleStatusPayload Status);

public sealed class ScaleStatusEventBus
{
    private const int SubscriberCapacity = 16;
    private readonly ConcurrentDictionary<string, Subscriber> _subscribers = new(StringComparer.Ordinal);

    public Subscriber Subscribe()
    {
        // With 16 slots and DropOldest, a slow reader never blocks Publish: a 17th unread change
        // evicts the oldest queued one.
        var channel = Channel.CreateBounded<ScaleStatusChange>(new BoundedChannelOptions(SubscriberCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false
        });

        // The "N" format gives 32 hex digits without hyphens.
        var subscriber = new Subscriber(Guid.NewGuid().ToString("N"), channel);
        _subscribers[subscriber.Id] = subscriber;
        return subscriber;
    }

    public void Unsubscribe(string subscriberId)
    {
        if (_subscribers.TryRemove(subscriberId, out var subscriber))
        {
            // Completing the writer lets the reader drain queued changes and then end; a second
            // TryComplete returns false instead of throwing.
            subscriber.Channel.Writer.TryComplete();
        }
    }

    public int SubscriberCount => _subscribers.Count;

    public void Publish(ScaleStatusChange change)
    {
        // Iterating a snapshot means concurrent Subscribe or Unsubscribe calls don't alter this
        // loop, and TryWrite on an already completed channel just returns false.
        foreach (var subscriber in _subscribers.Values.ToArray())
        {
            subscriber.Channel.Writer.TryWrite(change);
        }
    }

    public sealed record Subscriber(string Id, Channel<ScaleStatusChange> Channel);
}
