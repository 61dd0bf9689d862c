namespace Drabeno.LocalCore.Labels.SaleLabels;

/// <summary>Bekletilen satış fişi içeriği — ekran anlık görüntüsüne denk, minimal.</summary>
public sealed record ParkedSaleLabelContent(
    string? Code,
    string? CustomerName,
    int LineCount,
    long TotalMinor,
    DateTimeOffset ParkedAtLocal,
    string? TerminalName,
    decimal OffsetXMm = 0m,
    decimal OffsetYMm = 0m);
