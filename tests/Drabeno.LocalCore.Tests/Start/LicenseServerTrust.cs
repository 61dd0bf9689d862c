/*
 * Adds an extension that rebuilds the host so that the named HttpLicenseProvider HTTP client
 * accepts the LicenseServerStandIn's HTTPS certificate.
 */
extern alias stub;
using Drabeno.LocalCore.Licensing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using LicenseServerStandIn = stub::Drabeno.Stubs.LicenseServer.LicenseServerStandIn;

namespace Drabeno.LocalCore.Tests.Start;

/// <summary>
/// The callback passes any certificate whose SHA-256 hash string equals
/// server.CertificateFingerprint and ignores the reported policy errors; a null certificate or any
/// other hash fails.
/// </summary>
internal static class LicenseServerTrust
{
    /// <summary>The program with the stand-in's self-signed certificate trusted by its fingerprint, as an installed root would be.</summary>
    public static WebApplicationFactory<Program> TrustingLicenseServer(this LocalCoreHost host, LicenseServerStandIn server) =>
        host.WithWebHostBuilder(b => b.ConfigureServices(s => s
            .AddHttpClient(HttpLicenseProvider.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                    cert is not null && cert.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256) == server.CertificateFingerprint,
            })));
}
