/*
 * Runs once at host start to bring the fiscal device up. It builds a driver config from
 * configuration, initializes the device, pairs it with the terminal and tenant ids, and may then
 * save the certificate fingerprint seen during pairing to an override file. A failed step logs an
 * error and returns without throwing, so the host keeps running without a ready device. Stopping
 * does nothing.
 */
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Infrastructure;
using System.Text.Json;

namespace Drabeno.LocalCore.Fiscal;

public sealed class FiscalDeviceInitializer : IHostedService
{
    private readonly IFiscalDevice _device;
    private readonly IConfiguration _config;
    private readonly IAppDataPaths _paths;
    private readonly ILogger<FiscalDeviceInitializer> _log;

    public FiscalDeviceInitializer(
        IFiscalDevice device,
        IConfiguration config,
        IAppDataPaths paths,
        ILogger<FiscalDeviceInitializer> log)
    {
        _device = device;
        _config = config;
        _paths = paths;
        _log = log;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // Connection is fixed to EthernetTcp, though PortName and BaudRate are still passed
        // through. TimeoutMs defaults to 15000 and MaxRetries to 2 when those keys are absent.
        var cfg = new FiscalDeviceConfig(
            DriverKey: _device.DriverKey,
            Connection: ConnectionKind.EthernetTcp,
            PortName: _config["Fiscal:PortName"],
            BaudRate: _config.GetValue<int?>("Fiscal:BaudRate"),
            IpAddress: _config["Fiscal:IpAddress"],
            TcpPort: _config.GetValue<int?>("Fiscal:TcpPort"),
            TimeoutMs: _config.GetValue<int>("Fiscal:TimeoutMs", 15_000),
            MaxRetries: _config.GetValue<int>("Fiscal:MaxRetries", 2),
            new Dictionary<string, string>());

        var init = await _device.InitializeAsync(cfg, ct);
        if (!init.IsSuccess)
        {
            _log.LogError("Mali cihaz başlatılamadı: {Code}", init.Error!.Code);
            return;
        }

        // Missing ids fall back to the literal UNKNOWN, so pairing is still attempted rather than
        // skipped.
        var terminalId = _config["Terminal:Id"] ?? "UNKNOWN";
        var tenantId = _config["Terminal:TenantId"] ?? "UNKNOWN";

        var pairResult = await _device.PairAsync(
            new PairingRequest(terminalId, tenantId, new Dictionary<string, string>()), ct);
        if (!pairResult.IsSuccess)
        {
            _log.LogError("Mali cihaz eşleştirilemedi: {Code}", pairResult.Error!.Code);
            return;
        }

        _log.LogInformation("Mali cihaz hazır. driver={Driver} seri={Serial}",
            _device.DriverKey, init.Value!.SerialNumber);

        PersistObservedCertificateFingerprintIfNeeded(pairResult.Value!);
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Writes only for the hugin-s1-pclink driver, only when a fingerprint was observed, and only
    /// when it differs from the configured value, ignoring case. A pin that already matches causes
    /// no write.
    /// </summary>
    private void PersistObservedCertificateFingerprintIfNeeded(PairingInfo pairingInfo)
    {
        if (_device.DriverKey != "hugin-s1-pclink") return;
        if (string.IsNullOrWhiteSpace(pairingInfo.ObservedCertificateFingerprint)) return;

        var existing = _config["Fiscal:Hugin:CertificateFingerprint"];
        if (string.Equals(existing, pairingInfo.ObservedCertificateFingerprint, StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            Directory.CreateDirectory(_paths.ConfigDirectory);
            // Serializes to nested Fiscal, Hugin and CertificateFingerprint objects, the same path
            // as the configuration key read above.
            var payload = new
            {
                Fiscal = new
                {
                    Hugin = new { CertificateFingerprint = pairingInfo.ObservedCertificateFingerprint }
                }
            };
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
            // Overwrites the whole file each time. Configuration is not reloaded here, so the new
            // pin is not used during this run.
            File.WriteAllText(Path.Combine(_paths.ConfigDirectory, "fiscal.override.json"), json);
            _log.LogInformation(
                "Hugin sertifika parmak izi ilk eşleşmede sabitlendi (fiscal.override.json). " +
                "Pinning'in etkili olması için LocalCore'un yeniden başlatılması gerekir.");
        }
        catch (Exception ex)
        {
            // Write failures are logged and swallowed so that host startup does not fail.
            _log.LogWarning(ex, "Hugin sertifika parmak izi kalıcı yazılamadı — pinning bu açılışta devreye girmeyebilir.");
        }
    }
}
