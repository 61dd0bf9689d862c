/*
 * Computes one member's statistics for one plan from a list of facts, with no shared state.
 * Compute drops facts before membership start, asks ProgressionStart and SpendWindow for the two
 * independent window bounds, then folds each fact once: lifetime totals take every remaining fact,
 * progress takes facts on or after the progression start, and spend takes facts inside the spend
 * window. Both windows are clamped so they never open before the membership start. The calendar
 * helpers find local midnights in the given zone and turn them back into UTC instants.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drabeno.LocalCore.ProCari;

/// <summary>
/// 統計帶的計算：把事實折進各自的時間帶。
///
///   升等進度（OrderCount）  → 進度帶，依重置規則
///   消費（Spend）           → 消費帶，依 SpendPeriod
///   Lifetime*               → 會員起算以來的全部
///
/// 純函式、無 I/O——時區由呼叫端傳入。
/// </summary>
public static class ProCariStatsWindow
{
    // ================================================================
    // 對一張會員卡、一條方案，算一次
    // ================================================================
    public static ProCariStats Compute(
        ProCariRule rule,
        DateTimeOffset? membershipFrom,
        IReadOnlyList<ProCariFact> facts,
        DateTimeOffset now,
        TimeZoneInfo timeZone)
    {
        // Lifetime totals also start at the membership date; a null date keeps every fact.
        var scoped = membershipFrom is { } from
            ? facts.Where(f => f.OccurredAt >= from).ToList()
            : facts.ToList();

        // Inactivity resets are judged only on facts from the membership start onward.
        var progressionFrom = ProgressionStart(rule, membershipFrom, scoped, now, timeZone);
        var (spendFrom, spendUntil) = SpendWindow(rule, membershipFrom, now, timeZone);

        long progress = 0, spend = 0, orders = 0, settled = 0, discount = 0;
        DateTimeOffset? last = null;

        foreach (var f in scoped)
        {
            orders += f.OrderDelta;
            settled += f.SpendDelta;
            discount += f.DiscountDelta;

            // Takes the latest qualifying time rather than the last in list order, so fact order
            // does not matter; manual facts and non-positive order deltas never set it.
            if (!f.IsManual && f.OrderDelta > 0 && (last is null || f.OccurredAt > last))
                last = f.OccurredAt;

            // A null start counts every fact toward progress.
            if (progressionFrom is not { } pf || f.OccurredAt >= pf)
                progress += f.OrderDelta;

            // The spend window is half-open: a fact exactly at From counts, one exactly at Until
            // does not.
            if (spendFrom is { } sf && f.OccurredAt < sf) continue;
            if (spendUntil is { } su && f.OccurredAt >= su) continue;
            spend += f.SpendDelta;
        }

        // Each total is floored at zero, so large negative deltas can never produce a negative
        // count or amount.
        return new ProCariStats(
            Math.Max(0, progress),
            Math.Max(0, spend),
            Math.Max(0, orders),
            Math.Max(0, settled),
            Math.Max(0, discount),
            last);
    }

    // ================================================================
    // 升等進度帶的起點
    //   null 表示「不重置」——從會員加入起算到永遠
    // ================================================================
    public static DateTimeOffset? ProgressionStart(
        ProCariRule rule,
        DateTimeOffset? membershipFrom,
        IReadOnlyList<ProCariFact> facts,
        DateTimeOffset now,
        TimeZoneInfo timeZone)
    {
        // An unknown policy, FIXED_DATE without an anchor, or INACTIVITY_DAYS with a missing or
        // non-positive day count all yield null, which means no reset.
        DateTimeOffset? reset = rule.ResetPolicy switch
        {
            "MONTHLY" => StartOfMonth(now, timeZone),
            "YEARLY" => StartOfYear(now, timeZone),
            "FIXED_DATE" when rule.ResetAnchorAt is { } a
                => LastAnniversary(a, now, timeZone),
            "INACTIVITY_DAYS" when rule.ResetInactivityDays is { } days and > 0
                => InactivityStart(facts, days, now),
            _ => null,
        };

        // The later bound wins. A monthly reset on the 1st for a member who joined on the 10th
        // starts counting on the 10th.
        return Max(reset, membershipFrom);
    }

    // ================================================================
    // 消費帶
    // ================================================================
    public static (DateTimeOffset? From, DateTimeOffset? Until) SpendWindow(
        ProCariRule rule,
        DateTimeOffset? membershipFrom,
        DateTimeOffset now,
        TimeZoneInfo timeZone)
    {
        // ROLLING_30_DAYS subtracts 30 days of absolute time and ignores the zone; CUSTOM may
        // yield null, leaving the window open at the start.
        DateTimeOffset? a = rule.SpendPeriod switch
        {
            "CALENDAR_MONTH" => StartOfMonth(now, timeZone),
            "CALENDAR_YEAR" => StartOfYear(now, timeZone),
            "ROLLING_30_DAYS" => now.AddDays(-30),
            "CUSTOM" => rule.SpendPeriodFrom,
            _ => null,
        };

        // Only CUSTOM has an end bound; every other period stays open up to now and beyond.
        DateTimeOffset? b = rule.SpendPeriod == "CUSTOM"
            ? rule.SpendPeriodUntil
            : null;

        // 會員起算日之前的消費不計入
        return (Max(a, membershipFrom), b);
    }

    // ================================================================
    // 無異動 N 天 → 重置
    //
    // 只看非手動、有訂單的事實。最後一筆距今已超過 N 天 → 從現在起算；
    // 否則取最後一次相鄰兩筆間隔超過 N 天時，後一筆的時刻。
    // ================================================================
    public static DateTimeOffset? InactivityStart(
        IReadOnlyList<ProCariFact> facts,
        int days,
        DateTimeOffset now)
    {
        var gap = TimeSpan.FromDays(days);

        var txs = facts
            .Where(f => !f.IsManual && f.OrderDelta > 0)
            .Select(f => f.OccurredAt)
            .OrderBy(t => t)
            .ToList();

        // With no qualifying order there is nothing to reset from.
        if (txs.Count == 0) return null;

        // 現在已過時效 → 這一刻就該歸零
        if (now - txs[^1] > gap) return now;

        DateTimeOffset? boundary = null;
        // The last qualifying gap wins, and a gap of exactly N days does not count. With N = 10
        // and orders on days 1, 20 and 25, checked on day 30: day 1 to day 20 is a 19-day gap, so
        // the boundary is day 20; day 25 is only 5 days before now.
        for (var i = 1; i < txs.Count; i++)
            if (txs[i] - txs[i - 1] > gap) boundary = txs[i];

        return boundary;
    }

    // ================================================================
    // 日曆邊界
    // ================================================================
    // 以「現在」的當地時區取月初 00:00 的絕對時刻
    public static DateTimeOffset StartOfMonth(DateTimeOffset now, TimeZoneInfo timeZone)
    {
        // The calendar month must come from local time; in UTC, a moment near midnight can fall in
        // a different month.
        var local = TimeZoneInfo.ConvertTime(now, timeZone);
        return FromLocal(new DateTime(local.Year, local.Month, 1), timeZone);
    }

    public static DateTimeOffset StartOfYear(DateTimeOffset now, TimeZoneInfo timeZone)
    {
        var local = TimeZoneInfo.ConvertTime(now, timeZone);
        return FromLocal(new DateTime(local.Year, 1, 1), timeZone);
    }

    /// <summary>週年制 —— 取當年的週年日；若還沒到就退一年。</summary>
    public static DateTimeOffset? LastAnniversary(
        DateTimeOffset anchor,
        DateTimeOffset now,
        TimeZoneInfo timeZone)
    {
        var a = TimeZoneInfo.ConvertTime(anchor, timeZone);

        // The day is clamped to the month's length, so an anchor on 29 February becomes the 28th
        // in non-leap years.
        DateTime Candidate(int y) => new(y, a.Month,
            Math.Min(a.Day, DateTime.DaysInMonth(y, a.Month)));

        var n = TimeZoneInfo.ConvertTime(now, timeZone);

        // 錨日本身之前不算「本次週年」，也不回到錨日之前
        if (n.DateTime < a.Date) return null;

        var candidate = Candidate(n.Year);
        // Both values are local wall-clock times. If this year's anniversary is still ahead, the
        // previous year's applies.
        if (candidate > n.DateTime)
            candidate = Candidate(n.Year - 1);
        // In the anchor's own year, the previous-year candidate falls before the anchor, so the
        // start is clamped to the anchor date.
        if (candidate < a.Date)
            candidate = a.Date;

        return FromLocal(candidate, timeZone);
    }

    private static DateTimeOffset FromLocal(DateTime localMidnight, TimeZoneInfo tz)
    {
        // With the kind set to Unspecified, GetUtcOffset reads the value as wall-clock time in the
        // zone.
        var local = DateTime.SpecifyKind(localMidnight, DateTimeKind.Unspecified);
        var offset = tz.GetUtcOffset(local);
        return new DateTimeOffset(local, offset).ToUniversalTime();
    }

    /// <summary>
    /// Null means unbounded here, so a missing side yields the other value unchanged.
    /// </summary>
    private static DateTimeOffset? Max(DateTimeOffset? a, DateTimeOffset? b)
        => a is null ? b : b is null ? a : a > b ? a : b;
}
