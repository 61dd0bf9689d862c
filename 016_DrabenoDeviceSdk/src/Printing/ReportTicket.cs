using System.Text;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Device-side mirror of the home <c>IReportTicketDataProvider</c>: a report's personalized
/// portion (header block + optional titled meta + ruled section tables + generated-at
/// footer) pre-rendered for THIS paper WIDTH but protocol-agnostic — plans serialize the
/// elements to ESC/POS or Star. Inputs are plain strings/numbers; text is sanitized on the
/// renderer (padded/wrapped, control chars scrubbed) so every row fits one printed line.
/// When <see cref="Sections"/> is empty the render falls back to the legacy header-block +
/// generated-at layout — preserving the pre-template report ticket.
/// </summary>
public sealed record ReportTicketSection(
    string Heading,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows);

/// <summary>
/// Localized fixed labels the renderer prints around provider data. The handler picks a set
/// from data <c>labels</c> (home) with <c>lang</c> fallback — Turkish default.
/// </summary>
public sealed record ReportTicketLabels(
    string PrintedAt,
    string NoRecords,
    string Cashier)
{
    public static readonly ReportTicketLabels Turkish = new(
        PrintedAt: "Yazdırma",
        NoRecords: "(kayıt yok)",
        Cashier: "Kasiyer");
}

public sealed record ReportTicketData(
    string Title,
    ReportTicketHeader Header,
    DateTimeOffset GeneratedAtLocal,
    IReadOnlyList<ReportTicketMeta> Meta,
    IReadOnlyList<ReportTicketSection> Sections,
    ReportTicketLabels? Labels = null);

