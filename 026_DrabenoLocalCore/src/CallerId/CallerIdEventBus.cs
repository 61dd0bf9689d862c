using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Drabeno.LocalCore.CallerId;

/// <summary>
/// Gelen arama olaylarını tenant başına WebSocket abonelerine dağıtan in-process fan-out.
///
/// Dayanıklılık: kanal bounded + <see cref="BoundedChannelFullMode.DropOldest"/>. Yavaş tüketicide
/// yayın BLOKLANMAZ; en eski event düşürülür (eski zil popup'ı anlamsız).
/// TryWrite false dönse bile yayın hattı asla exception fırlatmaz.
///
/// Dedup — cihaz kuyruğu replay'i aynı olayı tekrar POST edebilir: EventId öncelikli
/// (<see cref="EventIdMemory"/> penceresi), ayrıca normalize numara <see cref="DedupWindow"/> içinde
/// aynı numaraya ikinci publish üretmez. Kayıtlar yalnız bellekte tutulur.
/// </summary>
public sealed class CallerIdEventBus
{
    public static readonly TimeSpan DedupWindow = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan EventIdMemory = TimeSpan.FromMinutes(2);

    /// <summary>Bir tenant WebSocket abonesinin kimliği + bounded kanalı.
    ///  Abonelik için <see cref="Subscribe"/>/<see cref="Unsubscribe"/> kullanılır.</summary>
    public sealed record Subscriber(string Id, string TenantId, Channel<IncomingCallerDto> Channel);

    /// <summary>Publish başarısızlığında geri alınan dedup rezervasyonu —
    /// kuyruk replay'i aynı event'i süresiz düşürmesin.</summary>
    public sealed record DedupReservation(string? EventKey, string? CallKey, DateTimeOffset At, DateTimeOffset? PreviousCallAt);

    private readonly ConcurrentDictionary<string, Subscriber> _subscribers = new();

    // Sweep: event-ID'ler EventIdMemory (2 dk), numaralar DedupWindow süresince tutulur.
    private readonly ConcurrentDictionary<string, DateTimeOffset> _seenEventIds = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTimeOffset> _seenCallKeys = new(StringComparer.Ordinal);

    public Subscriber Subscribe(string tenantId)
    {
        // Capacity is 32. A 33rd unread event evicts the oldest one and the write still succeeds,
        // so a stalled screen sees at most the 32 latest calls.
        var channel = Channel.CreateBounded<IncomingCallerDto>(new BoundedChannelOptions(32)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
        });
        var sub = new Subscriber(Guid.NewGuid().ToString("N"), tenantId, channel);
        _subscribers[sub.Id] = sub;
        return sub;
    }

    public void Unsubscribe(string subscriberId)
    {
        if (_subscribers.TryRemove(subscriberId, out var sub))
        {
            // Completing the writer ends the subscriber's read loop. If the subscriber is already
            // removed, nothing happens.
            sub.Channel.Writer.TryComplete();
        }
    }

    public int SubscriberCount(string tenantId)
        => _subscribers.Values.Count(s => s.TenantId == tenantId);

    /// <summary>Dedup kararı + guard rezervasyonu. True ⇒ dup (publish etme).
    /// False iken <paramref name="reservation"/> dolu — publish başarısız olursa <see cref="Release"/>
    /// ile geri alınır.
    ///
    /// Eşzamanlı replay'de event anahtarı `_seenEventIds.TryAdd` ile atomik olarak tek delivery'ye verilir.</summary>
    public bool IsDuplicate(string tenantId, string eventId, string normalizedPhone, DateTimeOffset now,
        out DedupReservation? reservation)
    {
        // Sweep is the only place event IDs expire. TryAdd below fails while a key is still
        // present, so without the sweep an event ID would count as a duplicate forever.
        Sweep(now);
        reservation = null;
        var dup = false;

        string? eventKey = null;
        // An empty event ID or number skips that check. With both empty, the call is never a
        // duplicate and the reservation holds no keys.
        if (!string.IsNullOrEmpty(eventId))
        {
            // Keys carry the tenant as a prefix, so the same event ID or number coming from two
            // tenants is never a duplicate.
            var key = tenantId + "|" + eventId;
            if (_seenEventIds.TryAdd(key, now))
                eventKey = key;
            else dup = true;
        }

        string? callKey = null;
        DateTimeOffset? previousCallAt = null;
        if (!string.IsNullOrEmpty(normalizedPhone))
        {
            callKey = tenantId + "|" + normalizedPhone;
            if (_seenCallKeys.TryGetValue(callKey, out var prev))
            {
                previousCallAt = prev;
                // A gap of exactly DedupWindow counts as a new call. A previous call at 10:00:00
                // and a new one at 10:00:05 give 5 s, which is not under 5 s.
                if (now - prev < DedupWindow) dup = true;
            }

            // Son zamanı RESERVE et (dup olsa bile) - aksi halde eş zamanlı delivery'ler
            // eski previousCallAt'ı görüp yine publish edebilirdi.
            _seenCallKeys[callKey] = now;
        }

        // A duplicate returns no reservation, so an event key added above and the refreshed call
        // time both stay in place.
        if (dup) return true;

        reservation = new DedupReservation(eventKey, callKey, now, previousCallAt);
        return false;
    }

    /// <summary>Publish başarısızlığında rezervasyonu geri al:
    /// aynı olayın replay'i yeniden yeni event olarak işlensin (dup sayılmasın).</summary>
    public void Release(DedupReservation reservation)
    {
        if (reservation.EventKey is not null)
            // Koşullu: yalnız bizim TryAdd ile eklediğimiz değer geri alınır;
            // Sweep tarafından silinip yeniden oluşturulmuş kayıt korunur.
            _seenEventIds.TryRemove(new KeyValuePair<string, DateTimeOffset>(reservation.EventKey, reservation.At));
        if (reservation.CallKey is not null)
        {
            // Koşullu: revert yalnız kayıt hâlâ bizim rezervasyonumuz ise.
            // Önceki son-arama zamanı varsa geri yüklenir.
            if (reservation.PreviousCallAt is { } prev)
                _seenCallKeys.TryUpdate(reservation.CallKey, prev, reservation.At);
            else _seenCallKeys.TryRemove(new KeyValuePair<string, DateTimeOffset>(reservation.CallKey, reservation.At));
        }
    }

    /// <summary>Tenant'ın tüm canlı abonelerine event yayınla. Yavaş abonede DropOldest devreye girer;
    /// publish hiçbir zaman exception fırlatmaz, çağıranı bloklamaz.</summary>
    public void Publish(IncomingCallerDto dto, string tenantId)
    {
        foreach (var sub in _subscribers.Values)
        {
            // Enumerating a ConcurrentDictionary tolerates concurrent Subscribe and Unsubscribe. A
            // write to a channel completed in the meantime returns false and is ignored.
            if (sub.TenantId == tenantId) sub.Channel.Writer.TryWrite(dto);
        }
    }

    private void Sweep(DateTimeOffset now)
    {
        foreach (var kv in _seenEventIds)
            if (now - kv.Value > EventIdMemory) _seenEventIds.TryRemove(kv.Key, out _);
        foreach (var kv in _seenCallKeys)
            if (now - kv.Value > DedupWindow) _seenCallKeys.TryRemove(kv.Key, out _);
    }
}
