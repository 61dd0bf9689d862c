using System.Threading;
using Serilog.Core;
using Serilog.Events;

namespace Drabeno.LocalCore.Diagnostics.LogUpload;

/// <summary>
/// Uygulamanın herhangi bir yerinde yazılan ERROR/FATAL loglarının son anını tutan hata imi;
/// çağrı noktalarını değiştirmeden Serilog sink'i üzerinden beslenir.
/// </summary>
public sealed class LogUploadErrorSignal
{
    /// <summary>
    /// Holds UTC ticks, with 0 meaning no error seen yet. Interlocked keeps the 64-bit value from
    /// being read half-written.
    /// </summary>
    private long _lastErrorTicks;

    /// <summary>
    /// The last writer wins. A late call with an older timestamp overwrites a newer one.
    /// </summary>
    public void Raise(DateTimeOffset at)
        => Interlocked.Exchange(ref _lastErrorTicks, at.UtcTicks);

    /// <summary>Son gözlemlenen uygulama ERROR/FATAL logunun anı; hiç yoksa null.</summary>
    public DateTimeOffset? LastErrorAtUtc
    {
        get
        {
            long ticks = Interlocked.Read(ref _lastErrorTicks);
            return ticks == 0 ? null : new DateTimeOffset(ticks, TimeSpan.Zero);
        }
    }

    /// <summary>Süreç-çapı tek örnek.</summary>
    public static LogUploadErrorSignal Instance { get; } = new();
}

/// <summary>LogUploadErrorSignal besleyen Serilog sink'i.</summary>
public sealed class LogUploadErrorSink(LogUploadErrorSignal signal) : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        // Fatal ranks above Error, so both raise the signal.
        if (logEvent.Level >= LogEventLevel.Error) signal.Raise(logEvent.Timestamp);
    }
}
