using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Dapper;
using Drabeno.LocalCore.Data;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// Yerel online sipariş olay yayın noktası. <b>Çok kasa</b> senaryosunda
/// (birden çok POS paylaşılan Postgres'e bakar) bir kasadaki olay diğer kasaların
/// SSE akışlarına şu yollarla akar:
/// <list type="bullet">
/// <item><description><b>Anlık:</b> <c>drabeno_online_events</c> kanalına Postgres
/// <c>NOTIFY</c> — lokasyon Postgres'te (<see cref="SqlDialect.NotifySql"/>).
/// Başka bir örnekten gelen yük <see cref="TryPublishRemote"/> ile yerel
/// abonelere verilir.</description></item>
/// <item><description><b>Periyodik:</b> NOTIFY kaçarsa diğer kasalar olayı
/// 15 sn'lik taramayla öğrenir. SQLite tek kasa olduğu için NOTIFY yolu PG'ye
/// özgüdür; SQLite'ta yalnız yerel olay akışı vardır.</description></item>
/// </list>
/// Abone havuzu tenant kapılıdır; bir abone yalnız kendi tenant'ının olaylarını alır.
/// </summary>
public sealed class OnlineOrderEventBus : IDisposable
{
    /// <summary>Paylaşılan anlık-bildirim kanalı (Postgres LISTEN/NOTIFY).</summary>
    public const string NotifyChannel = "drabeno_online_events";

    // Postgres NOTIFY üst sınırı 8000 bayt (aşarsa işlem hata verir, mesaj tamamen
    // düşer); 100 bayt güvenlik payıyla zarflı JSON ≤ 7900 bayt.
    private const int MaxNotifyPayloadBytes = 7900;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly List<Subscription> _subs = new();
    private readonly object _gate = new();
    private readonly IDbConnectionFactory? _factory;
    private readonly string? _notifySql;
    private readonly ILogger<OnlineOrderEventBus>? _log;
    private readonly Channel<string>? _outgoing;
    private int _sendFailures;

