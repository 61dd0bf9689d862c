/*
 * Fake pole display that records and logs each call instead of talking to hardware. OpenAsync and
 * Close only flip the flag behind IsOpen, and no other method checks it, so calls work in any
 * order. ShowAsync keeps the frame in LastFrame and ClearAsync resets it to null. Every async
 * method finishes at once.
 */
using Drabeno.DeviceSdk.PoleDisplay;
using Microsoft.Extensions.Logging;

namespace Drabeno.Drivers.PoleDisplay.Mock;

/// <summary>
/// Donanim olmadan surucu-onu uctan uca dogrulamak icin sanal goster-tahtasi:
/// SDK'nin surekli gordugu o asil kontrata uyan, cihaza dokunmayan dormant surucu.
/// </summary>
public sealed class MockPoleDisplayDevice : IPoleDisplayDevice, IDisposable
{
    public const string Key = "mock-pole-display";

    private readonly ILogger _logger;
    private bool _open;

    public MockPoleDisplayDevice(ILogger logger) => _logger = logger;

    public string DriverKey => Key;
    public bool IsOpen => _open;

    /// <summary>Son gosterilen kare (test icin).</summary>
    public PoleDisplayFrame? LastFrame { get; private set; }

    public Task OpenAsync(CancellationToken ct)
    {
        _open = true;
        _logger.LogInformation("[MOCK-GOSTERGE] acildi");
        return Task.CompletedTask;
    }

    public Task ShowAsync(PoleDisplayFrame frame, CancellationToken ct)
    {
        LastFrame = frame;
        // Each row is bracketed and joined, so rows "A" and "B" log as "[A] | [B]".
        _logger.LogInformation("[MOCK-GOSTERGE] {Rows} lamba={Indicator}",
            string.Join(" | ", frame.Rows.Select(r => $"[{r}]")), frame.Indicator);
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken ct)
    {
        LastFrame = null;
        _logger.LogInformation("[MOCK-GOSTERGE] temizlendi");
        return Task.CompletedTask;
    }

    public Task SendRawAsync(byte[] data, CancellationToken ct)
    {
        // Raw bytes are only logged as hex, never kept.
        _logger.LogInformation("[MOCK-GOSTERGE] ham: {Hex}", PoleDisplayEscapes.ToHex(data));
        return Task.CompletedTask;
    }

    public void Close()
    {
        _open = false;
    }

    /// <summary>
    /// Dispose only resets the flag, so repeated calls are harmless.
    /// </summary>
    public void Dispose() => Close();
}
