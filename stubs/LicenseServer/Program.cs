// Stand-in for the Drabeno central licence server: `dotnet run --project stubs/LicenseServer` serves it
// over HTTPS on loopback with a self-signed certificate. Setting (command line or environment): Port
// (default 5392), CertFile (where to write the certificate as PEM). Point Licensing:HttpProvider:BaseUrl at the
// printed address; LocalCore must trust the certificate (it is not in any trust store; on Linux
// SSL_CERT_FILE=<CertFile> does it), otherwise it reports the server as unreachable.
using Drabeno.Stubs.LicenseServer;
using Microsoft.Extensions.Configuration;

var config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
await using var server = await LicenseServerStandIn.StartAsync(int.Parse(config["Port"] ?? "5392"));
Console.WriteLine($"Licence server stand-in (refuses every device) on {server.BaseUrl}");
Console.WriteLine($"Certificate SHA-256: {server.CertificateFingerprint}");
if (config["CertFile"] is { Length: > 0 } certFile)
    File.WriteAllText(certFile, server.Certificate.ExportCertificatePem());
await server.WaitForShutdownAsync();
