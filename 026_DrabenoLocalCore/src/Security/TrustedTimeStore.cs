/*
 * Keeps a single time floor as JSON in trusted-time.json under the license directory, with one
 * semaphore so loads and saves on this instance never overlap. Read errors become a null result
 * and write errors a logged no-op, so callers must treat a missing floor as a normal case.
 */
using System.Text.Json;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Security;

public sealed record PersistedTimeFloor(DateTimeOffset FloorUtc);

/// <summary>
/// <see cref="ITrustedTimeStore"/>'un disk-backed uygulaması. Best-effort: okuma/yazma
/// hatası null/sessizce başarısız (log) — bu dosya yalnız process restart sonrası en iyi
/// tahmin içindir.
/// </summary>
public sealed class TrustedTimeStore : ITrustedTimeStore
{
    private readonly string _path;
    private readonly ILogger<TrustedTimeStore> _logger;
    /// <summary>
    /// With a capacity of one, this acts as an async mutex; it is acquired before each try, so a
    /// cancelled wait throws without reaching Release.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public TrustedTimeStore(IAppDataPaths paths, ILogger<TrustedTimeStore> logger)
    {
        _path = Path.Combine(paths.LicenseDirectory, "trusted-time.json");
        _logger = logger;
    }

    public async Task<PersistedTimeFloor?> LoadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var bytes = await File.ReadAllBytesAsync(_path, ct).ConfigureAwait(false);
            // Malformed JSON raises JsonException, which the catch below turns into null, the same
            // result as a missing file.
            return JsonSerializer.Deserialize<PersistedTimeFloor>(bytes);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Güvenilir zaman tabanı okunamadı; yok sayılıyor.");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(PersistedTimeFloor floor, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // CreateDirectory does nothing when the license directory already exists, so calling
            // it on every save is harmless.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(floor);

            // Geçici dosyaya yaz + taşı (File.Move overwrite: true) — yarım-yazılma
            // durumunda önceki geçerli dosya bozulmaz.
            var temp = _path + ".tmp";
            await File.WriteAllBytesAsync(temp, bytes, ct).ConfigureAwait(false);
            // If the write fails before this move, only a stray .tmp file is left, and the next
            // save overwrites it.
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Güvenilir zaman tabanı yazılamadı.");
        }
        finally
        {
            _gate.Release();
        }
    }
}
