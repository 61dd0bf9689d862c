using System.Collections.Concurrent;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Auth;

/// <summary>
/// Oturum doğrulama sonuçlarını kısa süreliğine bellekte tutar; aynı oturumun her istekte yeniden
/// doğrulanmasını engeller.
/// <para>
/// <b>Güvenlik</b>: pozitif sonuçlar yapılandırılan süre kadar (en fazla <see cref="MaxTtlSeconds"/> saniye)
/// saklanır ve her kullanıcı için ayrı bir iptal belirteci (token) tutulur — kullanıcı deaktive edildiğinde,
/// /logout yapıldığında, şifresi/PIN'i değiştiğinde ya da rolü/yetkisi güncellendiğinde
/// <see cref="InvalidateUser"/> çağrılmalıdır.
/// </para>
/// <para><c>Auth:SessionCacheTtlSeconds</c> = 0 ile devre dışı bırakılabilir (her istekte DB).</para>
/// </summary>
public sealed class SessionValidationCache
{
    /// <summary>
    /// Yapılandırmadan gelen değer ne olursa olsun cache'in tutum süresi bu üst sınırı aşamaz.
    /// </summary>
    public const int MaxTtlSeconds = 60;
    /// <summary>Yapılandırmada değer yoksa varsayılan tutum süresi.</summary>
    public const int DefaultTtlSeconds = 30;

    /// <summary>
    /// The separator keeps key parts from running together, for example "ab"+"c" versus "a"+"bc",
    /// as long as no id contains it.
    /// </summary>
    private const char KeySeparator = '\u001F';

    private readonly IMemoryCache _cache;
    private readonly TimeSpan _positiveTtl;
    private readonly TimeSpan _negativeTtl;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _userTokens = new(StringComparer.Ordinal);
    private volatile CancellationTokenSource _globalToken = new();
    private long _hits;
    private long _misses;
    private long _invalidations;

    public SessionValidationCache(IMemoryCache cache, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _cache = cache;
        // A value above the cap is cut to 60, and a negative value becomes 0, which turns the
        // cache off.
        var ttl = Math.Clamp(
            configuration.GetValue<int>("Auth:SessionCacheTtlSeconds", DefaultTtlSeconds),
            0,
            MaxTtlSeconds);
        _positiveTtl = TimeSpan.FromSeconds(ttl);
        // Negatif sonuçlar uzun saklanmaz (en fazla TTL ile sınırlı; <= 1 sn): aksi hâlde kısa süreli bir
        // jitter, geçerli bir oturumun 30 sn "hatalı" olarak görünmesine neden olabilirdi.
        _negativeTtl = TimeSpan.FromSeconds(Math.Min(ttl, 1));
    }

    public bool Enabled => _positiveTtl > TimeSpan.Zero;
    public TimeSpan PositiveTtl => _positiveTtl;
    public TimeSpan NegativeTtl => _negativeTtl;
    public long Hits => Interlocked.Read(ref _hits);
    public long Misses => Interlocked.Read(ref _misses);
    public long Invalidations => Interlocked.Read(ref _invalidations);

    /// <summary>Önbellek anahtarı — kullanıcı, kiracı, şube, terminal, depo ve yetki sürümünden oluşur.</summary>
    public static string BuildKey(string userId, string tenantId, string branchId, string terminalId, string warehouseId, long authVersion)
        => string.Join(KeySeparator, "sess", userId, tenantId, branchId, terminalId, warehouseId, authVersion);

    /// <summary>
    /// A true return means a cached result was found, and only then is valid meaningful. When the
    /// cache is off, neither hits nor misses are counted.
    /// </summary>
    public bool TryGet(string key, out bool valid)
    {
        if (!Enabled)
        {
            valid = false;
            return false;
        }

        if (_cache.TryGetValue(key, out bool cached))
        {
            Interlocked.Increment(ref _hits);
            valid = cached;
            return true;
        }

        Interlocked.Increment(ref _misses);
        valid = false;
        return false;
    }

    public void Set(string userId, string key, bool valid)
    {
        if (!Enabled)
        {
            return;
        }

        // After InvalidateUser removes the user's source, this creates a fresh one, so new entries
        // are not tied to an already cancelled token.
        var userToken = _userTokens.GetOrAdd(userId, static _ => new CancellationTokenSource());
        var options = new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = valid ? _positiveTtl : _negativeTtl
        };
        // Each entry watches both the user token and the global token. Cancelling either one
        // evicts it before its TTL runs out.
        options.AddExpirationToken(new Microsoft.Extensions.Primitives.CancellationChangeToken(userToken.Token));
        options.AddExpirationToken(new Microsoft.Extensions.Primitives.CancellationChangeToken(_globalToken.Token));
        _cache.Set(key, valid, options);
    }

    /// <summary>Kullanıcının yetki kimliği değişti (rol/izin atama/kaldırma, şifre/PIN değişimi, deaktivasyon, logout): bekleyen tüm oturum kayıtlarını sil.</summary>
    public void InvalidateUser(string userId)
    {
        // If the user never had an entry stored, there is no token to cancel and the counter stays
        // unchanged.
        if (_userTokens.TryRemove(userId, out var cts))
        {
            Interlocked.Increment(ref _invalidations);
            cts.Cancel();
            cts.Dispose();
        }
    }

    /// <summary>Tüm oturum kayıtlarını sil.</summary>
    public void InvalidateAll()
    {
        Interlocked.Increment(ref _invalidations);
        // The new source is swapped in before the old one is cancelled, so Set calls made
        // afterwards attach to a live token.
        var old = Interlocked.Exchange(ref _globalToken, new CancellationTokenSource());
        old.Cancel();
        old.Dispose();
    }
}
