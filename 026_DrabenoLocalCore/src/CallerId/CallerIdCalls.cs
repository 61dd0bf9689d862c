/*
 * Defines string codes for where a caller-ID event came from and which POS an order came from. It
 * also defines contracts to locate, start, await and stop an external sidecar process.
 */
namespace Drabeno.LocalCore.CallerId;

public static class CallerIdSources
{
    public const string Android = "android";
    public const string LandlineUsb = "landline_usb";
    public const string Test = "test";
}

/// <summary>Hangi POS'tan çıktı — iki ayrı sipariş kaynağı.</summary>
public static class CallerOrderSources
{
    public const string Restaurant = "restaurant";
    public const string Retail = "retail";
}

public interface ICidshowSidecarLauncher
{
    bool IsSupported { get; }
    string? LocateExecutable();
    ICidshowSidecarProcess Start(CidshowSidecarStartInfo info);
}

public interface ICidshowSidecarProcess : IDisposable
{
    int Id { get; }
    Task<int> WaitForExitAsync(CancellationToken ct);
    Task StopAsync();
}
