namespace Drabeno.LocalCore.Features.Reports.Unified;

/// <summary>Yeniden baskı öncesi kullanıcıya gösterilecek önceki kayıt özeti.</summary>
public sealed record UnifiedPriorPrintedReport(
    string ReferenceNo,
    DateTimeOffset CreatedAtUtc,
    long PrintCount);

/// <summary>Birleşik rapor snapshot özeti — yalnız tip ve listeleme.</summary>
public sealed record UnifiedSnapshotInfo(
    string Id,
    string ReferenceNo,
    string UserId,
    string ContentHash,
    long PrintCount,
    DateTimeOffset? LastPrintedAtUtc,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    string? ScopeTerminalId);
