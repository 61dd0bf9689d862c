using System.Text.Json;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Depo provider kilit dosyası okuyucusu ve uyuşmazlık algılayıcı.
/// 
/// Dosya: Drabeno Retail/Config/db-provider.lock.json.
/// İçerik: { "expectedProvider": "Postgres" | "Sqlite", ... }
/// 
/// Amaç: Bir makine Postgres kullanacak şekilde kurulmuşken override eksik/bozuksa
/// boş bir yerel SQLite DB'ye bağlanılmasın; bu durum erken tespit edilip Degraded'a
/// alınmalıdır.
/// </summary>
public static class DatabaseProviderLock
{
    /// <summary>Kilit dosyası adı (Config dizininde).</summary>
    public const string LockFileName = "db-provider.lock.json";

    /// <summary>Uyuşmazlık bulgu kodu.</summary>
    public const string ProviderLockErrorCode = "DB-PROVIDER-LOCK-01";

    /// <summary>
    /// Kilit dosyasını okur ve beklenen provider'ı döner.
    /// 
    /// Dosya yoksa null döner.
    /// Dosya okunamaz ya da alan eksikse "Postgres" varsayar (güvenli başarısızlık).
    /// </summary>
    public static string? ReadExpectedProvider(string configDirectory)
    {
        var lockPath = Path.Combine(configDirectory, LockFileName);
        if (!File.Exists(lockPath))
        {
            // Null means there is no expectation at all, which differs from the "Postgres"
            // fallback below.
            return null;
        }

        // Any read or parse failure, including IO and permission errors, falls back to "Postgres",
        // which keeps the mismatch check active.
        try
        {
            var json = File.ReadAllText(lockPath);
            using var doc = JsonDocument.Parse(json);

            // Required field: expectedProvider
            if (doc.RootElement.TryGetProperty("expectedProvider", out var expectedProp)
                && expectedProp.ValueKind == JsonValueKind.String)
            {
                var val = expectedProp.GetString();
                if (!string.IsNullOrEmpty(val))
                {
                    // Returned without case normalization. DetectMismatch compares
                    // case-insensitively.
                    return val;
                }
            }

            // Şema bozuksa "Postgres" varsay (güvenli başarısızlık).
            return "Postgres";
        }
        catch
        {
            // Dosya bozuksa "Postgres" varsay.
            return "Postgres";
        }
    }

    /// <summary>
    /// Beklenen provider ile çözümlenen provider'ı kıyaslar.
    /// 
    /// Eğer Postgres bekleniyorsa ama başka bir provider çözümlendiyse Degraded reason döner.
    /// Aksi takdirde null.
    /// </summary>
    public static string? DetectMismatch(string expectedProvider, string resolvedProvider)
    {
        // Yalnız Postgres beklentisi izlenir; başka beklentide uyuşmazlık bildirilmez.
        if (!string.Equals(expectedProvider, "Postgres", StringComparison.OrdinalIgnoreCase))
        {
            // Example: expected "Sqlite" never reports anything. Expected "postgres" with resolved
            // "Sqlite" returns the message.
            return null;
        }

        // Çözümlenen de Postgres ise uyuşmazlık yok.
        if (string.Equals(resolvedProvider, "Postgres", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Mismatch gerçek: recovery mesajı.
        return
            "PostgreSQL veritabanı yapılandırması bulunamadı (DB-PROVIDER-LOCK-01). " +
            "Bu makine daha önce PostgreSQL kullanacak şekilde kuruldu ancak veritabanı " +
            "bağlantı ayarı (database.override.json) eksik veya bozuk. DrabenoPOS, verilerinizin " +
            "güvenliği için boş bir yerel veritabanıyla başlatılmadı — mevcut PostgreSQL verileriniz " +
            "olduğu gibi duruyor. Lütfen kurulum aracıyla bağlantıyı onarın.";
    }
}
