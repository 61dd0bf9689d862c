/*
 * Loads and saves pole display settings as camel-cased JSON, with enums written as names, in a
 * file under the content root. The sanitized result is cached in memory. GetAsync reads the file
 * only until the cache is filled. A missing or unreadable file yields sanitized defaults, which
 * are cached too. SaveAsync writes a temp file, moves it over the target and then replaces the
 * cache. One semaphore serializes loads and saves.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Drabeno.DeviceSdk.PoleDisplay;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.PoleDisplay;

/// <summary>
/// Dosya kaynakli ayar deposu: ContentRootPath'te <c>pole-display.settings.json</c>.
/// Bellek ici onbellek. Bozuk/eksik dosya → KAPALI varsayilan.
/// </summary>
public sealed class PoleDisplaySettingsStore : IPoleDisplaySettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    private readonly ILogger<PoleDisplaySettingsStore> _logger;
    /// <summary>
    /// Once set, only SaveAsync replaces this value.
    /// </summary>
    private PoleDisplaySettings? _cached;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PoleDisplaySettingsStore(IHostEnvironment env, ILogger<PoleDisplaySettingsStore> logger)
    {
        _logger = logger;
        _path = Path.Combine(env.ContentRootPath, "pole-display.settings.json");
    }

    public async Task<PoleDisplaySettings> GetAsync(CancellationToken ct)
    {
        // This check skips the lock. The second check after WaitAsync covers a caller that filled
        // the cache while this one waited.
        if (_cached is not null) return _cached;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_cached is not null) return _cached;
            if (!File.Exists(_path))
            {
                _cached = PoleDisplaySettingsMapper.Sanitize(new PoleDisplaySettings());
                return _cached;
            }
            await using var stream = File.OpenRead(_path);
            var parsed = await JsonSerializer.DeserializeAsync<PoleDisplaySettings>(stream, JsonOptions, ct).ConfigureAwait(false);
            _cached = PoleDisplaySettingsMapper.Sanitize(parsed ?? new PoleDisplaySettings());
            return _cached;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Only JSON and IO errors fall back to defaults. Any other exception, including
            // cancellation, propagates and leaves the cache null, so the next call tries again.
            _logger.LogWarning(ex, "pole-display.settings.json okunamadi; gosterge KAPALI varsayiliyor");
            _cached = PoleDisplaySettingsMapper.Sanitize(new PoleDisplaySettings());
            return _cached;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<PoleDisplaySettings> SaveAsync(PoleDisplaySettings settings, CancellationToken ct)
    {
        // Sanitizing runs before the lock is taken. Callers get back the sanitized copy, not the
        // object they passed in.
        var sanitized = PoleDisplaySettingsMapper.Sanitize(settings);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var temp = _path + ".tmp";
            await using (var stream = File.Create(temp))
            {
                await JsonSerializer.SerializeAsync(stream, sanitized, JsonOptions, ct).ConfigureAwait(false);
            }
            // If writing the temp file fails, the existing file stays as it was. The cache changes
            // only after this move succeeds.
            File.Move(temp, _path, overwrite: true);
            _cached = sanitized;
            _logger.LogInformation(
                "Musteri gostergesi ayarlari guncellendi: enabled={Enabled} driver={Driver} protocol={Protocol} port={Port} baud={Baud} {Cols}x{Rows}",
                sanitized.Enabled, sanitized.DriverKey, sanitized.Protocol,
                sanitized.PortName ?? "-", sanitized.BaudRate, sanitized.Columns, sanitized.Rows);
            return sanitized;
        }
        finally
        {
            // Releasing in finally means a failed write does not block later GetAsync or SaveAsync
            // calls.
            _gate.Release();
        }
    }
}
