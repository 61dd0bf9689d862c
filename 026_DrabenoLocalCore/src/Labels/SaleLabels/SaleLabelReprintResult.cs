namespace Drabeno.LocalCore.Labels.SaleLabels;

/// <summary>Satış etiketi yeniden basım isteğinin sonucu.</summary>
public sealed record SaleLabelReprintResult(bool Ok, string? JobId, int LabelCount, string? Code, string? Message);
