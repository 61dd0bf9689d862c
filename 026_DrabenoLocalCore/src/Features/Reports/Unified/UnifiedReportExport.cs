/*
 * Turns a UnifiedReport into a TableExportDocument with a fixed title. It builds header meta
 * fields from the report header, then a summary section of KPIs. After that come the report
 * sections: filtered, ordered by number, and rendered cell by cell through UnifiedReportFormat.
 * Time labels use the header's timezone, and that same zone is set on the returned document.
 */
using Drabeno.Reporting.Export;

namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>
/// Birleşik raporun tablolu dışa aktarım belgesi. Alt-başlık satırları etikette
/// girintilenerek hiyerarşi görünür kalır.
/// </summary>
public static class UnifiedReportExport
{
    public static TableExportDocument ToTableDocument(
        UnifiedReport report,
        IReadOnlyCollection<string>? sectionIds)
    {
        var header = report.Header;
        // The zone is resolved once and is used for the labels below and for the document. The end
        // label goes through InclusiveEnd, so a ToUtc of 10:00:00 prints as 09:59.
        var zone = ReportTime.Resolve(header.Timezone);

        // Üst bilgi etiketleri (yerel saat).
        var meta = new List<TableExportMetaField>
        {
            new("Referans", report.ReferenceNo),
            new("İşletme", header.BusinessName),
            new("Şube", header.BranchName),
            new("Kasa", header.ScopeTerminalName),
            new("Başlangıç", UnifiedReportFormat.LocalDateTime(header.FromUtc, zone)),
            new("Bitiş", UnifiedReportFormat.LocalDateTime(UnifiedReportFormat.InclusiveEnd(header.ToUtc), zone)),
            new("Oluşturan", $"{header.GeneratedByUserName} · {header.GeneratedOnTerminalName}"),
            new("Not", "MALİ BELGE DEĞİLDİR. Tutarlar TL, KDV dahil."),
        };
        // Optional filters are added only when set, so an unset filter adds no meta field.
        if (header.CashierFilterName is not null)
            meta.Add(new TableExportMetaField("Kasiyer", header.CashierFilterName));
        if (header.ShiftLabel is not null)
            meta.Add(new TableExportMetaField("Vardiya", header.ShiftLabel));

        // The KPI summary always comes first. A null Value prints "yetki yok", Kind "count" uses
        // Count, and any other kind is shown as money, so 12345 becomes "123,45".
        var sections = new List<TableExportSection>
        {
            new(
                "ÖZET",
                new[] { "Gösterge", "Değer" },
                report.Kpis.Select(k => (IReadOnlyList<string>)new[]
                {
                    k.Label,
                    k.Value is null ? "yetki yok" :
                    k.Kind == "count" ? UnifiedReportFormat.Count(k.Value.Value) : UnifiedReportFormat.Money(k.Value.Value),
                }).ToList()),
        };

        // A null sectionIds keeps every section; otherwise only the listed Ids are kept. Output is
        // sorted by Number whatever the source order.
        foreach (var section in report.Sections
            .Where(s => sectionIds is null || sectionIds.Contains(s.Id))
            .OrderBy(s => s.Number))
        {
            var columns = section.Columns.Select(c => c.Label).ToList();
            // A section without columns still gets one "Durum" header for its message and note
            // rows.
            if (columns.Count == 0) columns.Add("Durum");

            var rows = new List<IReadOnlyList<string>>();
            // Any status other than "ok" replaces all rows with one message cell, which defaults
            // to "Kayıt yok.".
            if (section.Status != "ok")
            {
                rows.Add(new[] { section.StatusMessage ?? "Kayıt yok." });
            }
            else
            {
                foreach (var row in section.Rows)
                {
                    var cells = row.Cells.Select(UnifiedReportFormat.Cell).ToList();
                    // Alt-başlık satırları etikette girintilenir (derinlik görünür,
                    // satır gerçek etiketle kalır).
                    if (cells.Count > 0 && row.Kind == "sub")
                        cells[0] = "    " + cells[0];
                    rows.Add(cells);
                }
            }
            // Notes are appended even when the status is not "ok".
            foreach (var note in section.Notes)
                rows.Add(new[] { "Not: " + note });

            sections.Add(new TableExportSection($"{section.Number}. {section.Title}", columns, rows));
        }

        // The raw UTC bounds are passed without the inclusive-end shift; only the meta label is
        // adjusted.
        return new TableExportDocument(
            "Detaylı Birleşik İşletme Raporu",
            meta,
            sections,
            header.GeneratedAtUtc,
            header.FromUtc,
            header.ToUtc,
            header.ScopeTerminalName)
        {
            TimeZone = zone,
        };
    }
}
