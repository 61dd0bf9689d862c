/*
 * Works out the wait before each announcement poll and the one log line, if any, each poll outcome
 * deserves. NextDelay reads the server hint or configured interval and the failure count that
 * RecordSuccess and RecordFailure maintain; those two return a NotificationPollLogDecision for the
 * caller to write. Time comes only from the injected TimeProvider and randomness from the injected
 * Random.
 */
namespace Drabeno.LocalCore.Notifications;

/// <summary>
/// 離線公告輪詢的節流與退避時程（純邏輯，可走假時鐘測試）。效果：正常時每
/// <c>effective</c> 輪詢一次；連續失敗時指數退避並各給 ±10%
/// 抖動，封頂 10 分鐘，<b>永不放棄</b>；恢復即歸零。伺服器 <c>nextPollSeconds</c> 是建議
/// 值，落在 [15s, 3600s]。
///
/// 必須 24/7 重試，但不得對外刷屏：完整 <c>catch</c> 只在
/// 「第一次失敗」記一行，電檯期間的失敗僅逢 30 分鐘記一行摘要（type+trim(message)，
/// 絕不帶 ex 本文），電檯恢復記一行。純計數與時間比較。
/// </summary>
public sealed class NotificationPollSchedule
{
    public const double JitterFraction = 0.1;
    public const int MessageMaxLength = 200;
    public const int DefaultIntervalSeconds = 60;
    public static readonly TimeSpan MinInterval = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan MaxInterval = TimeSpan.FromSeconds(3600);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan SummaryEvery = TimeSpan.FromMinutes(30);

    private readonly TimeSpan _configured;
    private readonly TimeProvider _clock;
    private readonly Random _random;

    /// <summary>
    /// Null means no server hint, so EffectiveInterval falls back to the configured value.
    /// </summary>
    private int? _serverHintSeconds;
    private int _failures;
    private long _outageStartTs;
    private long _lastSummaryTs;

    public NotificationPollSchedule(
        TimeSpan configuredInterval, TimeProvider clock, Random? random = null)
    {
        _configured = Clamp(configuredInterval);
        _clock = clock;
        _random = random ?? Random.Shared;
    }

    public static NotificationPollSchedule FromSeconds(
        int configuredSeconds, TimeProvider clock, Random? random = null)
        => new(
            TimeSpan.FromSeconds(Math.Clamp(
                configuredSeconds, (int)MinInterval.TotalSeconds, (int)MaxInterval.TotalSeconds)),
            clock,
            random);

    public TimeSpan ConfiguredInterval => _configured;

    /// <summary>目前生效間隔：伺服器 nextPollSeconds 有效就用它（夾限），否則設定值。</summary>
    public TimeSpan EffectiveInterval
        => _serverHintSeconds is { } hint ? Clamp(TimeSpan.FromSeconds(hint)) : _configured;

    public int ConsecutiveFailures => _failures;

    /// <summary>下次輪詢前要等多久。失敗時為間隔的 2^failures 倍（封頂十分鐘），各 ±10% 抖動。</summary>
    public TimeSpan NextDelay()
    {
        TimeSpan effective = EffectiveInterval;
        if (_failures <= 0)
            return effective;
        int shift = Math.Min(_failures, 16); // 先封頂指數，避免算術溢位
        // With 60s and three failures this is 480s; at four failures 960s is cut to 600s next.
        double exponentialSeconds = effective.TotalSeconds * Math.Pow(2, shift);
        double cappedSeconds = Math.Min(exponentialSeconds, MaxBackoff.TotalSeconds);
        // NextDouble lies in [0,1), so the factor is in [0.9, 1.1); applied after the cap, a
        // capped delay lands between 540s and 660s.
        double jitter = (_random.NextDouble() * 2 - 1) * JitterFraction; // ±10%
        return TimeSpan.FromSeconds(cappedSeconds * (1 + jitter));
    }

    /// <summary>一次輪詢成功。serverNextPollSeconds != null 就改用它為長期間隔；
    /// 若是從失敗恢復就回一行 Recovered（卡了幾次、經歷多久）。</summary>
    public NotificationPollLogDecision RecordSuccess(int? serverNextPollSeconds)
    {
        // Set even when null, so a response without a hint returns to the configured interval;
        // out-of-range hints are clamped only when read.
        _serverHintSeconds = serverNextPollSeconds;
        if (_failures == 0)
            return NotificationPollLogDecision.None;

        // Built before the reset so it still carries the failure count and outage length.
        var decision = new NotificationPollLogDecision(
            NotificationPollLogKind.Recovered, _failures, OutageMinutes(), null, null);
        _failures = 0;
        return decision;
    }

    /// <summary>一次輪詢失敗。第一次回 FirstFailure（一行）；電檯期間每 30 分鐘回 DownSummary。</summary>
    public NotificationPollLogDecision RecordFailure(Exception ex)
    {
        long now = _clock.GetTimestamp();
        _failures++;
        if (_failures == 1)
        {
            // Both marks start here, so no summary comes before 30 minutes.
            _outageStartTs = now;
            _lastSummaryTs = now;
            return new NotificationPollLogDecision(
                NotificationPollLogKind.FirstFailure, 1, 0, ex.GetType().Name, Trim(ex.Message));
        }

        // E.g. failures at minute 0, 20 and 31 give FirstFailure, None, then DownSummary with 31
        // minutes, restarting the 30-minute wait.
        if (_clock.GetElapsedTime(_lastSummaryTs, now) < SummaryEvery)
            return NotificationPollLogDecision.None;

        _lastSummaryTs = now;
        return new NotificationPollLogDecision(
            NotificationPollLogKind.DownSummary, _failures, OutageMinutes(),
            ex.GetType().Name, Trim(ex.Message));
    }

    /// <summary>
    /// Whole minutes since the outage began, rounded down and never negative.
    /// </summary>
    private int OutageMinutes()
        => Math.Max(0, (int)Math.Floor(_clock.GetElapsedTime(_outageStartTs).TotalMinutes));

    private static TimeSpan Clamp(TimeSpan value)
        => value < MinInterval ? MinInterval : value > MaxInterval ? MaxInterval : value;

    /// <summary>剝例外訊息：換行折成空白，超長才切。例外本文可能帶連線字串等。</summary>
    internal static string Trim(string? message)
    {
        if (string.IsNullOrEmpty(message))
            return "";
        // Any line-ending style becomes one space so the text stays on one log line; then at most
        // 200 characters are kept.
        string single = message.ReplaceLineEndings(" ");
        return single.Length <= MessageMaxLength ? single : single[..MessageMaxLength];
    }
}
