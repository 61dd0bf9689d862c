namespace Drabeno.Reporting.Export;

/// <summary>Shared auto-fit sizing for tabular reports.
/// Weights are clamped to [4, 40] characters and computed from the longest of (column header,
/// the sampled rows' cell text).</summary>
public static class TableColumnWidths
{
    /// <summary>
    /// Returns one weight per requested column; columns beyond the header list are sized from row
    /// text alone, and rows shorter than columnCount simply skip the missing cells.
    /// </summary>
    public static int[] Weights(TableExportSection section, int columnCount, int sampleRows = 200)
    {
        var weights = new int[columnCount];
        for (var i = 0; i < columnCount; i++)
        {
            var max = i < section.Columns.Count ? section.Columns[i].Length : 0;
            foreach (var row in section.Rows.Take(sampleRows))
            {
                if (i < row.Count)
                {
                    var txt = row[i];
                    if (txt is not null && txt.Length > max) max = txt.Length;
                }
            }
            // An all-empty column still gets 4; a 100-character cell yields 40.
            weights[i] = Math.Clamp(max, 4, 40);
        }
        return weights;
    }
}
