using System.Text;
using Drabeno.DeviceSdk.Printing;
using Drabeno.Reporting.Export;

namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>
/// A printable line. Deliberately a plain domain object with no driver type in it.
/// </summary>
public sealed record ThermalLine(string Kind, string Text, string Align = "left", bool Bold = false, bool Large = false)
{
    /// <summary><c>rule</c> and <c>ruleDouble</c> ignore the other properties in <see cref="UnifiedThermalLayout.ToDocuments"/>.</summary>
    public static ThermalLine Rule(char c = '-') => new(c == '=' ? "ruleDouble" : "rule", string.Empty);
}

/// <summary>Everything the layout needs that is a property of the print, not of the report.</summary>
public sealed record UnifiedThermalContext(DateTimeOffset PrintedAtUtc, long PreviousPrintCount);

/// <summary>
/// Pure layout: report + context → width-aware printable lines. No I/O and no printer reference.
/// </summary>
public static class UnifiedThermalLayout
{
    public const int DefaultWidth = 48;

    /// <summary>
    /// Fixed width of the label column in Field. Labels are cut or padded to this width, so with ":
    /// " every value starts at column 12.
    /// </summary>
    private const int LabelWidth = 10;

    /// <summary>
    /// If fewer columns than this remain for row names beside the value columns, AppendTable
    /// switches to the stacked (transposed) layout.
    /// </summary>
    private const int MinNameWidth = 12;

    /// <summary>The copy is emitted as this many lines per chunk.</summary>
    public const int LinesPerChunk = 120;

    public static IReadOnlyList<ThermalLine> Build(
        UnifiedReport report, IReadOnlyCollection<string>? sectionIds, int width, UnifiedThermalContext context)
    {
        // Every width calculation below assumes at least 20 columns, whatever the caller asks for.
        width = Math.Max(20, width);
        // The resolved zone formats every local time on the receipt, including the print time in
        // the footer.
        var tz = ReportTime.Resolve(report.Header.Timezone);
        // A null filter keeps every section. Kept sections are printed by Number, not in their
        // stored order.
        var sections = report.Sections
            .Where(s => sectionIds == null || sectionIds.Contains(s.Id))
            .OrderBy(s => s.Number)
            .ToList();
        var header = report.Header;
        var lines = new List<ThermalLine>();

        // ── Receipt header: the brand line goes first and in the head size.
        foreach (var l in Wrap("WELLAVEL", Math.Max(LabelWidth, width / 2))) lines.Add(new(Kind: "text", l, Align: "center", Bold: true, Large: true));
        foreach (var l in Wrap("DETAYLI BİRLEŞİK İŞLETME RAPORU", width))
            lines.Add(new(Kind: "text", l, Align: "center", Bold: true));
        // Below 27 columns the banner drops its asterisks.
        foreach (var l in Wrap(width >= 27 ? "*** MALİ BELGE DEĞİLDİR ***" : "MALİ BELGE DEĞİLDİR", width))
            lines.Add(new(Kind: "text", l, Align: "center"));
        // The banner appears only on reprints and shows the ordinal of this print: with two
        // previous prints it reads 3.
        if (context.PreviousPrintCount > 0)
            foreach (var l in Wrap($"*** TEKRAR BASIM — {context.PreviousPrintCount + 1}. BASKI ***", width))
                lines.Add(new(Kind: "text", l, Align: "center", Bold: true));
        lines.Add(ThermalLine.Rule('='));
        Field(lines, "İşletme", header.BusinessName, width);
        Field(lines, "Şube", header.BranchName, width);
        Field(lines, "Kasa", header.ScopeTerminalName, width);
        if (header.CashierFilterName != null) Field(lines, "Kasiyer", header.CashierFilterName, width);
        if (header.ShiftLabel != null) Field(lines, "Vardiya", header.ShiftLabel, width);
        Field(lines, "Başlangıç", UnifiedReportFormat.LocalDateTime(header.FromUtc, tz), width);
        Field(lines, "Bitiş", UnifiedReportFormat.LocalDateTime(UnifiedReportFormat.InclusiveEnd(header.ToUtc), tz), width);
        Field(lines, "Oluşturma", UnifiedReportFormat.LocalDateTime(header.GeneratedAtUtc, tz), width);
        Field(lines, "Oluşturan", header.GeneratedByUserName, width);
        Field(lines, "Terminal", header.GeneratedOnTerminalName, width);
        Field(lines, "Referans", report.ReferenceNo, width);
        // Shows "Tümü (n)" when nothing was filtered out; otherwise kept/total followed by the
        // kept section numbers.
        Field(lines, "Bölümler",
            sections.Count == report.Sections.Count
                ? $"Tümü ({sections.Count})"
                : $"{sections.Count}/{report.Sections.Count}: {string.Join(", ", sections.Select(s => s.Number))}", width);
        lines.Add(ThermalLine.Rule('='));
        foreach (var l in Wrap("Tutarlar TL, KDV dahil", width)) lines.Add(new(Kind: "text", l, Align: "center"));
        lines.Add(ThermalLine.Rule('='));

        // ── Özet
        lines.Add(new(Kind: "text", "ÖZET", Bold: true));
        foreach (var kpi in report.Kpis)
        {
            // A forbidden status and a missing value print the same text. Count KPIs use count
            // formatting and all others use money formatting.
            var value = kpi.Status == "forbidden" ? "yetki yok" : kpi.Value is { } v
                ? (kpi.Kind == "count" ? UnifiedReportFormat.Count(v) : UnifiedReportFormat.Money(v))
                : "yetki yok";
            // Only the netSales KPI is bold.
            KeyValue(lines, kpi.Label, value, width, bold: kpi.Id == "netSales");
        }

        // ── Bölümler
        foreach (var section in sections)
        {
            lines.Add(ThermalLine.Rule('='));
            foreach (var l in Wrap($"{section.Number}. {section.Title}", width))
                lines.Add(new(Kind: "text", l, Bold: true));
            // A section whose status is not ok prints its message, or a fallback, instead of a
            // table.
            if (section.Status != "ok")
            {
                foreach (var l in Wrap(section.StatusMessage ?? "Kayıt yok.", width))
                    lines.Add(new(Kind: "text", l));
                continue;
            }
            AppendTable(lines, section, width);
        }

        // ── Footer
        lines.Add(ThermalLine.Rule('='));
        foreach (var l in Wrap("RAPOR SONU", width)) lines.Add(new(Kind: "text", l, Align: "center", Bold: true));
        foreach (var l in Wrap("Ref: " + report.ReferenceNo, width)) lines.Add(new(Kind: "text", l, Align: "center"));
        foreach (var l in Wrap("Basım: " + UnifiedReportFormat.LocalDateTime(context.PrintedAtUtc, tz), width))
            lines.Add(new(Kind: "text", l, Align: "center"));
        foreach (var l in Wrap("MALİ BELGE DEĞİLDİR", width)) lines.Add(new(Kind: "text", l, Align: "center"));
        foreach (var l in Wrap("Açıklamalar ekrandaki raporda yer alır.", width)) lines.Add(new(Kind: "text", l, Align: "center"));
        lines.Add(ThermalLine.Rule('-'));
        foreach (var l in Wrap("Örnek Yazılım 0500 000 00 00", width)) lines.Add(new(Kind: "text", l, Align: "center"));
        // Punctuation is replaced only after all widths are computed. Each replacement is one char
        // for one char, so the alignment holds. Rule lines have empty text and pass through
        // unchanged.
        return lines.Select(l => l with { Text = PrinterSafe(l.Text) }).ToList();
    }

