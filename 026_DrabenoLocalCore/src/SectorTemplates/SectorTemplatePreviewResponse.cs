/*
 * Defines the shapes for previewing and importing a sector template: a preview that splits
 * categories, products and shortcuts into create and skip lists beside image, conflict and
 * validation lists, and an import request whose two mode strings are checked against fixed
 * constants.
 */
namespace Drabeno.LocalCore.SectorTemplates;

public sealed record SectorTemplateImageItem(
    string Key,
    string File);

public sealed record SectorTemplatePreviewResponse(
    string TemplateId,
    string TemplateVersion,
    IReadOnlyList<SectorTemplatePreviewItem> CategoriesToCreate,
    IReadOnlyList<SectorTemplatePreviewItem> CategoriesToSkip,
    IReadOnlyList<SectorTemplatePreviewItem> ProductsToCreate,
    IReadOnlyList<SectorTemplatePreviewItem> ProductsToSkip,
    IReadOnlyList<SectorTemplateConflictItem> PossibleConflicts,
    IReadOnlyList<SectorTemplatePreviewItem> ShortcutsToCreate,
    IReadOnlyList<SectorTemplateImageItem> ImagesToCopy,
    IReadOnlyList<SectorTemplateImageItem> MissingImages,
    IReadOnlyList<string> ValidationWarnings,
    IReadOnlyList<string> ValidationErrors,
    bool RecommendedForCurrentIndustry,
    bool IndustryMismatchWarning);

public static class SectorTemplateDuplicateMode
{
    public const string SkipExisting = "SKIP_EXISTING";
    public const string FailOnConflict = "FAIL_ON_CONFLICT";

    public static bool IsValid(string? value)
    {
        // String equality here is ordinal and case-sensitive, so null, an empty string or
        // "skip_existing" all return false.
        return value == SkipExisting || value == FailOnConflict;
    }
}

public static class SectorTemplateMissingImageMode
{
    public const string ContinueWithoutImage = "CONTINUE_WITHOUT_IMAGE";
    public const string Stop = "STOP";

    public static bool IsValid(string? value)
    {
        // Same exact-match rule as the duplicate mode check.
        return value == ContinueWithoutImage || value == Stop;
    }
}

/// <summary>
/// Every parameter has a default, so a request built with no arguments enables all four steps,
/// skips existing duplicates and continues when images are missing.
/// </summary>
public sealed record SectorTemplateImportRequest(
    bool CreateCategories = true,
    bool CreateProducts = true,
    bool CreateShortcuts = true,
    bool CopyImages = true,
    IReadOnlyList<string>? SelectedProductKeys = null,
    string DuplicateMode = SectorTemplateDuplicateMode.SkipExisting,
    string MissingImageMode = SectorTemplateMissingImageMode.ContinueWithoutImage);
