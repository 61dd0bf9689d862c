using System.Text;
using Drabeno.DeviceSdk.Scale;

namespace Drabeno.Drivers.Scale.SelesWtp;

/// <summary>
/// Arka plan okuyucusunun Seles WTP "sürekli çıktı (regex)" oturumu: gelen baytları varsayılan
/// desenle (CR LF satır sonu, 1. grup ST/US, 2. grup ağırlık) satır satır ayrıştırır; her sonuç
/// <see cref="Evaluate"/> ile bir terazi okumasına çevrilir. Desene uymayan satırlar atlanır.
/// </summary>
public sealed class SelesContinuousReadSession : IDisposable
{
    private const string DefaultPattern = @"^(ST|US),GS:\s*([-+]?\s*\d+\.\d+)kg";
    private const int DefaultMaxLineBufferBytes = 4096;

    private static readonly System.Text.RegularExpressions.Regex Pattern =
        new(DefaultPattern, System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private readonly SelesLineBuffer _lines = new(ScaleLineEnding.CrLf, DefaultMaxLineBufferBytes);

    /// <summary>Oturumun ürettiği tek olay: ayrıştırılmış bir satır, tampon taşması ya da zaman aşımı.</summary>
    public readonly record struct Frame(string? RawLine, SelesParseResult? Parsed, ScaleError? Error);

    public IReadOnlyList<Frame> Feed(ReadOnlySpan<byte> chunk)
    {
        var lines = _lines.Feed(Encoding.ASCII.GetString(chunk));
        if (_lines.Overflowed)
            return [new Frame(null, null, SelesWtpScaleDevice.BufferOverflow())];

        var frames = new List<Frame>(lines.Count);
        foreach (var line in lines)
        {
            var parsed = SelesRegexFrameParser.Parse(line, Pattern, 2, 1, "ST");
            if (parsed.Success)
                frames.Add(new Frame(line, parsed, null));
        }

        return frames;
    }

    /// <summary>Okuma süresi içinde veri gelmediğinde çağrılır.</summary>
    public IReadOnlyList<Frame> NotifyTimeout() => [new Frame(null, null, SelesWtpScaleDevice.Timeout())];

    public static ScaleResult<ScaleReading> Evaluate(Frame frame)
    {
        if (frame.Error is not null)
            return ScaleResult<ScaleReading>.Fail(frame.Error);

        var weight = frame.Parsed!.Weight!.Value;
        var capacity = SelesWeightPolicy.CheckCapacity(weight, capacityKg: null);
        if (!capacity.Accepted)
            return ScaleResult<ScaleReading>.Fail(new ScaleError(
                ScaleErrorKind.ReadFailed, capacity.ErrorCode!, capacity.ErrorMessage!, $"raw='{frame.RawLine}'", IsRetryable: true));

        // The moving weight is published too, flagged unstable, so checkout can show it settling.
        return ScaleResult<ScaleReading>.Ok(new ScaleReading(
            weight, Stable: frame.Parsed.DeviceReportedStable == true, ReadAtUtc: DateTimeOffset.UtcNow));
    }

    public void Dispose() => _lines.Clear();
}