    /// <summary>
    /// Replaces typographic punctuation (dashes, quotes, ellipsis, bullet) with ASCII equivalents the
    /// printer code pages can represent. The source report still carries its text untouched.
    /// </summary>
    internal static string PrinterSafe(string text)
    {
        // If no character is at or above 8192, the same string is returned and nothing is
        // allocated.
        if (text.All(c => c < 8192)) return text;
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
            sb.Append(c switch
            {
                '‐' or '‒' or '–' or '—' or '−' => '-',
                '‘' or '’' => '\'',
                '“' or '”' => '"',
                '…' => '.',
                '•' => '*',
                _ => c,
            });
        return sb.ToString();
    }

    /// <summary>
    /// When fewer than <c>MinNameWidth</c> columns are left beside the value columns, the row name is
    /// printed on its own line with the values beneath it; when even the values do not fit on one line,
    /// each value is printed as its own label/value line.
    /// </summary>
    internal static void AppendTable(List<ThermalLine> lines, UnifiedSection section, int width)
    {
        // Value columns are every column after the first whose kind is not text. The first column
        // always holds the row name.
        var dim = section.Columns
            .Select((c, i) => (c, i))
            .Where(x => x.i > 0 && x.c.Kind != "text")
            .Select(x => x.i)
            .ToList();
        // Text columns after the first are not laid out as columns. They are gathered into a
        // wrapped note line under each row.
        var text = section.Columns
            .Select((c, i) => (c, i))
            .Where(x => x.i > 0 && x.c.Kind == "text")
            .Select(x => x.i)
            .ToList();
        var formatted = section.Rows.Select(r => r.Cells.Select(UnifiedReportFormat.Cell).ToArray()).ToList();
        // Each value column is as wide as its longest formatted cell or its label, whichever is
        // longer.
        var widths = dim.ToDictionary(
            i => i,
            i => Math.Max(Sanitize(section.Columns[i].Label).Length,
                formatted.Select(r => i < r.Length ? r[i].Length : 0).DefaultIfEmpty(0).Max()));
        // One separator space is counted per value column. Widths 8 and 10 give 20, leaving 28
        // name columns at width 48. At width 24 only 4 remain, so the table is transposed; since
        // 20 − 1 = 19 fits in 24, the values still share one right-aligned line.
        var statsTotal = dim.Sum(i => widths[i] + 1);
        var nameWidth = width - statsTotal;
        var transposed = nameWidth < MinNameWidth;
        // This is true when even the values joined by single spaces exceed the width. Each value
        // is then printed as its own label/value line.
        var transposable = transposed && statsTotal - 1 > width;

        // A column header and a rule are printed only for tables with more than two columns.
        if (section.Columns.Count > 2)
        {
            var header = new StringBuilder();
            if (transposed)
            {
                lines.Add(new(Kind: "text", Fit(Sanitize(section.Columns[0].Label), width)));
                if (!transposable)
                {
                    header.Append(string.Join(' ', dim.Select(i =>
                        Sanitize(section.Columns[i].Label).PadLeft(widths[i]))));
                    lines.Add(new(Kind: "text", header.ToString(), Align: "right"));
                }
            }
            else
            {
                // The name label is cut and padded to nameWidth so the value labels sit exactly
                // over the row values.
                header.Append(Fit(Sanitize(section.Columns[0].Label), nameWidth).PadRight(nameWidth));
                foreach (var i in dim)
                    header.Append(' ').Append(Sanitize(section.Columns[i].Label).PadLeft(widths[i]));
                lines.Add(new(Kind: "text", header.ToString()));
            }
            lines.Add(ThermalLine.Rule());
        }

        for (var r = 0; r < section.Rows.Count; r++)
        {
            var row = section.Rows[r];
            var cells = formatted[r];
            // Sub rows are indented two spaces. The same prefix carries into their notes and their
            // transposed value labels.
            var prefix = row.Kind == "sub" ? "  " : string.Empty;
            var bold = row.Kind is "total" or "subtotal";
            // A total row gets a rule above it.
            if (row.Kind == "total") lines.Add(ThermalLine.Rule());
            var name = prefix + Sanitize(cells.Length > 0 ? cells[0] : string.Empty);
            // Left padding right-aligns each value within its column width.
            var stats = dim.Select(i => (i < cells.Length ? cells[i] : string.Empty).PadLeft(widths[i])).ToList();
            var hasValues = dim.Any(i => i < cells.Length && cells[i].Length > 0);
            if (transposed)
            {
                // In the transposed layout the name takes the full width, and continuation lines
                // hang two columns deeper.
                foreach (var l in Wrap(name, width, extraHang: 2))
                    lines.Add(new(Kind: "text", l, Bold: bold));
                if (hasValues && !transposable)
                    lines.Add(new(Kind: "text", string.Join(' ', stats), Align: "right", Bold: bold));
                else if (hasValues)
                    foreach (var i in dim.Where(i => i < cells.Length && cells[i].Length > 0))
                        KeyValue(lines, prefix + "  " + Sanitize(section.Columns[i].Label), cells[i], width, bold);
            }
            else
            {
                var wrapped = Wrap(name, nameWidth, extraHang: 2);
                // Values join only the first wrapped name line. TrimEnd removes the padding when a
                // row has no values or the line is a continuation.
                for (var i = 0; i < wrapped.Count; i++)
                    lines.Add(new(Kind: "text", (i == 0 & hasValues
                        ? wrapped[i].PadRight(nameWidth) + string.Concat(stats.Select(s => " " + s))
                        : wrapped[i]).TrimEnd(), Bold: bold));
            }
            // Empty note cells and cells that are just "—" are dropped. The remaining notes are
            // joined with " · ".
            var notes = text
                .Select(i => i < cells.Length ? Sanitize(cells[i]) : string.Empty)
                .Where(x => x.Length > 0 && x != "—").ToList();
            if (notes.Count > 0)
                foreach (var piece in Wrap(prefix + "  " + string.Join(" · ", notes), width))
                    lines.Add(new(Kind: "text", piece));
        }
    }

