using Drabeno.LocalCore.Features.Reports.Models;

namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>
/// Birleşik rapor sonucu: başlık bilgisi, üst KPI'lar, bölümler, uyarılar ve
/// içerik hash'i.
/// </summary>
public sealed record UnifiedReport(
    string ReferenceNo,
    string SchemaVersion,
    UnifiedReportHeader Header,
    IReadOnlyList<UnifiedKpi> Kpis,
    IReadOnlyList<UnifiedSection> Sections,
    IReadOnlyList<ReportWarning> Warnings,
    string ContentHash);
