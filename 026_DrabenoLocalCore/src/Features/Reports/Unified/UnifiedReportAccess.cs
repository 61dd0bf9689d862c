namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>
/// Birleşik raporun rol bazlı görünümü:
/// gider, online ve kârlılık bölümlerini yetkisiz kullanıcıdan saklar;
/// API aynı şekilde filtreler — yazdırma API'yi atlamamalı.
/// güvenlik reddi rapor dosyasında "Veri yok" diye yazmaz.
/// </summary>
public static class UnifiedReportAccess
{
    /// <summary>Bölüm → onu gören ana yetki (mevcut sözleşmelerle).</summary>
    public static readonly IReadOnlyDictionary<string, string> SectionPermissions =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["expenses"] = "gider.view",
            ["online"] = "online.report.view",
            ["profitability"] = "cost.view",
        };

    /// <summary>KPI → onu gören ana yetki.</summary>
    public static readonly IReadOnlyDictionary<string, string> KpiPermissions =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["totalExpense"] = "gider.view",
        };

    /// <summary>
    /// Raporu görünürlüğe göre filtreler (record <c>with</c>): yetkisiz bölüm
    /// kabuğa, yetkisiz satır dışarıda, yetkisiz KPI "forbidden" durumuna döner.
    /// </summary>
    public static UnifiedReport FilterFor(UnifiedReport report, Func<string, bool> has)
    {
        var sections = report.Sections.Select(s =>
            {
                // A listed section the caller lacks permission for becomes an empty shell.
                // Unlisted sections are never hidden whole; only their rows are checked.
                if (SectionPermissions.TryGetValue(s.Id, out var perm) && !has(perm))
                {
                    return ForbiddenSection(s.Number, s.Id, s.Title, s.Group, perm);
                }
                // When every row is visible, the original section is returned uncopied. A null row
                // Permission means everyone may see the row.
                if (!s.Rows.Any(r => r.Permission is not null && !has(r.Permission)))
                {
                    return s;
                }
                // Columns stay, and hidden rows are dropped without any placeholder.
                return s with { Rows = s.Rows.Where(r => r.Permission is null || has(r.Permission)).ToList() };
            })
            .ToList();
        var kpis = report.Kpis.Select(k =>
            {
                // A KPI missing from KpiPermissions always passes. A denied KPI keeps its Id but
                // loses its Value.
                if (!KpiPermissions.TryGetValue(k.Id, out var perm) || has(perm))
                {
                    return k;
                }
                return k with
                {
                    Status = "forbidden",
                    Value = null,
                    Definition = "Bu göstergeyi görme yetkiniz yok (" + perm + ").",
                };
            })
            .ToList();
        // The with expression copies every other report field unchanged.
        return report with { Sections = sections, Kpis = kpis };
    }

    /// <summary>Erişim reddini belirtir (kabuk; ne kolon ne satır).</summary>
    public static UnifiedSection ForbiddenSection(int number, string id, string title, string group, string permission) =>
        new(id, number, title, group, "forbidden",
            "Bu bölümü görme yetkiniz yok (" + permission + "). Veri hesaplanmadı ve rapora eklenmedi.",
            Array.Empty<UnifiedColumn>(), Array.Empty<UnifiedRow>(), Array.Empty<string>());
}
