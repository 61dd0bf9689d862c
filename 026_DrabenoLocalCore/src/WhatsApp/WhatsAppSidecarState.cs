using System.Threading.Channels;

namespace Drabeno.LocalCore.WhatsApp;

/// <summary>
/// Yan sürecin çalışma zamanı durumu. İşçi bunu yazar; diğer servisler okur.
/// Uyandırma ve gönderim kanalları tek elemanlıdır, dolu iken yeni istek düşer.
/// </summary>
public sealed class WhatsAppSidecarState(TimeProvider clock)
{
    private readonly object _gate = new();
    /// <summary>
    /// Capacity one with DropWrite means TryWrite never blocks, and repeated requests made before
    /// the worker reads collapse into one pending signal.
    /// </summary>
    private readonly Channel<bool> _wake = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
    private readonly Channel<bool> _flush = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
    private WhatsAppSidecarSnapshot _snapshot =
        new("DISABLED", clock.GetUtcNow(), null, 0, null, null);
    private IWhatsAppSidecarClient? _client;
    /// <summary>
    /// Volatile because it is read and written without the lock.
    /// </summary>
    private volatile string? _componentStatus;

    public WhatsAppSidecarSnapshot Snapshot
    {
        get { lock (_gate) return _snapshot; }
    }

    /// <summary>Bileşen indirme/kurulum durumu — yalnız görünüm için.</summary>
    public string? ComponentStatus { get => _componentStatus; set => _componentStatus = value; }

    /// <summary>Şu anki istemci; işçi yeniden başladığında yenilenir.</summary>
    public IWhatsAppSidecarClient? Client { get { lock (_gate) return _client; } }

    /// <summary>Arayüzün gösterdiği tek bağlantı durumu.</summary>
    public string ConnectionState
    {
        get
        {
            var s = Snapshot;
            // Bileşen indirilip kurulurken durum NOT_INSTALLED kalır; ama ekranda
            // "kurulu değil" demek yalan olur — işlerin yapıldığını göster.
            if (s.State == "NOT_INSTALLED" && ComponentStatus == "DOWNLOADING") return "INSTALLING";
            if (s.State != "RUNNING") return s.State;
            // A running process with no remote state reported yet shows as STARTING.
            return s.Remote?.State ?? "STARTING";
        }
    }

    /// <summary>İşçiyi beklemeden yeniden değerlendirmeye uyandırır.</summary>
    public void RequestReevaluation() => _wake.Writer.TryWrite(true);

    /// <summary>Bekleyen gönderimlerin hemen işlenmesini ister.</summary>
    public void RequestOutboundFlush() => _flush.Writer.TryWrite(true);

    internal ChannelReader<bool> Wake => _wake.Reader;
    internal ChannelReader<bool> Flush => _flush.Reader;
    internal void SetClient(IWhatsAppSidecarClient client) { lock (_gate) _client = client; }

    internal void Update(Func<WhatsAppSidecarSnapshot, WhatsAppSidecarSnapshot> change)
    {
        lock (_gate)
        {
            // The delegate runs while the lock is held, so it should only build the new snapshot.
            var next = change(_snapshot);
            // StateSince moves only on a real state change. Updates that keep the same state keep
            // the original time.
            if (next.State != _snapshot.State) next = next with { StateSince = clock.GetUtcNow() };
            _snapshot = next;
        }
    }
}
