/*
 * Loads and saves scale settings in one JSON file under the content root, and keeps the last value
 * read or written in memory. A fallback built from configuration at construction is used when the
 * file is missing, cannot be read, or deserializes to null. Values loaded, saved or used as the
 * fallback all pass through ScaleSettingsMapper.Sanitize. A one-slot semaphore serializes the
 * first load and every save, and once the cache is filled GetAsync returns it without touching the
 * file.
 */
namespace Drabeno.LocalCore.Scale;

using System.Text.Json;
using System.Text.Json.Serialization;
using Drabeno.DeviceSdk.Scale;

/// <summary>
/// Terazi ayarlarını tekil JSON dosyasında (<c>scale.settings.json</c>) okur/yazar.
/// </summary>
public sealed class ScaleSettingsStore : IScaleSettingsStore
{
    /// <summary>
    /// The same options are used for reading and writing, so a saved file reads back with
    /// camel-case names and enums as strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    private readonly ScaleSettings _fallback;
    private readonly ILogger<ScaleSettingsStore> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private ScaleSettings? _cached;

    public ScaleSettingsStore(
        IConfiguration configuration,
        IHostEnvironment env,
        ILogger<ScaleSettingsStore> logger)
    {
        _logger = logger;
        _path = Path.Combine(env.ContentRootPath, "scale.settings.json");

        // appsettings varsayılanı — JSON dosyası henüz yoksa bu kullanılır (varsayılan: mock-scale).
        var configPort = configuration["Scale:Port"];
        // A whitespace-only Scale:Port becomes null rather than an empty port name.
        _fallback = ScaleSettingsMapper.Sanitize(new ScaleSettings
        {
            DriverKey = configuration["Scale:Driver"] ?? MockScaleDriverKey,
            Protocol = ScaleProtocol.Generic,
            PortName = string.IsNullOrWhiteSpace(configPort) ? null : configPort,
            BaudRate = configuration.GetValue("Scale:BaudRate", 9600),
            ReadTimeoutMs = configuration.GetValue("Scale:ReadTimeoutMs", 2000),
        });
    }

    private const string MockScaleDriverKey = "mock-scale";

    public async Task<ScaleSettings> GetAsync(CancellationToken ct)
    {
        if (_cached is not null)
        {
            return _cached;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after taking the gate, because a concurrent caller may have loaded or
            // saved while this one waited.
            if (_cached is not null)
            {
                return _cached;
            }

            if (!File.Exists(_path))
            {
                _cached = _fallback;
                return _cached;
            }

            try
            {
                await using var stream = File.OpenRead(_path);
                var loaded = await JsonSerializer.DeserializeAsync<ScaleSettings>(stream, JsonOptions, ct)
                    .ConfigureAwait(false);
                _cached = ScaleSettingsMapper.Sanitize(loaded ?? _fallback);
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // Only JSON and I/O errors fall back. Any other exception, including cancellation,
                // propagates and leaves the cache empty, so the next call tries the file again.
                _logger.LogWarning(ex, "scale.settings.json okunamadi; appsettings varsayilanlari kullaniliyor");
                _cached = _fallback;
            }

            return _cached;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<ScaleSettings> SaveAsync(ScaleSettings settings, CancellationToken ct)
    {
        var sanitized = ScaleSettingsMapper.Sanitize(settings);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Atomik yazım: önce geçici dosyaya, sonra yeniden adlandırma — yarım kalmış
            // JSON'dan dolayı sürücünün hiçbir zaman bozuk okumamasını sağlar.
            var temp = _path + ".tmp";
            await using (var stream = File.Create(temp))
            {
                await JsonSerializer.SerializeAsync(stream, sanitized, JsonOptions, ct).ConfigureAwait(false);
            }

            // The target is replaced only after the temp file is fully written and closed. The
            // cache is updated only after the move succeeds, so a failed write keeps the previous
            // value in memory.
            File.Move(temp, _path, overwrite: true);
            _cached = sanitized;

            _logger.LogInformation(
                "Terazi ayarlari guncellendi: driver={Driver} protocol={Protocol} port={Port} baud={Baud}",
                sanitized.DriverKey, sanitized.Protocol, sanitized.PortName ?? "-", sanitized.BaudRate);

            return sanitized;
        }
        finally
        {
            _gate.Release();
        }
    }
}
