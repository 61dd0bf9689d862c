namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>Doğrulama sırasında bulunan tek bir hata veya uyarı.</summary>
public sealed record SectorTemplateIssue(
    SectorTemplateIssueSeverity Severity,
    string Code,
    string Message,
    string? ItemType = null,
    string? ItemKey = null);

/// <summary>Doğrulama sonucu: Errors import'u reddeder, Warnings yalnız rapordur.</summary>
public sealed record SectorTemplateValidationResult(
    IReadOnlyList<SectorTemplateIssue> Errors,
    IReadOnlyList<SectorTemplateIssue> Warnings)
{
    /// <summary>
    /// Warnings never affect validity, so a result that has only warnings still counts as valid.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}
