namespace Drabeno.DeviceSdk.Fiscal;

/// <summary>
/// One rejection returned by a fiscal provider, captured for diagnostics.
/// </summary>
public sealed record FiscalRejectSample(
    string Provider,
    string Endpoint,
    string Code,
    string? Title,
    string? Description,
    string? ResponseBody,
    string? RequestBody,
    string? SerialNumber);

/// <summary>
/// Receives provider rejections; implementations must not throw into the driver.
/// </summary>
public interface IFiscalRejectSink
{
    void CaptureReject(FiscalRejectSample sample);
}

public sealed class NullFiscalRejectSink : IFiscalRejectSink
{
    public static readonly NullFiscalRejectSink Instance = new();

    public void CaptureReject(FiscalRejectSample sample)
    {
    }
}
