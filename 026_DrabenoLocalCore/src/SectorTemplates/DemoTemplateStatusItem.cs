/*
 * Immutable records report demo data status: a loaded flag plus one entry per imported template,
 * with its import time kept as text.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.SectorTemplates;

public sealed record DemoTemplateStatusItem(
    string TemplateId,
    string DisplayName,
    int ProductCount,
    string ImportedAtUtc);

public sealed record DemoDataStatusResponse(
    bool Loaded,
    IReadOnlyList<DemoTemplateStatusItem> Templates);
