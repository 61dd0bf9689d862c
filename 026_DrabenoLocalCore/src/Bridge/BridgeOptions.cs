using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Bridge;

/// <summary>Cloudflare Köprüsü yapılandırması (appsettings <c>Bridge</c>). Varsayılanlar güvenlidir: bu sınıfın var olması ya da sınır değerlere dokunması iç ağ davranışını DEĞİŞTİRMEZ — istemci yalnız ayarlanmış uzak bir adresi varsa devrededir.</summary>
public sealed class BridgeOptions
{
    /// <summary><c>false</c>: arka plan istemci ve uzak profil hiç çözülmez; köprü tüm yüzeyleriyle ölür.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Edge tarafındaki bağlantı yolu (varsayılan: <c>/api/v1/bridge/connect</c>).</summary>
    public string ConnectPath { get; init; } = "/api/v1/bridge/connect";

    /// <summary>Bulut bağlıyken istemcinin uzak adresi yoklama aralığı.</summary>
    public int GatePollSeconds { get; init; } = 15;

    /// <summary>Yeniden bağlanma üstel geri çekilme tabanı (ms); 1/2/4/8… başlar.</summary>
    public int BackoffInitialMs { get; init; } = 1000;

    /// <summary>Geri çekilme tavanı (sn).</summary>
    public int BackoffMaxSeconds { get; init; } = 60;

    /// <summary>Bağlı oda ping'i (30 sn).</summary>
    public int PingSeconds { get; init; } = 30;

    /// <summary>Hiç çerçeve gelmezse kopmuş sayılır (90 sn); her gelen çerçeve saati türünden bağımsız sıfırlar.</summary>
    public int SilenceTimeoutSeconds { get; init; } = 90;

    /// <summary>Giden bir çerçeve için ack zaman aşımı (15 sn).</summary>
    public int AckTimeoutSeconds { get; init; } = 15;

    /// <summary>Eşzamanlı işlenen uzak istek sınırı (<c>Bridge:MaxConcurrentRequests</c>, min 1).</summary>
    public int MaxConcurrentRequests { get; init; } = 64;

    /// <summary>Gövdeli uzak istek/multipart üst sınırı (10 MB).</summary>
    public long MaxBodyBytes { get; init; } = 10 * 1024 * 1024;

    /// <summary>İstemcinin hello'da ilan ettiği gövde chunk büyüklüğü (≤ 64 KiB; 32 KiB güvenli varsayılan). Relay 64 KiB HARD — sunucu kendi MaxChunkBytes'ı (65536) üzerindeki chunk'ı reddeder.</summary>
    public int ChunkBytes { get; init; } = 32 * 1024;

    /// <summary>Yerel Core tabanı; değer <c>http://0.0.0.0:5170</c> ise <c>127.0.0.1</c>'e indirilir.</summary>
    public string LocalBaseUrl { get; init; } = string.Empty;

    /// <summary>Yapılandırmayı tüketen TEK fabrika — istemci, sunucu doğrulaması ve testler aynı sınırları görsün diye.</summary>
    public static BridgeOptions From(IConfiguration config)
    {
        var s = config.GetSection("Bridge");
        // Fallback values come from the property initializers, so each default is defined only
        // once.
        var defaults = new BridgeOptions();
        var local = s["LocalBaseUrl"];
        if (string.IsNullOrWhiteSpace(local))
        {
            // Herkese açık dinleme adresiyse erişilebilir yerel dönüş adresine (127.0.0.1) indirilir.
            local = config["Kestrel:Endpoints:Http:Url"];
        }
        // Neither Bridge:LocalBaseUrl nor the Kestrel HTTP URL is set, so the fixed loopback
        // default is used.
        if (string.IsNullOrWhiteSpace(local))
        {
            local = "http://127.0.0.1:5170";
        }
        // Each value gets a floor, so zero or negative settings cannot disable timers. ChunkBytes
        // is clamped to [1024, 65536]: 100000 becomes 65536 and 500 becomes 1024. A value that is
        // present but not convertible makes GetValue throw instead of falling back.
        var o = new BridgeOptions
        {
            Enabled = s.GetValue("Enabled", defaults.Enabled),
            ConnectPath = string.IsNullOrWhiteSpace(s["ConnectPath"]) ? defaults.ConnectPath : s["ConnectPath"]!,
            GatePollSeconds = Math.Max(1, s.GetValue("GatePollSeconds", defaults.GatePollSeconds)),
            BackoffInitialMs = Math.Max(10, s.GetValue("BackoffInitialMs", defaults.BackoffInitialMs)),
            BackoffMaxSeconds = Math.Max(1, s.GetValue("BackoffMaxSeconds", defaults.BackoffMaxSeconds)),
            PingSeconds = Math.Max(1, s.GetValue("PingSeconds", defaults.PingSeconds)),
            SilenceTimeoutSeconds = Math.Max(2, s.GetValue("SilenceTimeoutSeconds", defaults.SilenceTimeoutSeconds)),
            AckTimeoutSeconds = Math.Max(1, s.GetValue("AckTimeoutSeconds", defaults.AckTimeoutSeconds)),
            MaxConcurrentRequests = Math.Max(1, s.GetValue("MaxConcurrentRequests", defaults.MaxConcurrentRequests)),
            MaxBodyBytes = Math.Max(1L, s.GetValue("MaxBodyBytes", defaults.MaxBodyBytes)),
            ChunkBytes = Math.Clamp(s.GetValue("ChunkBytes", defaults.ChunkBytes), 1024, BridgeProtocol.MaxChunkBytes),
            LocalBaseUrl = NormalizeLocalBaseUrl(local),
        };
        return o;
    }

