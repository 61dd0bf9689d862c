/*
 * Simulates a scale behind the same device interface, reading its MockScaleOptions on every call.
 * Each operation first waits the configured latency, then fails with a retryable connection error
 * if disconnection is simulated. Reading can also fail as unstable, and otherwise returns a stable
 * fixed or random weight.
 */
using Drabeno.DeviceSdk.Scale;

namespace Drabeno.Drivers.Scale.Mock;

/// <summary>
/// Test ve geliştirme için gerçek cihaz gerektirmeyen terazi driver'ı.
/// Gerçek bir teraziyle aynı arayüzü sunar; host mock/gerçek ayrımını bilmez.
/// </summary>
public sealed class MockScaleDevice : IScaleDevice
{
    private readonly MockScaleOptions _options;
    private readonly Random _random = new();

    public MockScaleDevice(MockScaleOptions options)
    {
        _options = options;
    }

    public string DriverKey => "mock-scale";

    public async Task<ScaleResult<ScaleConnectionInfo>> TestConnectionAsync(CancellationToken ct)
    {
        await SimulateLatencyAsync(ct);

        if (_options.SimulateDisconnected)
            return ScaleResult<ScaleConnectionInfo>.Fail(NotConnected());

        return ScaleResult<ScaleConnectionInfo>.Ok(new ScaleConnectionInfo(
            DriverKey, "MOCK", 9600, "Drabeno Mock Terazi", DateTimeOffset.UtcNow));
    }

    public async Task<ScaleResult<ScaleReading>> ReadWeightAsync(CancellationToken ct)
    {
        await SimulateLatencyAsync(ct);

        if (_options.SimulateDisconnected)
            return ScaleResult<ScaleReading>.Fail(NotConnected());

        // Disconnection is checked first, so when both flags are set the result is E_CONN.
        if (_options.SimulateUnstable)
            return ScaleResult<ScaleReading>.Fail(new ScaleError(
                ScaleErrorKind.Unstable, "E_UNSTABLE",
                "Terazi kararlı bir okuma vermedi. Ürünü teraziye düzgün yerleştirip tekrar deneyin.",
                "Simüle edilmiş kararsız okuma", IsRetryable: true));

        // With no fixed weight, NextDouble in [0,1) maps to 0.1 up to just under 2.0, rounded to
        // three decimals. For example, 0.5 gives 1.05, and values near 1 round to 2.000.
        var weight = _options.FixedWeightKg ?? Math.Round((decimal)(_random.NextDouble() * 1.9 + 0.1), 3);
        return ScaleResult<ScaleReading>.Ok(new ScaleReading(weight, Stable: true, DateTimeOffset.UtcNow));
    }

    private async Task SimulateLatencyAsync(CancellationToken ct)
    {
        // Zero or negative latency skips the delay. A cancelled token throws rather than returning
        // a failed result.
        if (_options.LatencyMs > 0)
            await Task.Delay(_options.LatencyMs, ct);
    }

    private static ScaleError NotConnected() => new(
        ScaleErrorKind.NotConnected, "E_CONN",
        "Teraziye ulaşılamıyor. Bağlantıyı ve terazi ayarlarını kontrol edin.",
        "Simüle edilmiş bağlantı kesintisi", IsRetryable: true);
}
