using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// Aynı fiziksel mali cihaza giden işlemlerin süreç içi koordinasyonu: cihaz profili
/// başına özel kilit (<see cref="TryAcquireExclusiveAsync"/>) ve meşgullük sayacı
/// (<see cref="Enter"/> / <see cref="IsBusy"/>). Kilit yalnız tek süreçte geçerlidir.
/// </summary>
public sealed class FiscalDeviceActivityGate
{
    /// <summary>
    /// Cihaz başka bir işlemdeyken (örneğin kart beklerken) kullanıcıya gösterilen metin.
    /// </summary>
    public const string BusyMessage = "Yazarkasa şu an başka bir işlemde (kart bekleniyor olabilir). İşlemin bitmesini bekleyin ya da kart ekranından iptal edin.";

    /// <summary>
    /// <see cref="BusyMessage"/> ile birlikte taşınan makine kodu.
    /// </summary>
    public const string BusyCode = "FISCAL_DEVICE_BUSY";

    // Cihaz profili başına meşgullük sayacı.
    private readonly ConcurrentDictionary<string, int> _active = new();
    /// <summary>
    /// One count-1 semaphore per profile id; entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _exclusive = new();

    // Bir çağrı akışında hangi cihaz kilitlerinin tutulduğu — bkz. ExclusiveLease.Hold.
    private static readonly AsyncLocal<ImmutableHashSet<string>?> HeldByFlow = new();

    /// <summary>
    /// Cihaz kilidini alır; <paramref name="wait"/> içinde alınamazsa <c>null</c> döner.
    /// Profil boşsa ya da kilit bu akışta zaten tutuluyorsa etkisiz bir kilit döner.
    /// </summary>
    public async Task<ExclusiveLease?> TryAcquireExclusiveAsync(string profileId, TimeSpan wait, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(profileId))
        {
            return ExclusiveLease.Noop;
        }

        // Aynı akışta tekrar alma beklemez: iç alma etkisizdir, bırakma sahibine kalır.
        if (HeldByFlow.Value?.Contains(profileId) == true)
        {
            return ExclusiveLease.Noop;
        }

        // Under a race GetOrAdd may build an extra semaphore, but all callers get the stored one.
        var semaphore = _exclusive.GetOrAdd(profileId, static _ => new SemaphoreSlim(1, 1));
        // A zero wait tries once. Cancellation throws instead of returning null.
        var acquired = await semaphore.WaitAsync(wait, ct);
        return acquired ? new ExclusiveLease(this, profileId, semaphore) : null;
    }

    public IDisposable Enter(string profileId)
    {
        if (string.IsNullOrEmpty(profileId))
        {
            return NoopScope.Instance;
        }
        // Counts nest: two Enter calls need two disposals before IsBusy turns false.
        _active.AddOrUpdate(profileId, 1, static (_, n) => n + 1);
        return new Scope(this, profileId);
    }

    /// <summary>
    /// Cihazın meşgullük sayacı sıfırdan büyük mü (profil boşsa ya da kayıtsızsa hayır).
    /// </summary>
    public bool IsBusy(string profileId)
        => !string.IsNullOrEmpty(profileId) && _active.TryGetValue(profileId, out var n) && n > 0;

    /// <summary>
    /// Clamped at zero, so a stray Exit never makes the count negative. An unknown id is added with
    /// 0.
    /// </summary>
    private void Exit(string profileId) => _active.AddOrUpdate(profileId, 0, static (_, n) => n > 0 ? n - 1 : 0);

    public sealed class ExclusiveLease : IDisposable
    {
        /// <summary>
        /// Noop has no semaphore, so disposing it frees nothing; the lease that really acquired the
        /// lock releases it.
        /// </summary>
        internal static readonly ExclusiveLease Noop = new(null, null, null);
        private readonly FiscalDeviceActivityGate? _gate;
        private readonly string? _profileId;
        private readonly SemaphoreSlim? _semaphore;
        private IDisposable? _giris;
        private int _disposed;

        internal ExclusiveLease(FiscalDeviceActivityGate? gate, string? profileId, SemaphoreSlim? semaphore)
        {
            _gate = gate;
            _profileId = profileId;
            _semaphore = semaphore;
        }

        /// <summary>
        /// Kilidi bu akışa işaretler ve cihazın meşgullük sayacını artırır; akıştaki
        /// sonraki almalar etkisiz kilit alır.
        /// </summary>
        public ExclusiveLease Hold()
        {
            if (_gate is null || _profileId is null)
            {
                return this;
            }
            // The immutable set is replaced, not mutated, so flows that copied the earlier value
            // keep seeing it.
            HeldByFlow.Value = (HeldByFlow.Value ?? ImmutableHashSet<string>.Empty).Add(_profileId);
            _giris = _gate.Enter(_profileId);
            return this;
        }

        public void Dispose()
        {
            // The flag makes a second Dispose inert; a second Release could lift the count above
            // one and throw.
            if (_semaphore is null || Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            // The busy count drops before the lock frees, so it never counts this holder and the
            // next together.
            if (_giris is not null && _profileId is not null)
            {
                HeldByFlow.Value = HeldByFlow.Value?.Remove(_profileId);
            }
            _giris?.Dispose();
            _semaphore.Release();
        }
    }

    private sealed class Scope(FiscalDeviceActivityGate gate, string key) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                gate.Exit(key);
            }
        }
    }

    private sealed class NoopScope : IDisposable
    {
        public static readonly NoopScope Instance = new();

        public void Dispose()
        {
        }
    }
}
