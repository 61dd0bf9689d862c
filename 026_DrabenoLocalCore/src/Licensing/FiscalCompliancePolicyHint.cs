namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Per-country compliance policy hint: policy version and content hash.
/// </summary>
public sealed record FiscalCompliancePolicyHint(
    string CountryCode,
    int PolicyVersion,
    string? ContentHash,
    bool NoticeEnabled = false);
