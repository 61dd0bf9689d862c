/*
 * Two immutable records carry sector template import results: one summarizing a single run with
 * int counts, one describing a stored history entry.
 */
namespace Drabeno.LocalCore.SectorTemplates;

/// <summary>
/// Each entity kind has a created and a skipped count.
/// </summary>
public sealed record SectorTemplateImportResponse(
    string ApplicationId,
    string Status,
    int CategoriesCreated,
    int CategoriesSkipped,
    int ProductsCreated,
    int ProductsSkipped,
    int ShortcutsCreated,
    int ShortcutsSkipped,
    int ImagesCopied,
    int WarningsCount,
    int ErrorsCount);

/// <summary>
/// Counts are long rather than int; CompletedAt and ErrorMessage may be null.
/// </summary>
public sealed record SectorTemplateImportHistoryItem(
    string ApplicationId,
    string TemplateId,
    string TemplateVersion,
    string Status,
    string StartedAt,
    string? CompletedAt,
    long CategoriesCreated,
    long CategoriesSkipped,
    long ProductsCreated,
    long ProductsSkipped,
    long ShortcutsCreated,
    long ShortcutsSkipped,
    long ImagesCopied,
    long WarningsCount,
    long ErrorsCount,
    string? ErrorMessage);
