namespace Drabeno.DeviceSdk.Printing;

/// <summary>Rapor fişinin üst bloğu.</summary>
public sealed record ReportTicketHeader(
    string BusinessName,
    string BranchName,
    string TerminalName,
    string CashierName);

/// <summary>Rapor fişinin meta sütunları — "Tarih: / Kasiyer: / ..." çiftleri.</summary>
public sealed record ReportTicketMeta(string Label, string Value);
