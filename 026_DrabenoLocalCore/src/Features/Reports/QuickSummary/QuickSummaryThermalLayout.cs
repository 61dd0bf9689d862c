/*
 * Builds the printable line list for a quick-summary report on a thermal printer of a given
 * character width. Fixed banner lines, the header's metadata fields and a note line come first.
 * Then each section follows in ascending Number order, and a closing disclaimer and footer end the
 * list. Every line's text goes through PrinterSafe at the end, so callers receive printer-ready
 * text.
 */
using Drabeno.LocalCore.Features.Reports.Unified;

namespace Drabeno.LocalCore.Features.Reports.QuickSummary;

public static class QuickSummaryThermalLayout
{
    public const string Title = "HIZLI ÖZET";

    public static IReadOnlyList<ThermalLine> Build(QuickSummaryContent content, int width)
    {
        // Widths below 20 are raised to 20, so a zero or negative width still yields a 20-column
        // layout.
        width = Math.Max(20, width);
        var h = content.Header;
        var tz = Drabeno.Reporting.Export.ReportTime.Resolve(h.Timezone);
        var lines = new List<ThermalLine>();
        // The large bold banner wraps at half the width but never under 10 columns; at width 32 it
        // wraps at 16.
        foreach (var l in UnifiedThermalLayout.Wrap("MAYDAYPOS", Math.Max(10, width / 2))) lines.Add(new ThermalLine("text", l, "center", Bold: true, Large: true));
        foreach (var l in UnifiedThermalLayout.Wrap(Title, width)) lines.Add(new ThermalLine("text", l, "center", Bold: true));
        // The starred form of the notice is used only from width 27 upward; narrower slips get the
        // plain form.
        foreach (var l in UnifiedThermalLayout.Wrap(width >= 27 ? "*** MALİ BELGE DEĞİLDİR ***" : "MALİ BELGE DEĞİLDİR", width)) lines.Add(new ThermalLine("text", l, "center"));
        lines.Add(ThermalLine.Rule());
        UnifiedThermalLayout.Field(lines, "İşletme", h.BusinessName, width);
        UnifiedThermalLayout.Field(lines, "Şube", h.BranchName, width);
        UnifiedThermalLayout.Field(lines, "Kasa", h.ScopeTerminalName, width);
        if (h.CashierFilterName != null) UnifiedThermalLayout.Field(lines, "Kasiyer", h.CashierFilterName, width);
        UnifiedThermalLayout.Field(lines, "Başlangıç", UnifiedReportFormat.LocalDateTime(h.FromUtc, tz), width);
        // The end is shown through InclusiveEnd rather than as the raw ToUtc value.
        UnifiedThermalLayout.Field(lines, "Bitiş", UnifiedReportFormat.LocalDateTime(UnifiedReportFormat.InclusiveEnd(h.ToUtc), tz), width);
        UnifiedThermalLayout.Field(lines, "Oluşturma", UnifiedReportFormat.LocalDateTime(h.GeneratedAtUtc, tz), width);
        UnifiedThermalLayout.Field(lines, "Oluşturan", h.GeneratedByUserName, width);
        lines.Add(ThermalLine.Rule());
        foreach (var l in UnifiedThermalLayout.Wrap("Tutarlar TL, KDV dahil", width)) lines.Add(new ThermalLine("text", l, "center"));

        foreach (var section in content.Sections.OrderBy(s => s.Number))
        {
            lines.Add(ThermalLine.Rule());
            foreach (var l in UnifiedThermalLayout.Wrap(section.Title, width)) lines.Add(new ThermalLine("text", l, Bold: true));
            // Any status other than "ok" prints the status message, or the fallback text when it
            // is null, and skips AppendTable.
            if (section.Status != "ok")
            {
                foreach (var l in UnifiedThermalLayout.Wrap(section.StatusMessage ?? "Kayıt yok.", width)) lines.Add(new ThermalLine("text", l));
                continue;
            }

            UnifiedThermalLayout.AppendTable(lines, section, width);
        }
        lines.Add(ThermalLine.Rule());
        foreach (var l in UnifiedThermalLayout.Wrap("MALİ BELGE DEĞİLDİR", width)) lines.Add(new ThermalLine("text", l, "center"));
        lines.Add(ThermalLine.Rule('-'));
        foreach (var l in UnifiedThermalLayout.Wrap("Kuzey Soft 0500 000 00 00", width)) lines.Add(new ThermalLine("text", l, "center"));

        // The `with` copy changes only Text, so alignment, bold and size flags are kept.
        return lines.Select(l => l with { Text = UnifiedThermalLayout.PrinterSafe(l.Text) }).ToList();
    }
}