public static class ReportTicketRenderer
{
    /// <summary>
    /// Lays out a report ticket for a profile: optional 2dw business-name header
    /// (wrapped across as many lines as it needs), branch/terminal line, '=' rule, bold centered
    /// report title, optional '-'-ruled meta lines, then each section as a '-' rule, bold
    /// "Heading" + rows (2-column sections render as key/right-aligned-
    /// value, buy-list style), an '-' rule and a centered
    /// "Printed <date>" footer (home's GeneratedAt moment, pre-formatted). When
    /// <paramref name="data"/>.Sections is empty the body collapses to the legacy layout
    /// (header block + generated-at footer) so plain report tickets are unchanged.
    /// </summary>
    public static ReceiptDocument Render(ReportTicketData data, ReceiptPrinterProfile profile)
    {
        var width = ReceiptLayoutMetrics.WrapWidth(profile);
        // A null Labels falls back to the Turkish set, so callers that send no labels get Turkish
        // text.
        var labels = data.Labels ?? ReportTicketLabels.Turkish;
        var elements = new List<ReceiptElement>();
        var header = data.Header;
        if (!string.IsNullOrWhiteSpace(header.BusinessName))
        {
            // The business name prints at double width, so each character takes two cells and the
            // wrap width is halved, with a floor of 10. For example, a 48-column profile wraps the
            // name at 24.
            var businessWrapWidth = Math.Max(10, width / 2);
            foreach (var line in ReceiptRenderer.WrapText(Sanitize(header.BusinessName), businessWrapWidth))
            {
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, Bold: true, Underline: false, WidthMultiplier: 2, HeightMultiplier: 2));
            }
        }

        var subtitleParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(header.BranchName)) subtitleParts.Add(Sanitize(header.BranchName));
        if (!string.IsNullOrWhiteSpace(header.TerminalName)) subtitleParts.Add(Sanitize(header.TerminalName));
        if (subtitleParts.Count > 0)
        {
            foreach (var line in ReceiptRenderer.WrapText(string.Join(" · ", subtitleParts), width))
            {
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, Bold: false, Underline: false, WidthMultiplier: 1, HeightMultiplier: 1));
            }
        }

        elements.Add(new ReceiptElement.Rule('='));
        foreach (var line in ReceiptRenderer.WrapText(Sanitize(data.Title), width))
        {
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, Bold: true, Underline: false, WidthMultiplier: 1, HeightMultiplier: 1));
        }

        if (data.Meta.Count > 0)
        {
            elements.Add(new ReceiptElement.Rule('-'));
            foreach (var meta in data.Meta)
            {
                AppendField(elements, meta.Label, meta.Value, width);
            }
        }

        // The cashier line comes after the meta block and needs no rule of its own. AppendField
        // skips it when the value is blank.
        if (!string.IsNullOrWhiteSpace(header.CashierName))
        {
            AppendField(elements, labels.Cashier, header.CashierName, width);
        }

        foreach (var section in data.Sections)
        {
            elements.Add(new ReceiptElement.Rule('-'));
            if (!string.IsNullOrWhiteSpace(section.Heading))
            {
                foreach (var line in ReceiptRenderer.WrapText(Sanitize(section.Heading), width))
                {
                    elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, Bold: true, Underline: false, WidthMultiplier: 1, HeightMultiplier: 1));
                }
            }

            var columnCount = section.Columns.Count;
            foreach (var row in section.Rows)
            {
                // The key/right-aligned value layout applies only when both the section and the
                // row have exactly two cells. Any other row prints its first cell bold, then each
                // remaining cell as an indented "column value" pair.
                if (columnCount == 2 && row.Count == 2)
                {
                    AppendKeyValue(elements, Sanitize(row[0]), Sanitize(row[1]), width);
                    continue;
                }

                if (row.Count > 0)
                {
                    foreach (var line in ReceiptRenderer.WrapText(Sanitize(row[0]), width))
                    {
                        elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, Bold: true, Underline: false, WidthMultiplier: 1, HeightMultiplier: 1));
                    }
                }

                for (int column = 1; column < row.Count; column++)
                {
                    // A row with more cells than the section has column names labels the extra
                    // cells "#1", "#2" and so on instead of indexing past the Columns list.
                    string columnName = column < columnCount ? Sanitize(section.Columns[column]) : $"#{column}";
                    AppendKeyValue(elements, "  " + columnName, Sanitize(row[column]), width);
                }
            }

            // An empty section still prints its heading, followed by the NoRecords label, so the
            // reader sees that no rows exist rather than a bare heading.
            if (section.Rows.Count == 0)
            {
                elements.Add(new ReceiptElement.TextLine(
                    Sanitize(labels.NoRecords),
                    TextAlign.Center,
                    Bold: false,
                    Underline: false,
                    WidthMultiplier: 1,
                    HeightMultiplier: 1));
            }
        }

        elements.Add(new ReceiptElement.Rule('-'));
        // Only the label is sanitized here. The date text comes from ReceiptTime.
        var printedAtLine = Sanitize(labels.PrintedAt) + ": " + ReceiptTime.DateTime(data.GeneratedAtLocal);
        foreach (var line in ReceiptRenderer.WrapText(printedAtLine, width))
        {
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, Bold: false, Underline: false, WidthMultiplier: 1, HeightMultiplier: 1));
        }

        ReceiptBranding.Append(elements, width);

        // The feed count is clamped to 0..20, so a bad profile value cannot produce a negative
        // feed or waste a long stretch of paper.
        elements.Add(new ReceiptElement.Feed(Math.Clamp(profile.FeedLinesBeforeCut, 0, 20)));
        if (profile.CutType != CutType.None)
        {
            elements.Add(new ReceiptElement.CutMark(profile.CutType));
        }

        return new ReceiptDocument(elements);
    }

    private static void AppendField(List<ReceiptElement> elements, string label, string value, int width)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        foreach (var line in ReceiptRenderer.WrapText(Sanitize(label) + ": " + Sanitize(value), width))
        {
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, Bold: false, Underline: false, WidthMultiplier: 1, HeightMultiplier: 1));
        }
    }

    // Buy-list convention: label left-most, the second column value right-aligned on the
    // same line. An over-wide pair wraps, the value right-aligned under the label.
    private static void AppendKeyValue(List<ReceiptElement> elements, string left, string right, int width)
    {
        // The pair fits on one line when at least one space can separate the two parts. For
        // example, at width 32 a 20-character left and an 11-character right fit with a gap of 1,
        // while a 12-character right wraps under the label.
        if (left.Length + 1 + right.Length <= width)
        {
            int gap = width - left.Length - right.Length;
            elements.Add(new ReceiptElement.TextLine(
                left + new string(' ', Math.Max(1, gap)) + right,
                TextAlign.Left,
                Bold: false,
                Underline: false,
                WidthMultiplier: 1,
                HeightMultiplier: 1));
            return;
        }

        elements.Add(new ReceiptElement.TextLine(left, TextAlign.Left, Bold: false, Underline: false, WidthMultiplier: 1, HeightMultiplier: 1));
        foreach (var line in ReceiptRenderer.WrapText(right, width))
        {
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Right, Bold: false, Underline: false, WidthMultiplier: 1, HeightMultiplier: 1));
        }
    }

    // ESC bytes must never enter printer data; keep tabs/newlines (WrapText already
    // splits explicit lines) and turn other control characters into spaces.
    private static string Sanitize(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            sb.Append(char.IsControl(c) && c != '\n' && c != '\t' ? ' ' : c);
        }

        // Trim also strips leading and trailing tabs and newlines, so a value made only of
        // whitespace ends up empty.
        return sb.ToString().Trim();
    }
}
