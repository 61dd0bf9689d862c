/*
 * Immutable records carry sector template removal tallies per entity kind, with warnings, plus
 * preview entries keyed by name.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.SectorTemplates;

public sealed record SectorTemplateRemoveResponse(
    string TemplateId,
    int ProductsDeleted,
    int ProductsDeactivated,
    int ShortcutsDeleted,
    int CategoriesDeleted,
    int CategoriesKept,
    int ImagesDeleted,
    IReadOnlyList<string> Warnings);

public sealed record SectorTemplatePreviewItem(string Key, string Name);

/// <summary>
/// A conflict entry adds a reason string to a preview entry's key and name.
/// </summary>
public sealed record SectorTemplateConflictItem(string Key, string Name, string Reason);
