using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Drabeno.LocalCore.Scale;

/// <summary>
/// Terazi status mesajlarini abonelere fan-out eden lokal olay kanali.
/// Her abonelik kendi bounded channel'ini alir; yavas tuketicide en eski
/// olay atilir. Kalici bildirim degil, durable event log yok.
/// </summary>
public sealed class ScaleStatusEventBus
{
    /// <summary>
    /// Abone basina tampon; dolarsa en eski olay atilir.
    /// </summary>
    private const int SubscriberCapacity = 16;

    /// <summary>
    /// Ordinal keys match the hex GUID ids exactly; any subscriber can be removed while Publish
    /// runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, Subscriber> _subscribers =
        new(StringComparer.Ordinal);

    public Subscriber Subscribe()
    {
        // DropOldest keeps Publish from blocking or failing on a slow screen: with 16 queued, a
        // 17th change pushes out the first.
        var channel = Channel.CreateBounded<ScaleStatusChange>(
            new BoundedChannelOptions(SubscriberCapacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false
            });
        // The "N" format gives a 32-character hex id with no dashes.
        var subscriber = new Subscriber(Guid.NewGuid().ToString("N"), channel);
        _subscribers[subscriber.Id] = subscriber;
        return subscriber;
    }

    public void Unsubscribe(string subscriberId)
    {
        if (_subscribers.TryRemove(subscriberId, out var subscriber))
        {
            // Completing the writer ends the reader's loop; a second Unsubscribe with the same id
            // finds nothing and does nothing.
            subscriber.Channel.Writer.TryComplete();
        }
    }

    public int SubscriberCount => _subscribers.Count;

    public void Publish(ScaleStatusChange change)
    {
        // The snapshot lets subscribers join or leave during the loop; those added after the copy
        // miss this change.
        foreach (var subscriber in _subscribers.Values.ToArray())
        {
            // TryWrite returns false only on a completed channel, which is ignored.
            subscriber.Channel.Writer.TryWrite(change);
        }
    }

    public sealed record Subscriber(string Id, Channel<ScaleStatusChange> Channel);
}
