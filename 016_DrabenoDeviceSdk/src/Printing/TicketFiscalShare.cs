namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// 票面上使用者自付一段的一筆發票歸戶。
/// </summary>
/// <param name="AmountMinor">自付段此筆發票金額，最小單位整數。</param>
/// <param name="Method">付款方式。</param>
/// <param name="FiscalReceiptNo">會計原始發票號碼。</param>
/// <param name="PaidAt">實際發生付款作業時間；未提供可為 null。</param>
public sealed record TicketFiscalShare(
    long AmountMinor,
    string Method,
    string FiscalReceiptNo,
    DateTimeOffset? PaidAt);
