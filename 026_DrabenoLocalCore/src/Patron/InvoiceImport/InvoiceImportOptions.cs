/*
 * Builds the feature's settings from the "InvoiceImport" configuration section and takes each
 * missing key from Disabled, so an install with no section gets the feature switched off. Upload
 * size and staging lifetime are clamped, while the remaining numbers are used as configured.
 */
using Microsoft.Extensions.Configuration;

namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>
/// Faturadan Stok Girişi hattı kuruluma kapıdır (varsayılan kapalı). appsettings
/// "InvoiceImport" bölümü; ortam override'ı InvoiceImport__... Enabled false iken config dışındaki uçlar 404.
/// </summary>
public sealed record InvoiceImportOptions(
    bool Enabled,
    bool PdfLlmEnabled,
    bool PhotoVisionEnabled,
    long MaxUploadBytes,
    int StagingTtlMinutes,
    string BaseUrl,
    string Model,
    string VisionModel,
    int TimeoutSeconds,
    double Temperature,
    int NumCtx)
{
    public const string SectionName = "InvoiceImport";

    /// <summary>
    /// Disabled serves both as the off state and as the source of every default, and all three of
    /// its switches are false.
    /// </summary>
    public static InvoiceImportOptions Disabled { get; } =
        new(Enabled: false, PdfLlmEnabled: false, PhotoVisionEnabled: false,
            MaxUploadBytes: 10_000_000, StagingTtlMinutes: 30,
            BaseUrl: "http://127.0.0.1:11434", Model: "qwen3:8b", VisionModel: "qwen2.5vl:7b",
            TimeoutSeconds: 120, Temperature: 0.1, NumCtx: 8192);

    public static InvoiceImportOptions FromConfiguration(IConfiguration configuration)
    {
        var section = configuration.GetSection(SectionName);
        var defaults = Disabled;
        // Clamping keeps values in range: a MaxUploadBytes of 100 becomes 1024 and one of
        // 80_000_000 becomes 50_000_000, while a StagingTtlMinutes of 0 becomes 1 and one of 600
        // becomes 240. String keys read through the indexer fall back to the default only when the
        // key is absent.
        return new InvoiceImportOptions(
            Enabled: section.GetValue("Enabled", defaults.Enabled),
            PdfLlmEnabled: section.GetValue("PdfLlmEnabled", defaults.PdfLlmEnabled),
            PhotoVisionEnabled: section.GetValue("PhotoVisionEnabled", defaults.PhotoVisionEnabled),
            MaxUploadBytes: Math.Clamp(section.GetValue("MaxUploadBytes", defaults.MaxUploadBytes), 1024L, 50_000_000L),
            StagingTtlMinutes: Math.Clamp(section.GetValue("StagingTtlMinutes", defaults.StagingTtlMinutes), 1, 240),
            BaseUrl: section["BaseUrl"] ?? defaults.BaseUrl,
            Model: section["Model"] ?? defaults.Model,
            VisionModel: section["VisionModel"] ?? defaults.VisionModel,
            TimeoutSeconds: section.GetValue("TimeoutSeconds", defaults.TimeoutSeconds),
            Temperature: section.GetValue("Temperature", defaults.Temperature),
            NumCtx: section.GetValue("NumCtx", defaults.NumCtx));
    }
}
