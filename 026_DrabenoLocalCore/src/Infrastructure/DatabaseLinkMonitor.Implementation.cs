using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Ana kasa bağlantısı için merkezi, önbellekli teşhis. En fazla <see cref="CacheFor"/>
/// aralıkla TCP + (gerekirse) ağ geçidi ping'i çalışır; arada son ölçüm döndürülür.
/// Bu sınıf saati yalnızca <see cref="TimeProvider"/> üzerinden okur.
/// </summary>
public sealed class DatabaseLinkMonitor
{
    /// <summary>
    /// A live check runs at most once per 3 seconds. The cache test is strict, so an entry exactly
    /// 3 seconds old counts as stale.
    /// </summary>
    internal static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(3);
    internal static readonly TimeSpan TcpTimeout = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Background rounds are skipped for up to 30 seconds after a failed diagnosis. If nothing
    /// calls CheckAsync again, rounds resume once that window ends.
    /// </summary>
    internal static readonly TimeSpan KnownUnreachableFor = TimeSpan.FromSeconds(30);

    private readonly DatabaseEndpoint _endpoint;
    private readonly INetworkProbe _probe;
    private readonly TimeProvider _clock;
    private readonly ILogger? _logger;
    /// <summary>
    /// A single permit lets only one diagnosis run at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Volatile so lock-free readers see the newest entry. The report and its timestamp are swapped
    /// together as one immutable record.
    /// </summary>
    private volatile Entry? _last;

    public DatabaseLinkMonitor(DatabaseEndpoint endpoint, INetworkProbe probe, TimeProvider clock,
                               ILogger? logger = null)
    {
        _endpoint = endpoint;
        _probe = probe;
        _clock = clock;
        _logger = logger;
    }

    public DatabaseEndpoint Endpoint => _endpoint;

    /// <summary>Son taze teşhis (hiç teşhis yoksa null — "sağlıklı" değil).</summary>
    public DatabaseLinkReport? Last => _last?.Report;

    /// <summary>
    /// Uzak uç noktada son teşhis <see cref="KnownUnreachableFor"/> içinde alınmış ve
    /// Ok değilse true.
    /// </summary>
    public bool IsKnownUnreachable
    {
        get
        {
            // The constructor does not reject a null endpoint. A local database is never treated
            // as known unreachable, so rounds are never skipped for it.
            if (_endpoint is null || !_endpoint.IsRemote)
            {
                return false;
            }

            var last = _last;
            // Inclusive, so an entry exactly 30 seconds old still counts, unlike the strict 3
            // second cache check.
            return last is not null && last.Report.Verdict != DatabaseLinkVerdict.Ok
                && IsYoungerThan(last, KnownUnreachableFor, inclusive: true);
        }
    }

    private bool IsYoungerThan(Entry entry, TimeSpan limit, bool inclusive)
    {
        var age = _clock.GetElapsedTime(entry.Timestamp);
        if (age < TimeSpan.Zero)
        {
            // Saat geriye döndü: kayıt yaşlı sayılmaz, tazesi üretilsin.
            return false;
        }
        return inclusive ? age <= limit : age < limit;
    }

    /// <summary>Taze ölçüm alındığında tetiklenir (önbellek vurulunca değil).</summary>
    public event Action<DatabaseLinkReport>? Diagnosed;

    /// <summary>
    /// <see cref="CacheFor"/> içindeki son ölçüm geçerliyse onu döndürür; değilse canlı ölçer.
    /// Paralel çağrılar tek TCP turunu paylaşır (semafor + çift kontrol).
    /// </summary>
    public async Task<DatabaseLinkReport?> CheckAsync(CancellationToken ct)
    {
        if (_endpoint is null)
        {
            return null;
        }

        // Fast path without the semaphore.
        var cached = _last;
        if (cached is not null && IsYoungerThan(cached, CacheFor, inclusive: false))
        {
            return cached.Report;
        }

        // If this wait is cancelled, it throws before the try block, so no permit is released that
        // was never taken.
        await _gate.WaitAsync(ct);
        DatabaseLinkReport report;
        try
        {
            // Another caller may have refreshed the entry while this one waited. That result is
            // returned and Diagnosed is not raised again.
            cached = _last;
            if (cached is not null && IsYoungerThan(cached, CacheFor, inclusive: false))
            {
                return cached.Report;
            }

            // If the diagnosis throws, _last keeps the previous entry and no event is raised.
            report = await DiagnoseAsync(_endpoint, _probe, _clock, ct);
            // The timestamp is taken after the probe ends, so a 2 second TCP timeout does not eat
            // into the 3 second cache window.
            _last = new Entry(report, _clock.GetTimestamp());
        }
        finally
        {
            _gate.Release();
        }

        // Aboneler semafor bırakıldıktan sonra çağrılır.
        RaiseDiagnosed(report);
        return report;
    }

