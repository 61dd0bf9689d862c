using System;

namespace Drabeno.LocalCore.ProCari;

/// <summary>
/// 事實：一筆「銷售」或「補扣」已經定案的記錄。
///
/// 統計全部是從事實算出來的：<see cref="ProCariStatsWindow.Compute"/> 把進度帶
/// 與消費帶各自疊在事實清單上折一次。
/// </summary>
public sealed record ProCariFact(
    string Key,
    DateTimeOffset OccurredAt,
    long OrderDelta,
    long SpendDelta,
    long DiscountDelta,
    bool IsManual);

/// <summary>
/// 一組統計。
///
/// OrderCount 取自進度帶（ResetPolicy），Spend 取自消費帶（SpendPeriod），
/// 兩條是獨立的窗。Lifetime* 是會員起算以來的全部。
/// </summary>
public sealed record ProCariStats(
    long OrderCount,
    long Spend,
    long LifetimeOrderCount,
    long LifetimeSpend,
    long LifetimeDiscount,
    DateTimeOffset? LastOrderAt)
{
    /// <summary>
    /// This equals what Compute returns for an empty fact list: every total zero and no last order
    /// time.
    /// </summary>
    public static readonly ProCariStats Empty = new(0, 0, 0, 0, 0, null);
}
