using Drabeno.DeviceSdk.Scale;

namespace Drabeno.LocalCore.Scale;

/// <summary>
/// CAS — seri port oturumu için "oturum-sessiz" zaman aşımı durumu.
/// Oturumda hiç çerçeve gelmeden eşik süresi dolarsa bir hata üretir: pencerede
/// reddedilmiş satır varsa badLines fabrikası, yoksa noData fabrikası kullanılır.
/// Eşik = max(readTimeoutMs, MinimumThresholdMs) — okuma penceresi kısa olsa bile
/// alttan sınırlı tutulur.
/// </summary>
public sealed class CasSessionSilenceTracker
{
    /// <summary>
    /// Eşiğin alt sınırı (ms). Kısa tutmak, gerçek cihaz konuşurken yanlış
    /// oturum-sessiz hatası üretme riskine dönüşürdü.
    /// </summary>
    public const int MinimumThresholdMs = 2000;

    private readonly int _thresholdMs;
    private readonly Func<ScaleError> _noData;
    private readonly Func<int, ScaleError> _badLines;
    private DateTimeOffset _windowStart;
    private bool _anyFrame;
    private int _rejectedLines;

    /// <summary>
    /// The error factories run only inside Check, never at construction.
    /// </summary>
    public CasSessionSilenceTracker(
        int readTimeoutMs,
        DateTimeOffset sessionStart,
        Func<ScaleError> noData,
        Func<int, ScaleError> badLines)
    {
        // For example, readTimeoutMs 500 gives a 2000 ms threshold, and 5000 stays 5000.
        _thresholdMs = Math.Max(readTimeoutMs, MinimumThresholdMs);
        _windowStart = sessionStart;
        _noData = noData;
        _badLines = badLines;
    }

    /// <summary>Geçerli çerçeve geldiğinde çağrılır; bundan sonra oturum-sessiz
    /// hatası üretilmez.</summary>
    public void OnFrame() => _anyFrame = true;

    /// <summary>Sınıflandırıcının kabul etmediği satır geldiğinde çağrılır;
    /// sayılır ve hata seçiminde ayırt edilir.</summary>
    public void OnRejectedLine() => _rejectedLines++;

    /// <summary>Yoklama: çerçeve geldiyse veya eşik dolmadıysa null döner.
    /// Aksi halde pencere başlangıcı now'a atlanır, reddedilmiş satır sayacı
    /// sıfırlanır ve ilgili hata döndürülür.</summary>
    public ScaleError? Check(DateTimeOffset now)
    {
        // _anyFrame is never reset, so after the first frame Check always returns null. Without
        // frames, polling every 100 ms with a 2000 ms threshold yields errors near 2000, 4000 and
        // so on.
        if (_anyFrame || (now - _windowStart).TotalMilliseconds < _thresholdMs)
            return null;
        // The window restarts here, so the next error needs another full threshold of silence.
        _windowStart = now;
        var error = _rejectedLines > 0 ? _badLines(_rejectedLines) : _noData();
        // The counter is reset, so each badLines count covers only the lines in the window just
        // reported.
        _rejectedLines = 0;
        return error;
    }
}