    internal static void Field(List<ThermalLine> lines, string label, string value, int width)
    {
        // A label longer than 10 characters is cut to 10; a shorter one is padded. The prefix is
        // always 12 characters long.
        var prefix = (label.Length > LabelWidth ? label[..LabelWidth] : label.PadRight(LabelWidth)) + ": ";
        // At width 48 the value wraps at 36 columns. The value area never drops below 8 columns,
        // even when the prefix nearly fills the width.
        var chunk = Math.Max(8, width - prefix.Length);
        var parts = Wrap(Sanitize(value), chunk);
        for (var i = 0; i < parts.Count; i++)
            lines.Add(new(Kind: "text", (i == 0 ? prefix : new string(' ', prefix.Length)) + parts[i]));
    }

    private static void KeyValue(List<ThermalLine> lines, string label, string value, int width, bool bold)
    {
        // Label and value share a line only if at least one space fits between them. The padding
        // then makes the line exactly width long: a 3-char label and an 8-char value at 48 get 37
        // spaces.
        if (label.Length + 1 + value.Length <= width)
        {
            lines.Add(new(Kind: "text", label + new string(' ', width - label.Length - value.Length) + value, Bold: bold));
            return;
        }
        // Otherwise the label wraps over its own lines and the value follows on a right-aligned
        // line.
        foreach (var l in Wrap(label, width)) lines.Add(new(Kind: "text", l, Bold: bold));
        lines.Add(new(Kind: "text", value, Align: "right", Bold: bold));
    }

