namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// POS 一次事後折扣／補款明細項。
/// </summary>
/// <param name="Type"><c>Discount</c> / <c>Surcharge</c> / <c>Complimentary</c>。</param>
/// <param name="AmountMinor">調整幅度金額，最小單位整數；是否為扣減以 <see cref="IsDeduction"/> 為準。</param>
public sealed record TicketAdjustment(
    string Type,
    long AmountMinor)
{
    /// <summary>
    /// 為扣減型（<see cref="Type"/> 為 <c>Discount</c> 或 <c>Complimentary</c>）。
    /// </summary>
    public bool IsDeduction => Type is "Discount" or "Complimentary";
}
