using System.Linq;
using System.Text.RegularExpressions;

namespace Drabeno.RongtaSyncAgent;

/// <summary>Rongta'nın <c>status.txt</c>'inin yorumu (bkz. <see cref="BilkurStatusParser"/>).</summary>
public enum BilkurSendStatus
{
    /// <summary>Net bir sonuç görülmedi.</summary>
    Unknown,

    /// <summary>Teraziye gönderildi (<c>{ip} IP Numaralı Teraziye
    /// {n} Adet Ürün Yüklendi.</c>).</summary>
    Sent,

    /// <summary>Terazi ile iletişim kurulamadı (UDP response timeout).</summary>
    Unreachable,
}

/// <summary>Gönderim sonucu (durum + ürün sayısı + IP + ham metin).</summary>
public sealed record BilkurSendOutcome(
    BilkurSendStatus Status,
    int? ItemCount,
    string? ScaleIp,
    string? RawText)
{
    public static readonly BilkurSendOutcome None = new(BilkurSendStatus.Unknown, null, null, null);
}

/// <summary>
/// Rongta <c>status.txt</c> içeriğini sınıflar. Tanınan satırlar:
/// <c>{ip} IP Numaralı Teraziye {n} Adet Ürün Yüklendi.</c> ve
/// <c>{ip} IP Numaralı Terazi ile iletişim kurulamadı</c>.
/// Beklenen IP verildiyse yalnız o IP'ye ait satırlar sayılır; aksi halde
/// <see cref="BilkurSendStatus.Unknown"/> döner.
/// </summary>
public static class BilkurStatusParser
{
    private const string Ip = @"(?<ip>\d{1,3}(?:\.\d{1,3}){3})";
    private const RegexOptions Opts = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;

    // "... IP Numaralı Teraziye 10 Adet Ürün Yüklendi."
    private static readonly Regex SentRx = new(
        @"(?<ip>\d{1,3}(?:\.\d{1,3}){3})\s+IP\s+Numaral[ıi]\s+Teraziye\b(?:.*?(?<n>\d+)\s+Adet)?.*?\b(?:Y[üu]klendi|G[öo]nderildi)",
        Opts);

    // "... IP Numaralı Terazi ile iletişim kurulamadı"
    private static readonly Regex UnreachableRx = new(
        Ip + @"\s+IP\s+Numaral[ıi]\s+Terazi\s+ile\s+ileti[şs]im\s+kurulamad[ıi]",
        Opts);

    public static BilkurSendOutcome Classify(string? text, string? scaleIp)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return BilkurSendOutcome.None;
        }

        // Unreachable is checked first, so a text containing both kinds of line is classed as
        // Unreachable.
        var unreachable = UnreachableRx.Matches(text).FirstOrDefault(m => IpMatches(m.Groups["ip"].Value, scaleIp)) ?? Match.Empty;
        // With an expected IP, the first line of each pattern that belongs to that IP is used;
        // lines for other scales are skipped.
        if (unreachable.Success && IpMatches(unreachable.Groups["ip"].Value, scaleIp))
        {
            return new BilkurSendOutcome(BilkurSendStatus.Unreachable, null, unreachable.Groups["ip"].Value, text);
        }

        var sent = SentRx.Matches(text).FirstOrDefault(m => IpMatches(m.Groups["ip"].Value, scaleIp)) ?? Match.Empty;
        if (sent.Success && IpMatches(sent.Groups["ip"].Value, scaleIp))
        {
            // NumberStyles.None takes digits only; a count too large for int becomes null while
            // the status stays Sent.
            int? n = sent.Groups["n"].Success && int.TryParse(sent.Groups["n"].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : null;
            return new BilkurSendOutcome(BilkurSendStatus.Sent, n, sent.Groups["ip"].Value, text);
        }

        // Tanınan bir satır yok ya da satır beklenen IP'ye ait değil:
        // ham metinle birlikte Unknown.
        return BilkurSendOutcome.None with { RawText = text };
    }

    private static bool IpMatches(string found, string? expected)
        => string.IsNullOrWhiteSpace(expected) || string.Equals(found, expected.Trim(), StringComparison.Ordinal);
}
