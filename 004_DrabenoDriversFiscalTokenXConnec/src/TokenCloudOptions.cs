/*
 * Holds the connection settings for a cloud fiscal token service as an immutable record. Static
 * helpers check a terminal id and split a QR payload into client id, secret and terminal id.
 * MissingConfiguration checks the base URLs, the credentials and the terminal id in that order,
 * and returns the first failing setting's label, or null when all pass.
 */
using System;
using System.Linq;

namespace Drabeno.Drivers.Fiscal.TokenXConnect;

/// <summary>Service validation: 0.25 compatible, service only. No embedded test token.</summary>
public sealed record TokenCloudOptions(
    string AuthBaseUrl, string BasketBaseUrl, string ClientId, string ClientSecret,
    string TerminalId, bool IsTestEnvironment, string ApplicationResource,
    int TimeoutSeconds, TimeSpan PollInterval, string? JournalPath, TimeSpan UnconfirmedPostGrace)
{
    /// <summary>Default interval between result polls.</summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(2);
    /// <summary>How long a basket may take to reach the device.</summary>
    public static readonly TimeSpan DefaultUnconfirmedPostGrace = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A terminal id must be 6 to 24 ASCII letters or digits. For example "TERM01" passes, while
    /// "TERM-01" and "T1" fail.
    /// </summary>
    public static bool IsValidTerminalId(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.Length is >= 6 and <= 24 && value.All(char.IsAsciiLetterOrDigit);

    public static (string ClientId, string ClientSecret, string TerminalId)? ParseQr(string? qr)
    {
        if (string.IsNullOrWhiteSpace(qr)) return null;
        // The payload "cid_sec_TERM01" yields ("cid", "sec", "TERM01"). Any extra underscore in a
        // part gives more than three pieces, so the payload is rejected.
        var parts = qr.Trim().Split('_');
        if (parts.Length != 3 || parts.Any(string.IsNullOrWhiteSpace) || !IsValidTerminalId(parts[2]))
            return null;
        return (parts[0], parts[1], parts[2]);
    }

    public string? MissingConfiguration()
    {
        if (!IsHttpUrl(AuthBaseUrl)) return "Fiscal:Token:Cloud:AuthBaseUrl";
        if (!IsHttpUrl(BasketBaseUrl)) return "Fiscal:Token:Cloud:BasketBaseUrl";
        if (string.IsNullOrWhiteSpace(ClientId)) return "Fiscal:Token:Cloud:ClientId";
        if (string.IsNullOrWhiteSpace(ClientSecret)) return "Fiscal:Token:Cloud:ClientSecret";
        // Unlike the checks above, this one returns a plain label rather than a configuration key.
        if (!IsValidTerminalId(TerminalId)) return "terminal numarası";
        return null;
    }

    /// <summary>
    /// HTTPS is accepted for any host, but plain HTTP is accepted only for a loopback host such as
    /// localhost.
    /// </summary>
    private static bool IsHttpUrl(string? v) =>
        Uri.TryCreate(v, UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));
}
