/*
 * Turns a table export document into an in-memory PDF with three parts: a header holding the title
 * and meta fields, one block per section, and a footer with the generation time and "page x / y".
 * The page is A4, and it is rotated to landscape when any section has more than six columns. Each
 * section becomes a striped table whose column weights come from TableColumnWidths. Cells that
 * TableCellClassifier does not mark as text, date-time or empty are right-aligned. The finished
 * bytes are returned together with a name from ReportExportFileNaming and the PDF content type.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Drabeno.Reporting.Export;

/// <summary>
/// Renders a <see cref="TableExportDocument"/> to PDF with screen-like columns (QuestPDF, Community license).
/// </summary>
public sealed class QuestPdfTableExportRenderer : IReportTablePdfRenderer
{
	/// <summary>
	/// Runs once, before the class is first used, so the process-wide QuestPDF license is set
	/// before any document from this renderer is generated.
	/// </summary>
	static QuestPdfTableExportRenderer()
	{
		QuestPDF.Settings.License = LicenseType.Community;
	}

	/// <summary>
	/// The work is synchronous and a completed task is returned. Cancellation is checked on entry
	/// and again before each section.
	/// </summary>
	public Task<ReportExportFile> RenderAsync(TableExportDocument document, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();

		// Uses the document's own time zone, giving "label: dd.MM.yyyy HH:mm".
		var generatedLabel = $"{document.Labels.GeneratedAt}: {ReportTime.FormatDateTime(document.GeneratedAtUtc, document.TimeZone)}";

		// A single wide section turns every page to landscape: seven columns do, six do not.
		var landscape = document.Sections.Any(s => s.Columns.Count > 6);

		var quest = QuestPDF.Fluent.Document.Create(container =>
		{
			container.Page(page =>
			{
				page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4);
				page.Margin(28);
				page.DefaultTextStyle(x => x.FontFamily("Lato").FontSize(9).FontColor(Colors.Grey.Darken4));

				page.Header().Column(header =>
				{
					header.Item().Text(document.Title).FontSize(16).Bold().FontColor(Colors.Blue.Darken3);

					// With no meta fields the padded meta line is left out entirely.
					if (document.Meta.Count > 0)
					{
						header.Item().PaddingTop(4).Text(text =>
						{
							for (var i = 0; i < document.Meta.Count; i++)
							{
								var field = document.Meta[i];
								// The separator goes before every field except the first, so three
								// fields read "A: 1 · B: 2 · C: 3".
								if (i > 0)
								{
									text.Span("   ·   ").FontColor(Colors.Grey.Medium);
								}

								text.Span(field.Label + ": ").SemiBold().FontColor(Colors.Grey.Darken2);
								text.Span(field.Value).FontColor(Colors.Grey.Darken1);
							}
						});
					}

					header.Item().PaddingTop(6).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
				});

				page.Content().PaddingVertical(8).Column(column =>
				{
					column.Spacing(14);

					foreach (var section in document.Sections)
					{
						ct.ThrowIfCancellationRequested();

						column.Item().Element(sectionContainer => RenderSection(sectionContainer, section, document.Labels));
					}
				});

				page.Footer().Row(row =>
				{
					row.RelativeItem().Text(generatedLabel).FontSize(8).FontColor(Colors.Grey.Medium);
					row.RelativeItem().AlignRight().Text(text =>
					{
						text.DefaultTextStyle(x => x.FontSize(8).FontColor(Colors.Grey.Medium));
						text.Span(document.Labels.Page + " ");
						// QuestPDF fills in the page number and the total page count for each
						// page.
						text.CurrentPageNumber();
						text.Span(" / ");
						text.TotalPages();
					});
				});
			});
		});

		// ToArray copies the bytes out before the stream is disposed on return.
		using var stream = new MemoryStream();
		quest.GeneratePdf(stream);

		var fileName = ReportExportFileNaming.BuildTableReportFileName(
			document.Title,
			document.FromUtc,
			document.ToUtc,
			document.TimeZone,
			document.TerminalName,
			"pdf");

		return Task.FromResult(new ReportExportFile(stream.ToArray(), fileName, "application/pdf"));
	}

	/// <summary>
	/// Lays out one section: an optional heading, then either the no-records label or a table. The
	/// column count comes from the headers alone, with a minimum of one, so cells beyond it in
	/// longer rows are not rendered.
	/// </summary>
	private static void RenderSection(IContainer container, TableExportSection section, TableExportLabels labels)
	{
		// Enough columns to preserve intentional empty cells; short rows pad with "".
		var columnCount = Math.Max(1, section.Columns.Count);
		// The returned weights are indexed from 0 to columnCount - 1, so they must hold at least
		// that many entries.
		var weights = TableColumnWidths.Weights(section, columnCount, sampleRows: 200);

		container.Column(column =>
		{
			if (!string.IsNullOrEmpty(section.Heading))
			{
				column.Item().PaddingBottom(4).Text(section.Heading).FontSize(11).SemiBold().FontColor(Colors.Blue.Darken2);
			}

			// An empty section still shows its heading, but it gets no table and no column
			// headers.
			if (section.Rows.Count == 0)
			{
				column.Item().Text(labels.NoRecords).Italic().FontColor(Colors.Grey.Medium);
				return;
			}

			column.Item().Table(table =>
			{
				table.ColumnsDefinition(columns =>
				{
					for (var i = 0; i < columnCount; i++)
					{
						columns.RelativeColumn(weights[i]);
					}
				});

				table.Header(header =>
				{
					for (var i = 0; i < columnCount; i++)
					{
						// A section with no columns gets one column with an empty header.
						var cell = i < section.Columns.Count ? section.Columns[i] : string.Empty;
						header.Cell().Element(HeaderCell).Text(cell).SemiBold();
					}
				});

				for (var r = 0; r < section.Rows.Count; r++)
				{
					// Every second row (index 1, 3, …) gets the light grey background.
					var zebra = r % 2 == 1;
					var row = section.Rows[r];

					for (var c = 0; c < columnCount; c++)
					{
						var raw = c < row.Count ? row[c] : string.Empty;
						// Numeric kinds are right-aligned only; the cell still prints the raw
						// string unchanged.
						var numeric = TableCellClassifier.Classify(raw).Kind is not (TableCellKind.Text or TableCellKind.DateTime or TableCellKind.Empty);
						table.Cell().Element(cell => numeric ? BodyCell(cell, zebra).AlignRight() : BodyCell(cell, zebra)).Text(raw);
					}
				}
			});
		});
	}

	private static IContainer HeaderCell(IContainer container) =>
		container.Background(Colors.Grey.Lighten2)
			.BorderBottom(1)
			.BorderColor(Colors.Grey.Medium)
			.PaddingVertical(4)
			.PaddingHorizontal(5);

	/// <summary>
	/// This is the shared body style; only the background depends on the zebra flag.
	/// </summary>
	private static IContainer BodyCell(IContainer container, bool zebra) =>
		container.Background(zebra ? Colors.Grey.Lighten4 : Colors.White)
			.BorderBottom(1)
			.BorderColor(Colors.Grey.Lighten2)
			.PaddingVertical(3)
			.PaddingHorizontal(5);
}