    /// <summary>Dinleme adresi anlamında <c>*</c>/<c>+</c>/<c>0.0.0.0</c>/<c>[::]</c> olan temas adresini <c>127.0.0.1</c> ile değiştirir; somut adres olduğu gibi kalır. Sondaki eğik çizgi temizlenir.</summary>
    internal static string NormalizeLocalBaseUrl(string url)
    {
        var trimmed = url.Trim().TrimEnd('/');
        var schemeEnd = trimmed.IndexOf("://", StringComparison.Ordinal);
        // Without a scheme there is no host to find, and the value is returned trimmed but
        // otherwise unchanged.
        if (schemeEnd < 0)
        {
            return trimmed;
        }
        var hostStart = schemeEnd + 3;
        int hostEnd;
        // A bracketed IPv6 host keeps its brackets, so "[::]" is matched in the list below.
        if (hostStart < trimmed.Length && trimmed[hostStart] == '[') // IPv6 değişmez
        {
            var close = trimmed.IndexOf(']', hostStart);
            // An unclosed bracket cannot be parsed and is returned unchanged.
            if (close < 0)
            {
                return trimmed;
            }
            hostEnd = close + 1;
        }
        else
        {
            // An unbracketed host ends at the port colon or at the first path slash.
            hostEnd = trimmed.IndexOfAny(new[] { ':', '/' }, hostStart);
            if (hostEnd < 0)
            {
                hostEnd = trimmed.Length;
            }
        }
        var host = trimmed[hostStart..hostEnd];
        var isWildcard = host is "*" or "+" or "0.0.0.0" or "[::]" or "::" or "[::0]";
        return isWildcard ? trimmed[..hostStart] + "127.0.0.1" + trimmed[hostEnd..] : trimmed;
    }

    /// <summary>Jitter'lı üstel geri çekilme; <paramref name="attempt"/> 1 tabanlı.</summary>
    public TimeSpan Backoff(int attempt, double jitter01)
    {
        // Holds the ceiling in milliseconds: 60 s gives 60000.
        var taban = TimeSpan.FromSeconds(BackoffMaxSeconds).TotalMilliseconds;
        // Attempts of 0 or below count as the first attempt. The exponent is capped at 20 so
        // Math.Pow stays finite.
        var deneme = Math.Min(Math.Max(attempt, 1) - 1, 20);
        // With the defaults, attempt 1 gives 1000 ms, attempt 4 gives 8000 ms, and attempt 7 gives
        // 64000 ms, which is capped to 60000.
        var ham = Math.Min(taban, BackoffInitialMs * Math.Pow(2, deneme));
        // Tam jitter DEĞİL (ham*[0.8,1.2]): amaç yalnız sürü etkisini önlemek (aynı edge'e kopup hepsi aynı saniyede dönmesin).
        var genis = 0.8 + 0.4 * Math.Clamp(jitter01, 0.0, 1.0);
        // Jitter is applied after the cap, so the delay can reach 1.2 × ceiling, for example 72000
        // ms.
        return TimeSpan.FromMilliseconds(ham * genis);
    }
}
