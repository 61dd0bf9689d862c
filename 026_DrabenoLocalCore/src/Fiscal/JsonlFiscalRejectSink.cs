/*
 * Appends each provider reject sample as one JSON line to a diagnostics file and then logs a short
 * warning, but only when the `Fiscal:CaptureRejects` setting is true. That flag is read once, in
 * the constructor. Every failure inside the capture is swallowed, so a reject never raises an
 * exception to the caller.
 */
using System.Text;
using System.Text.Json;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Fiscal;

/// <summary>
/// <see cref="IFiscalRejectSink"/> implementasyonu — yalnız <c>Fiscal:CaptureRejects</c> true iken
/// yazar (varsayılan KAPALI). Her red (provider hatası) tek JSON Lines satırı olarak tanılama
/// dizinindeki <c>fiscal-rejects.jsonl</c> dosyasına eklenir. Yazım hatası yok sayılır.
/// </summary>
public sealed class JsonlFiscalRejectSink : IFiscalRejectSink
{
    /// <summary>
    /// Web defaults give camelCase names, so `sample.Provider` is written as "provider".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IAppDataPaths _paths;
    private readonly TimeProvider _clock;
    private readonly bool _enabled;
    private readonly ILogger<JsonlFiscalRejectSink> _log;
    /// <summary>
    /// Serializes appends made through this instance, so lines from concurrent calls do not
    /// interleave.
    /// </summary>
    private readonly object _fileLock = new();

    public JsonlFiscalRejectSink(IAppDataPaths paths, TimeProvider clock, IConfiguration config,
        ILogger<JsonlFiscalRejectSink> log)
    {
        _paths = paths;
        _clock = clock;
        // A missing key reads as false. Changing it has no effect on an instance that already
        // exists.
        _enabled = config.GetValue<bool>("Fiscal:CaptureRejects", false);
        _log = log;
    }

    public void CaptureReject(FiscalRejectSample sample)
    {
        if (!_enabled) return;
        try
        {
            var payload = new
            {
                tsUtc = _clock.GetUtcNow(),
                sample.Provider,
                sample.Endpoint,
                sample.Code,
                sample.Title,
                sample.Description,
                sample.SerialNumber,
                sample.RequestBody,
                sample.ResponseBody
            };
            // The trailing newline keeps each record on its own line of the file.
            var line = JsonSerializer.Serialize(payload, JsonOptions) + Environment.NewLine;
            lock (_fileLock)
            {
                // Called on every write, so the file can still be written if the directory was
                // removed between calls.
                Directory.CreateDirectory(_paths.DiagnosticsDirectory);
                File.AppendAllText(Path.Combine(_paths.DiagnosticsDirectory, "fiscal-rejects.jsonl"),
                    line, Encoding.UTF8);
            }
            // Runs only after a successful append. Request and response bodies go to the file but
            // are not logged.
            _log.LogWarning("Fiscal reject captured. provider={Provider} endpoint={Endpoint} code={Code} desc={Desc}",
                sample.Provider, sample.Endpoint, sample.Code, sample.Description);
        }
        catch (Exception ex)
        {
            // The inner try keeps a throwing logger from escaping the catch.
            try { _log.LogDebug(ex, "Fiscal reject capture yazılamadı (yok sayıldı)."); }
            catch { /* ignored */ }
        }
    }
}
