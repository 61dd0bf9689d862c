/*
 * Keeps the firm's site address (slug plus HTTPS base URL) in memory and in site-address.json in
 * the data directory. All access takes _gate, and the file is read only once, on the first Current
 * or Set. Set normalizes and checks the input, skips writes when nothing changed, and either
 * replaces the file through a temp file or deletes it to clear the address. Read and write
 * failures are logged rather than thrown, and the in-memory value stays in effect. The
 * parameterless constructor has no path, so it starts empty and never touches disk.
 */
using System.Text.Json;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Sites;

public sealed record SiteAddress(string Slug, string BaseUrl, DateTimeOffset ReceivedAtUtc);

public sealed class SiteAddressStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly object _gate = new();
    private readonly string? _path;
    private readonly ILogger<SiteAddressStore>? _logger;

    private SiteAddress? _current;
    /// <summary>
    /// Once true, the file is never read again, even if the first read failed.
    /// </summary>
    private bool _loaded;

    public SiteAddressStore(IAppDataPaths paths, ILogger<SiteAddressStore> logger)
    {
        _path = Path.Combine(paths.DataDirectory, "site-address.json");
        _logger = logger;
    }

    /// <summary>DI dışı (birim/entegrasyon testi) kullanım: depolamayan, önceden yüklenmiş, boş store.</summary>
    public SiteAddressStore()
    {
        _loaded = true;
    }

    public SiteAddress? Current
    {
        get
        {
            lock (_gate)
            {
                return LoadLocked();
            }
        }
    }

    /// <summary>
    /// Geçersiz ya da biçimi bozuk adres temizlenmiş sayılır: kayıt boşaltılır ve dosya silinir.
    /// Değişmeyen adres yeniden yazılmaz.
    /// </summary>
    public void Set(string? slug, string? baseUrl, DateTimeOffset now)
    {
        // The pair becomes null when the slug is blank or the URL fails IsHttpsUrl, and null then
        // means clear. Both values are trimmed, and trailing slashes are removed from the URL.
        var pair = string.IsNullOrWhiteSpace(slug) || !IsHttpsUrl(baseUrl)
            ? null
            : new SiteAddress(slug.Trim(), baseUrl!.Trim().TrimEnd('/'), now);

        lock (_gate)
        {
            var previous = LoadLocked();
            // ReceivedAtUtc is ignored here, so getting the same address again keeps the old
            // timestamp. Clearing an address that is already empty also returns without touching
            // the file.
            if (previous?.Slug == pair?.Slug && previous?.BaseUrl == pair?.BaseUrl)
            {
                return;
            }

            _current = pair;
            SaveLocked(pair);
        }
    }

    /// <summary>
    /// Accepts only an absolute https URL whose path is empty or "/". A base URL with a path
    /// segment is treated as invalid and clears the address.
    /// </summary>
    private static bool IsHttpsUrl(string? url) => Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps && uri.AbsolutePath is "" or "/";

    private SiteAddress? LoadLocked()
    {
        if (_loaded)
        {
            return _current;
        }

        // Set before reading so that a failed read is not retried on every access.
        _loaded = true;
        try
        {
            if (_path is not null && File.Exists(_path))
            {
                _current = JsonSerializer.Deserialize<SiteAddress>(File.ReadAllText(_path), Json);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger?.LogWarning(ex, "Firma adresi okunamadı; ilk heartbeat'te yeniden alınacak.");
        }

        return _current;
    }

    private void SaveLocked(SiteAddress? value)
    {
        if (_path is null)
        {
            return;
        }

        try
        {
            if (value is null)
            {
                File.Delete(_path);
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temp file and then moving it over the target means a reader sees either
            // the old complete file or the new one.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning(ex, "Firma adresi yazılamadı (bellekte sürüyor).");
        }
    }
}
