/*
 * Immutable records carrying an account statement for export: two parties, a period, opening,
 * total and closing amounts in minor units, and the rows. Nothing here derives or checks the
 * totals against the rows, so whoever builds the document must keep them consistent.
 */
namespace Drabeno.Reporting.Export;

/// <summary>
/// Only Name is required; the other fields default to null when omitted.
/// </summary>
public sealed record CariStatementParty(
    string   Name,
    string?  Code     = null,
    string?  TaxInfo  = null,
    string?  Phone    = null,
    string?  Address  = null);

/// <summary>
/// BalanceMinor is stored per row rather than computed here; Cancelled defaults to false.
/// </summary>
public sealed record CariStatementRow(
    DateTimeOffset At,
    string         Description,
    long           BorcMinor,
    long           AlacakMinor,
    long           BalanceMinor,
    bool           Cancelled   = false);

/// <summary>
/// Cari ekstre (hesap özeti) veri belgesi. Açılış bakiyesini
/// (<c>OpeningMinor</c>), toplam borç (<c>TotalBorcMinor</c>) ve alacağı
/// (<c>TotalAlacakMinor</c>), kapanış bakiyesini (<c>ClosingMinor</c>) ve
/// satırları (<see cref="Rows"/>) taşır.
/// </summary>
public sealed record CariStatementDocument(
    CariStatementParty                  Business,
    string?                             BranchName,
    CariStatementParty                  Customer,
    string                              PeriodText,
    long                                OpeningMinor,
    long                                TotalBorcMinor,
    long                                TotalAlacakMinor,
    long                                ClosingMinor,
    IReadOnlyList<CariStatementRow>     Rows,
    int                                 OmittedRowCount,
    DateTimeOffset                      GeneratedAtUtc)
{
    /// <summary>
    /// Set outside the positional constructor, via an initializer or with; defaults to
    /// ReportTime.Istanbul.
    /// </summary>
    public TimeZoneInfo   TimeZone { get; init; } = ReportTime.Istanbul;
    /// <summary>
    /// Like TimeZone, this init property still takes part in the record's generated equality.
    /// </summary>
    public CariStatementLabels Labels { get; init; } = CariStatementLabels.Turkish;
}