    internal static System.Collections.Generic.IReadOnlyList<string> Wrap(
        string text, int width, int extraHang = 0)
    {
        // Leading indentation is kept on the first line; continuation lines hang by it plus extraHang.
        width = Math.Max(4, width);
        // Leading spaces count as indent, capped at half the width so the text always has room.
        var indent = Math.Min(text.Length - text.TrimStart(' ').Length, width / 2);
        var lines = ReceiptRenderer.WrapText(text.Trim(), width - indent);
        // If WrapText yields no lines, the result is a single line holding only the indent.
        if (lines.Count <= 1)
            return [new string(' ', indent) + (lines.Count == 0 ? string.Empty : lines[0])];

        // Everything after the first line is wrapped again at the hang width. With indent 2 and
        // extraHang 2, continuation lines start at column 4.
        var hang = Math.Min(indent + extraHang, width / 2);
        var body = ReceiptRenderer.WrapText(string.Join(' ', lines.Skip(1)), width - hang)
            .Select(l => new string(' ', hang) + l);
        return [new string(' ', indent) + lines[0], ..body];
    }

    /// <summary>
    /// Cuts the text without an ellipsis; a negative width yields an empty string.
    /// </summary>
    private static string Fit(string text, int width)
        => text.Length <= width ? text : text[..Math.Max(0, width)];

    internal static string Sanitize(string value)
    {
        // Control characters are not printer content; a tab would otherwise shift every column.
        var sb = new System.Text.StringBuilder(value.Length);
        // Each control character becomes one space, so lengths and column widths stay the same.
        foreach (var c in value)
            sb.Append(char.IsControl(c) ? ' ' : c);
        return sb.ToString();
    }

    /// <summary>
    /// Chunk the lines and add feed + cut, identically for every route; the feed length comes from the profile.
    /// </summary>
    public static IReadOnlyList<ReceiptDocument> ToDocuments(
        IReadOnlyList<ThermalLine> lines, ReceiptPrinterProfile profile, int linesPerChunk = LinesPerChunk)
    {
        var documents = new List<ReceiptDocument>();
        var pending = new List<ReceiptElement>();
        // With 250 lines and 120 per chunk this gives documents of 120 and 120, then 10 lines plus
        // feed and cut. When the count is an exact multiple, the last document holds only the feed
        // and cut. A chunk size of 1 or less puts each line in its own document.
        foreach (var line in lines)
        {
            pending.Add(ToElement(line));
            if (pending.Count < linesPerChunk) continue;
            documents.Add(new ReceiptDocument(pending));
            pending = [];
        }
        // The profile's feed count is clamped to 0–20. Only the last document ever feeds or cuts.
        pending.Add(new ReceiptElement.Feed(Math.Clamp(profile.FeedLinesBeforeCut, 0, 20)));
        if (profile.CutType != CutType.None) pending.Add(new ReceiptElement.CutMark(profile.CutType));
        documents.Add(new ReceiptDocument(pending));
        return documents;
    }

    /// <summary>
    /// Both rule kinds ignore Text, Align, Bold and Large. Large text uses size values of 2 instead
    /// of 1.
    /// </summary>
    private static ReceiptElement ToElement(ThermalLine line) => line.Kind switch
    {
        "rule" => new ReceiptElement.Rule('-'),
        "ruleDouble" => new ReceiptElement.Rule('='),
        _ => new ReceiptElement.TextLine(
            line.Text,
            line.Align switch { "center" => TextAlign.Center, "right" => TextAlign.Right, _ => TextAlign.Left },
            line.Bold,
            false,
            line.Large ? 2 : 1,
            line.Large ? 2 : 1),
    };
}
