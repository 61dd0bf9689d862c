/*
 * Persists one lease envelope as a JSON file in the license directory. Loads and saves share a
 * single-slot semaphore, so within one instance a read never overlaps a save. A save writes a
 * temporary file and then moves it over the target, so the file is replaced as a whole. Read
 * failures degrade to null, which the entitlement resolver treats as no lease.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Infrastructure;

namespace Drabeno.LocalCore.Security;

/// <summary>
/// Device credential lease dosya deposu (<c>{DataRoot}/license/device-lease.json</c>).
/// Lease JSON olarak saklanır; yazma geçici dosya üzerinden atomik yapılır.
/// </summary>
public sealed class LeaseStore : ILeaseStore
{
    private readonly string _path;
    private readonly ILogger<LeaseStore> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LeaseStore(IAppDataPaths paths, ILogger<LeaseStore> logger)
    {
        _path = Path.Combine(paths.LicenseDirectory, "device-lease.json");
        _logger = logger;
    }

    public async Task<StoredLease?> LoadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var bytes = await File.ReadAllBytesAsync(_path, ct).ConfigureAwait(false);
            // A file holding the JSON literal null deserializes to null, which callers treat like
            // a missing file.
            return JsonSerializer.Deserialize<StoredLease>(bytes);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, access and JSON errors are swallowed. Cancellation and other exceptions
            // propagate after the finally block releases the gate.
            _logger.LogWarning(ex, "Device lease dosyası okunamadı; lease yok sayılıyor.");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(StoredLease lease, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Creates the license directory on the first save and does nothing if it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(lease);
            var temp = _path + ".tmp";
            await File.WriteAllBytesAsync(temp, bytes, ct).ConfigureAwait(false);
            // The overwriting move swaps in the new lease in one step, so a failed write leaves
            // the previous file in place. Errors are not caught here and reach the caller.
            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task without taking the gate. An IOException is
    /// ignored, and other exceptions propagate.
    /// </summary>
    public Task ClearAsync(CancellationToken ct)
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch (IOException)
        {
            // Best-effort.
        }

        return Task.CompletedTask;
    }
}
