namespace Drabeno.LocalCore.Online;

/// <summary>
/// One order line of a provider settlement. Amounts integer minor (fils).
/// </summary>
public sealed record SettlementLineInput(
    string ProviderOrderId,
    long GrossMinor,
    long CommissionMinor,
    long NetMinor,
    string Note);

/// <summary>
/// A settlement header (一次導入) in the picker.
/// </summary>
public sealed class SettlementHeaderRow
{
    public string Id { get; set; } = string.Empty;
    public string ProviderCode { get; set; } = string.Empty;
    /// <summary>
    /// Period bounds are nullable strings, so a header can exist without a period.
    /// </summary>
    public string? PeriodStart { get; set; }
    public string? PeriodEnd { get; set; }
    /// <summary>Provider-declared totals (minor). ExpectedNet is the
    /// statement's own claim.</summary>
    public long GrossMinor { get; set; }
    public long CommissionMinor { get; set; }
    public long ExpectedNetMinor { get; set; }
    /// <summary>
    /// Defaults to MANUAL when a row doesn't set a source.
    /// </summary>
    public string Source { get; set; } = "MANUAL";
}

/// <summary>
/// One candidate settlement period: a date range for a provider.
/// Drives the period picker.
/// </summary>
public sealed class SettlementPeriodRow
{
    /// <summary>
    /// Either bound may be null, so a period can be open-ended or undated.
    /// </summary>
    public string? PeriodStart { get; set; }
    public string? PeriodEnd { get; set; }
    public string ProviderCode { get; set; } = string.Empty;
}

/// <summary>
/// One-sided facts joined per provider order id.
/// </summary>
public sealed class ReconRow
{
    /// <summary>
    /// Key that pairs settlement lines with sales; rows are joined on it, so its exact text decides
    /// which lines meet.
    /// </summary>
    public string ProviderOrderId { get; set; } = string.Empty;
    /// <summary>Gross/net from the settlement line (0 when absent).</summary>
    public long SettlementGross { get; set; }
    /// <summary>
    /// Zero is ambiguous here: it marks an absent settlement line but also fits a real zero-net
    /// line.
    /// </summary>
    public long SettlementNet { get; set; }
    /// <summary>Drabeno's own amounts (0 when no sale found).</summary>
    public long SaleGross { get; set; }
    /// <summary>1 when a sale with this provider_order_id exists.</summary>
    public long OrderExists { get; set; }
}

/// <summary>
/// One reconciled line: what the statement says vs what Drabeno has.
/// </summary>
public sealed record ReconLine(string ProviderOrderId, long SettlementGross, long SaleGross, string Status);

/// <summary>
/// A reconciliation verdict: per-line status plus the count breakdown
/// the settlements page renders.
/// </summary>
public sealed record ReconciliationResult(
    int Matched,
    int Mismatched,
    int MissingInDrabeno,
    int MissingInSettlement,
    IReadOnlyList<ReconLine> Lines);
