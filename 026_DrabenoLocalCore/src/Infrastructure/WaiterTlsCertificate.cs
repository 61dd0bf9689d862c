using System.Formats.Asn1;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Şifreli LAN modunu (Waiter:Transport=tls) sağlayan uygulama-içi HTTPS/WSS sertifikası.
///  - Self-signed; kendi root CA'sını üretmez. İstemciler Trust-On-First-Use (TOFU) ile
///    SHA-256 parmak izini sabitler.
///  - SAN: localhost + makine adı + 127.0.0.1 + yerel IPv4 adresleri (IP listesi değişince
///    yeniden üretim; süresinin dolmasına 30 gün kala önceden yeniden üretim).
/// </summary>
public static class WaiterTlsCertificate
{
    private const string PfxFileName = "waiter-tls.pfx";
    private const string PfxPassword = "drabeno-waiter-tls";
    // RFC 5280 SubjectAlternativeName extension OID.
    private const string SubjectAltNameOid = "2.5.29.17";

    /// <summary>Garson LAN dinleyicisi kapalıysa (Waiter:LanEnabled) ya da TLS kapalıysa (Waiter:Tls:Enabled) null; değilse kalıcı sertifika.</summary>
    public static X509Certificate2? LoadOrNull(IConfiguration config, IAppDataPaths paths) =>
        config.GetValue<bool>("Waiter:LanEnabled") && config.GetValue("Waiter:Tls:Enabled", true)
            ? LoadOrCreate(Path.Combine(paths.DataDirectory, "waiter-tls"))
            : null;

    /// <summary>Saha satış LAN dinleyicisi kapalıysa (FieldSales:LanEnabled) ya da TLS kapalıysa (FieldSales:Tls:Enabled) null; değilse kalıcı sertifika.</summary>
    public static X509Certificate2? LoadFieldSalesOrNull(IConfiguration config, IAppDataPaths paths) =>
        config.GetValue<bool>("FieldSales:LanEnabled") && config.GetValue("FieldSales:Tls:Enabled", true)
            ? LoadOrCreate(Path.Combine(paths.DataDirectory, "field-sales-tls"))
            : null;

    /// <summary>Disk üzerindeki kalıcı sertifikayı yükler; yoksa/süresi dolmak üzereyse/SAN eksikse yeniler.</summary>
    public static X509Certificate2 LoadOrCreate(string directory)
        => LoadOrCreate(directory, LocalIPv4Addresses());

    internal static X509Certificate2 LoadOrCreate(string directory, IReadOnlyList<IPAddress> currentIps)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, PfxFileName);

        // Hâlâ geçerli olan mevcut sertifikadaki IP'ler de yeni sertifikaya taşınır.
        var preservedIps = new List<IPAddress>();
        if (File.Exists(path))
        {
            // Any read or parse failure falls through to regeneration with no preserved IPs.
            try
            {
                var existing = new X509Certificate2(File.ReadAllBytes(path), PfxPassword);
                // Reuse needs more than 30 days left and every current IP in the SAN; a
                // certificate expiring in 20 days is replaced even if its IPs match.
                if (existing.NotAfter > DateTime.UtcNow.AddDays(30) && CoversAll(existing, currentIps))
                {
                    return existing;
                }
                // IPs from a still-valid certificate are kept, so an address that is down right
                // now stays in the new SAN.
                if (existing.NotAfter > DateTime.UtcNow)
                    preservedIps.AddRange(SanIPv4Addresses(existing));
            }
            catch
            {
                // Bozuk dosya -> üret ve üzerine yaz.
            }
        }

        // Distinct drops IPs present in both lists.
        var ips = currentIps.Concat(preservedIps).Distinct().ToList();
        using var fresh = Create(ips);
        // A new key pair changes the fingerprint, so TOFU-pinned clients see a different
        // certificate.
        File.WriteAllBytes(path, fresh.Export(X509ContentType.Pfx, PfxPassword));
        // Reloaded from disk because the using declaration disposes fresh when the method returns.
        return new X509Certificate2(File.ReadAllBytes(path), PfxPassword);
    }

    /// <summary>TOFU sabitlemesi için kararlı parmak izi (SHA-256, hex).</summary>
    public static string Fingerprint(X509Certificate2 cert) =>
        Convert.ToHexString(SHA256.HashData(cert.RawData));

    private static X509Certificate2 Create(IReadOnlyList<IPAddress> ips)
    {
        using var rsa = RSA.Create(2048);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        var hostName = Dns.GetHostName();
        if (!string.IsNullOrWhiteSpace(hostName)) san.AddDnsName(hostName);
        san.AddIpAddress(IPAddress.Loopback);
        foreach (var ip in ips) san.AddIpAddress(ip);

        var req = new CertificateRequest($"CN=Drabeno Waiter LAN", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as not a CA; the extension is critical.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false)); // serverAuth
        req.CertificateExtensions.Add(san.Build());

        // Valid from one day in the past, so a device whose clock runs up to a day behind still
        // accepts it; expires after three years.
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(3));
    }

    private static bool CoversAll(X509Certificate2 cert, IReadOnlyList<IPAddress> ips)
    {
        var san = SanIPv4Addresses(cert);
        // Only SAN IPv4 entries are compared, so an empty list is always covered; the host name is
        // not checked.
        return ips.All(san.Contains);
    }

    /// <summary>SAN kaydındaki IPv4'leri okur (GeneralName iPAddress, etiket [7]).</summary>
    internal static HashSet<IPAddress> SanIPv4Addresses(X509Certificate2 cert)
    {
        var result = new HashSet<IPAddress>();
        var ext = cert.Extensions.FirstOrDefault(e => e.Oid?.Value == SubjectAltNameOid);
        if (ext is null) return result;
        try
        {
            var reader = new AsnReader(ext.RawData, AsnEncodingRules.DER);
            var seq = reader.ReadSequence();
            var ipTag = new Asn1Tag(TagClass.ContextSpecific, 7);
            while (seq.HasData)
            {
                if (seq.PeekTag().HasSameClassAndValue(ipTag))
                {
                    var bytes = seq.ReadOctetString(ipTag);
                    // Only 4-byte IPv4 entries are kept; 16-byte IPv6 entries are skipped.
                    if (bytes.Length == 4) result.Add(new IPAddress(bytes));
                }
                else
                {
                    // Other entries are skipped whole, which keeps the reader aligned on the next
                    // GeneralName.
                    seq.ReadEncodedValue(); // dnsName vb. diğer GeneralName'ler
                }
            }
        }
        catch
        {
            // Okunamayan SAN: boş küme döner; CoversAll yeni sertifika üretmekten çekinmez.
        }
        return result;
    }

    internal static IReadOnlyList<IPAddress> LocalIPv4Addresses()
    {
        var result = new List<IPAddress>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            // PPP, loopback and tunnel adapters are left out of the SAN.
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            foreach (var address in nic.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(address.Address)
                    && !IsLinkLocal(address.Address))
                {
                    result.Add(address.Address);
                }
            }
        }
        return result;
    }

    private static bool IsLinkLocal(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        return bytes.Length == 4 && bytes[0] == 169 && bytes[1] == 254;
    }
}
