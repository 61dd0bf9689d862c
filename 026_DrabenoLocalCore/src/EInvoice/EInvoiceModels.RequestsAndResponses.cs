/*
 * Immutable records with no behavior of their own carry e-invoice settings changes, credentials,
 * connection-test results, channel availability and tax-number alias lookups.
 */
namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// Every parameter defaults to null, so a caller can leave out any setting it does not send.
/// </summary>
public sealed record EInvoiceSettingsUpdateRequest(
    bool? Enabled = null,
    string? PrefixEArsiv = null,
    string? PrefixEFatura = null,
    string? DefaultSendType = null);

public sealed record EInvoiceCredentialsRequest(string Username, string Password)
{
    /// <summary>
    /// This replaces the record's generated ToString, which would otherwise print Username and
    /// Password in plain text.
    /// </summary>
    public override string ToString() => "EInvoiceCredentialsRequest { *** }";
}

public sealed record EInvoiceTestResponse(
    bool Ok,
    string Code,
    string Message,
    EInvoiceFirm Firm,
    decimal? RemainingCredit,
    decimal? TotalCredit);

public sealed record EInvoiceChannelResponse(bool Available, string? Reason, string? Provider);

public sealed record EInvoiceAlias(string Alias, string? Title);

public sealed record EInvoiceLookupResponse(
    string TaxNumber,
    string? Kind,
    IReadOnlyList<EInvoiceAlias> Aliases,
    DateTimeOffset CachedAtUtc);
