/*
 * Holds the limits and switches for report queries and exports, and builds them from the "Reports"
 * configuration section, using built-in defaults for any key that is absent.
 */
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Features.Reports;

public sealed record ReportsOptions
{
    public int QueryTimeoutSeconds { get; init; } = 30;
    public int MaxRangeDays { get; init; } = 92;
    public int MaxDetailRows { get; init; } = 5000;
    public int TopProductCount { get; init; } = 20;
    public bool PdfRendererAvailable { get; init; } = true;
    public int MaxExportRows { get; init; } = 20000;
    public int MaxConcurrentExports { get; init; } = 2;
    public int ExportTimeoutSeconds { get; init; } = 60;
    public string? TemporaryDirectory { get; init; }

    /// <summary>
    /// The fallback values here repeat the property initializers, so change both together, or
    /// options built in code will differ from options read from configuration.
    /// </summary>
    public static ReportsOptions FromConfiguration(IConfiguration configuration)
    {
        // A missing section still returns an empty section, so every GetValue call below falls
        // back to its default.
        var section = configuration.GetSection("Reports");
        return new ReportsOptions
        {
            QueryTimeoutSeconds = section.GetValue("QueryTimeoutSeconds", 30),
            MaxRangeDays = section.GetValue("MaxRangeDays", 92),
            MaxDetailRows = section.GetValue("MaxDetailRows", 5000),
            TopProductCount = section.GetValue("TopProductCount", 20),
            PdfRendererAvailable = section.GetValue("PdfRendererAvailable", true),
            MaxExportRows = section.GetValue("MaxExportRows", 20000),
            MaxConcurrentExports = section.GetValue("MaxConcurrentExports", 2),
            ExportTimeoutSeconds = section.GetValue("ExportTimeoutSeconds", 60),
            TemporaryDirectory = section.GetValue<string?>("TemporaryDirectory", null)
        };
    }
}
