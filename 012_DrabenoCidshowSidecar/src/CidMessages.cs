using System.Threading.Channels;

namespace Drabeno.CidshowSidecar;

/// <summary>A call as the source read it from the device; ReceivedAtUtc is when the sidecar got it.</summary>
public sealed record CallMessage(
    string? DeviceSerial, string? Line, string? PhoneNumber, string? DeviceDateTime, string? Other,
    DateTimeOffset ReceivedAtUtc);

/// <summary>One signal packet: device model and serial, the four line levels.</summary>
public sealed record SignalMessage(
    string? DeviceModel, string? DeviceSerial, int S1, int S2, int S3, int S4, DateTimeOffset ReceivedAtUtc);

/// <summary>The two queues a source writes into and the host reads from.</summary>
public sealed class CidChannels
{
    public Channel<CallMessage> Calls { get; } = Channel.CreateUnbounded<CallMessage>();

    /// <summary>Signals come every few milliseconds; only the newest ones matter.</summary>
    public Channel<SignalMessage> Signals { get; } = Channel.CreateBounded<SignalMessage>(
        new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest });
}

/// <summary>The source's native module could not be loaded (exit code 2).</summary>
public sealed class CidLoadException(string message) : Exception(message);

public static class PhoneMask
{
    /// <summary>Keeps only the last four characters: "05321234567" → "*******4567".</summary>
    public static string Mask(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return "-";
        var p = phone.Trim();
        return p.Length <= 4 ? new string('*', p.Length) : new string('*', p.Length - 4) + p[^4..];
    }
}