    /// <summary>
    /// Tek seferlik teşhis: son ölçüm <paramref name="minAge"/>'den gençse (ve <paramref name="force"/>
    /// değilse) o döner; değilse en fazla <paramref name="budget"/> süren canlı bir ölçüm yapılır.
    /// </summary>
    public async Task<DatabaseLinkReport> ClassifyOnceAsync(TimeSpan budget, TimeSpan minAge, bool force, CancellationToken ct)
    {
        var cached = _last;
        if (!force && cached is not null && IsYoungerThan(cached, minAge, inclusive: false))
        {
            return cached.Report;
        }

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(budget);
        var report = await DiagnoseAsync(_endpoint, _probe, _clock, cts.Token);
        _last = new Entry(report, _clock.GetTimestamp());
        RaiseDiagnosed(report);
        return report;
    }

    /// <summary>
    /// Bir abone patlasa da teşhis sonucu döndürülür (istek akışı bunun arkasında durmaz).
    /// </summary>
    private void RaiseDiagnosed(DatabaseLinkReport report)
    {
        // Copied to a local so an unsubscribe on another thread cannot null the field between the
        // check and the call.
        var subscribers = Diagnosed;
        if (subscribers is null)
        {
            return;
        }

        // Each subscriber is invoked separately, so one that throws does not stop the rest.
        foreach (var subscriber in subscribers.GetInvocationList().Cast<Action<DatabaseLinkReport>>())
        {
            try
            {
                subscriber(report);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "LC_NET_LINK: teşhis abonesi hata verdi; teşhis sonucu yine döndü.");
            }
        }
    }

    internal static async Task<DatabaseLinkReport> DiagnoseAsync(DatabaseEndpoint endpoint,
                                                                 INetworkProbe probe, TimeProvider clock,
                                                                 CancellationToken ct)
    {
        var tcp = await probe.TcpConnectAsync(endpoint.Host, endpoint.Port, TcpTimeout, ct);

        string? gateway = null;
        bool? adapterUp = null;
        bool? gatewayReachable = null;
        // Adapter and gateway are probed only for a remote host that gave no answer at all. A
        // Refused result skips them.
        if (tcp == TcpProbeResult.Unreachable && endpoint.IsRemote)
        {
            adapterUp = probe.AnyAdapterUp();
            // No gateway lookup when every adapter is down, so Decide returns LocalNetworkDown.
            gateway = adapterUp.Value ? probe.DefaultGateway() : null;
            // Ağ geçidini de ping'le; host'un kendisi geçitse tekrar denenmez.
            if (gateway is not null && !gateway.Equals(endpoint.Host, StringComparison.OrdinalIgnoreCase))
            {
                gatewayReachable = await probe.PingAsync(gateway, PingTimeout, ct);
            }
        }

        var verdict = Decide(tcp, endpoint.IsRemote, adapterUp, gateway, gatewayReachable);
        return new DatabaseLinkReport(verdict, endpoint.Host, endpoint.Port,
                                      endpoint.IsRemote, gateway, clock.GetUtcNow());
    }

    /// <summary>
    /// The order sets precedence. Example: remote, Unreachable, adapter up, gateway equal to the
    /// host means gatewayReachable stays null, giving HostUnreachable.
    /// </summary>
    internal static DatabaseLinkVerdict Decide(TcpProbeResult tcp, bool isRemote,
                                               bool? adapterUp, string? gateway,
                                               bool? gatewayReachable)
    {
        if (tcp == TcpProbeResult.Open)
        {
            return DatabaseLinkVerdict.Ok;
        }

        if (tcp == TcpProbeResult.Refused)
        {
            // SYN geri tepildi: ana kasa ayakta, Postgres dinlemiyor (servis çöküşü).
            return DatabaseLinkVerdict.DatabaseServiceDown;
        }

        if (!isRemote)
        {
            // Kasanın kendi yerel Postgres'i: "kendi adaptörüm/ağ geçidim" ölçümü yok.
            return DatabaseLinkVerdict.DatabaseServiceDown;
        }

        if (adapterUp == false)
        {
            return DatabaseLinkVerdict.LocalNetworkDown;
        }

        if (gateway is not null && gatewayReachable == false)
        {
            return DatabaseLinkVerdict.GatewayUnreachable;
        }

        return DatabaseLinkVerdict.HostUnreachable;
    }

    /// <summary>
    /// Timestamp comes from the TimeProvider's monotonic counter, not the wall clock.
    /// </summary>
    private sealed record Entry(DatabaseLinkReport Report, long Timestamp);
}
