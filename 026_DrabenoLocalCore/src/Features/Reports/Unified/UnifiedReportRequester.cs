namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>
/// Talebin kimliği: görünürlük ve raporun "kim aldı"
/// damgası. <c>Has</c> bir callback: rapor, kullanıcı/cihaz detayını
/// bilmeden içeriğini görünürlüğe göre filtreler.
/// </summary>
public sealed record UnifiedReportRequester(string? UserName, Func<string, bool> Has, string? ShiftLabel);
