namespace Drabeno.DeviceSdk.Scale;

public sealed record ScaleError(
    ScaleErrorKind Kind,
    string Code,
    string UserMessage,
    string TechnicalDetail,
    bool IsRetryable
);

/// <summary>
/// Teraziye bağlanırken genel mesajı ver veya hata türüne göre daha açıklayıcı bir mesaj döndür.
/// </summary>
public static class ScaleConnectionMessages
{
    public const string Generic = "Teraziye ulasilamiyor. Baglantiyi ve terazi ayarlarini kontrol edin.";

    /// <summary>
    /// Only UnauthorizedAccessException gets a specific port-in-use message; every other exception
    /// gets Generic.
    /// </summary>
    public static string For(Exception ex)
    {
        if (ex is UnauthorizedAccessException)
        {
            return "Terazi portu baska bir program ya da cihaz (ör. musteri gostergesi) tarafindan kullaniliyor. Terazi Ayarlari'nda dogru portu secin.";
        }

        return Generic;
    }
}

/// <summary>
/// Construction goes only through Ok or Fail, so IsSuccess true means Error is null, and false
/// means Value is default.
/// </summary>
public sealed record ScaleResult<T>
{
    private ScaleResult(bool ok, T? value, ScaleError? error)
    {
        IsSuccess = ok;
        Value = value;
        Error = error;
    }

    public bool IsSuccess { get; }
    public T? Value { get; }
    public ScaleError? Error { get; }

    public static ScaleResult<T> Ok(T value) => new(true, value, null);
    public static ScaleResult<T> Fail(ScaleError error) => new(false, default, error);
}

public sealed record ScaleReading(decimal WeightKg, bool Stable, DateTimeOffset ReadAtUtc);

/// <summary>
/// A weighing scale driver. Calls return a ScaleResult instead of throwing for device errors.
/// </summary>
public interface IScaleDevice
{
    string DriverKey { get; }
    Task<ScaleResult<ScaleConnectionInfo>> TestConnectionAsync(CancellationToken ct);
    Task<ScaleResult<ScaleReading>> ReadWeightAsync(CancellationToken ct);
}

public enum ScaleErrorKind
{
    NotConfigured,
    NotConnected,
    Timeout,
    NoData,
    Unstable,
    Overload,
    Protocol,
    ReadFailed,
    /// <summary>
    /// The port is held by the host's own background reader.
    /// </summary>
    ManagedPortInUse,
    Offline = NotConnected,
    NoWeightData = NoData,
    UnstableReading = Unstable,
    BadFrame = Protocol
}

public enum ScaleProtocol
{
    GenericPolled,
    GenericContinuous,
    CasPolled,
    CasContinuous,
    SelesEnqAckDc1,
    SelesRegexContinuous,
    AclasContinuous,
    ModbusRtu,
    ModbusAscii,
    Generic = GenericPolled,
    Regex = SelesRegexContinuous
}