    public OnlineOrderEventBus(
        SqlDialect? dialect = null,
        IDbConnectionFactory? factory = null,
        ILogger<OnlineOrderEventBus>? log = null)
    {
        // A new origin is made per instance, so a restarted till does not match its earlier
        // echoes.
        Origin = Guid.NewGuid().ToString("N");
        _log = log;

        // NOTIFY yalnız PG dialektinde + fabrika verilmişse aktif (SQLite: tek kasa).
        if (dialect?.NotifySql is null || factory is null)
            return;

        _factory = factory;
        _notifySql = dialect.NotifySql;
        // With `DropOldest`, `TryWrite` never blocks `Publish`. When the database falls behind,
        // the oldest pending notifications are discarded once 1024 are queued.
        _outgoing = Channel.CreateBounded<string>(
            new BoundedChannelOptions(1024) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = false });
        _ = Task.Run(SendLoopAsync);
    }

    /// <summary>Bu örneğe özel köken kimliği. NOTIFY zarfına yazılır; kendi
    /// yansıması yerelde tekrar yayınlanmaz.</summary>
    public string Origin { get; }

    /// <summary>Çok kasa anlık bildirimi (Postgres NOTIFY gönderimi) aktif mi?</summary>
    public bool CrossProcess => _outgoing is not null;

    /// <summary>Anlık durum görüntüsü — olay deposu tutulmaz; her zaman boş döner.</summary>
    public IReadOnlyCollection<OnlineOrderEventDto> Snapshot => Array.Empty<OnlineOrderEventDto>();

    /// <summary>Verilen tenant'ın olaylarına abone ol; iş bitince
    /// <see cref="Unsubscribe"/> ile bırakılmalı.</summary>
    public (Guid SubscriptionId, ChannelReader<OnlineOrderEventDto> Reader) Subscribe(string tenantId)
    {
        // A slow reader loses its oldest events after 64 pending ones rather than stalling
        // `Publish` for everyone else.
        var ch = Channel.CreateBounded<OnlineOrderEventDto>(new BoundedChannelOptions(64)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });
        var sub = new Subscription(tenantId, ch);
        var id = Guid.NewGuid();
        lock (_gate) _subs.Add(sub);
        return (id, ch.Reader);
    }

    public void Unsubscribe(string tenantId, ChannelReader<OnlineOrderEventDto> reader)
    {
        lock (_gate)
        {
            var s = _subs.FirstOrDefault(s => s.TenantId == tenantId && ReferenceEquals(s.Channel.Reader, reader));
            if (s is not null)
            {
                // Completing the writer lets the reader's await loop finish.
                s.Channel.Writer.TryComplete();
                _subs.Remove(s);
            }
        }
    }

    /// <summary>Olayı yayınla: yerel aboneler doğrudan (senkron) + çok kasa bildirimi
    /// (PG aktifse) <b>en iyi çaba</b> — uzaktaki kasalar olayı SSE akışlarına
    /// saniyeler içinde alır; kaçarsa periyodik tarama tamamlar.</summary>
    public void Publish(OnlineOrderEventDto evt)
    {
        // Local subscribers are served first, so they get the event even when the cross-process
        // send is skipped or fails.
        PublishLocal(evt);

        if (_outgoing is null)
            return;

        var payload = JsonSerializer.Serialize(new OnlineOrderEventEnvelope(Origin, evt), Json);
        // Counts UTF-8 bytes, not characters. A 4,000-character payload of two-byte letters is
        // 8,000 bytes and is skipped.
        if (Encoding.UTF8.GetByteCount(payload) > MaxNotifyPayloadBytes)
        {
            // pg_notify() üst sınırı 8000 bayt: aşan yük zaten düşerdi —
            // sessizce düşürmek yerine sebebi günlüğe düş (olay yine de tüm yerel
            // aboneleri buluyor).
            _log?.LogDebug("Online sipariş olayı diğer kasalara bildirilmedi: yük çok büyük (sipariş {OrderId}).", evt.OrderId);
            return;
        }
        _outgoing.Writer.TryWrite(payload);
    }

    /// <summary>Başka bir örnekten gelen ham NOTIFY yükünü yerel aboneliklere
    /// yayınlar. Boş/bozuk yükler ve kendi yansıması (<see cref="Origin"/>)
    /// yok sayılır.</summary>
    public bool TryPublishRemote(string payload)
    {
        if (string.IsNullOrEmpty(payload)) return false;
        OnlineOrderEventEnvelope? env;
        try { env = JsonSerializer.Deserialize<OnlineOrderEventEnvelope>(payload, Json); }
        catch (JsonException) { return false; }
        var evt = env?.Event;
        // Events without a tenant are rejected.
        if (evt is null || string.IsNullOrEmpty(evt.TenantId)) return false;
        // Our own NOTIFY comes back through LISTEN. It was already delivered locally by `Publish`,
        // so passing it on again would duplicate it for local subscribers.
        if (string.Equals(env!.Origin, Origin, StringComparison.Ordinal)) return false;
        PublishLocal(evt);
        return true;
    }

    private void PublishLocal(OnlineOrderEventDto evt)
    {
        List<Subscription> targets;
        // The matching subscribers are copied under the lock and written to outside it, so
        // `Subscribe` and `Unsubscribe` can run meanwhile. A write to a channel completed by
        // `Unsubscribe` just returns false.
        lock (_gate)
            targets = _subs.Where(s => s.TenantId == evt.TenantId).ToList();
        foreach (var s in targets)
            s.Channel.Writer.TryWrite(evt);
    }

    private async Task SendLoopAsync()
    {
        var reader = _outgoing!.Reader;
        // This loop ends only after `Dispose` completes the writer and the queue is drained.
        while (await reader.WaitToReadAsync().ConfigureAwait(false))
        {
            if (!reader.TryRead(out var first)) continue;
            try
            {
                using var conn = _factory!.Create();
                conn.Open();
                do
                {
                    // Every payload already queued is sent on the same open connection, reusing
                    // `first` as the read target. If one send fails, that payload is lost.
                    // Payloads not yet read stay queued for the next pass.
                    await conn.ExecuteAsync(_notifySql!, new { ch = NotifyChannel, payload = first }).ConfigureAwait(false);
                } while (reader.TryRead(out first));
                // Resetting the count after a good batch makes the next failure log a warning
                // again.
                _sendFailures = 0;
            }
            catch (Exception ex)
            {
                // pg_notify en-iyi-çaba; diğer kasalar periyodik taramayla toplar.
                // Günlük taşmasın diye yalnız ilk hata uyarı, sonrakiler debug.
                if (_sendFailures++ == 0)
                    _log?.LogWarning(ex, "Online sipariş olayı diğer kasalara bildirilemedi (onlar 15 sn taramayla öğrenir).");
                else
                    _log?.LogDebug(ex, "Online sipariş olayı diğer kasalara bildirilemedi (ardışık hata {Count}).", _sendFailures);
            }
        }
    }

    /// <summary>Kanalı kapat (host kapanınca): gönderim döngüsü biter.</summary>
    public void Dispose() => _outgoing?.Writer.TryComplete();

    /// <summary>Verilen tenant'taki canlı abone sayısı.</summary>
    public int SubscriberCount(string tenantId)
    {
        lock (_gate) return _subs.Count(s => s.TenantId == tenantId);
    }

    private sealed record Subscription(string TenantId, Channel<OnlineOrderEventDto> Channel);
}

/// <summary>Çok kasa anlık bildirim zarfı: yayıncı örneğin kimliği + olay.</summary>
public sealed record OnlineOrderEventEnvelope(string Origin, OnlineOrderEventDto Event);
