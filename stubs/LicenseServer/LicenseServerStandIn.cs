// Stand-in for the Drabeno central licence server's device API (/api/v1/device/...), written from the
// calls LocalCore's HttpLicenseProvider and LicenseServerProxy make. Its registry of eligible
// installations is empty and it has issued no device tokens, so it refuses every device: registration
// with 403 INSTALLATION_NOT_ELIGIBLE, every token-authenticated call with 401. Each refusal is kept.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drabeno.Stubs.LicenseServer;

/// <summary>One refused request: path, the installation it named (if any) and the code answered.</summary>
public sealed record Refusal(string Path, string? InstallationId, int Status, string Code);

public sealed class LicenseServerStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly ConcurrentQueue<Refusal> _refusals = new();

    private LicenseServerStandIn(WebApplication app, X509Certificate2 certificate)
    {
        _app = app;
        Certificate = certificate;
    }

    public X509Certificate2 Certificate { get; }

    public string CertificateFingerprint => Convert.ToHexString(Certificate.GetCertHash(HashAlgorithmName.SHA256));

    public string BaseUrl => _app.Urls.First();

    public IReadOnlyCollection<Refusal> Refusals => _refusals.ToArray();

    public static async Task<LicenseServerStandIn> StartAsync(int port = 0)
    {
        // The certificate is created anew on every start, is self-signed and names only the
        // loopback address, so its fingerprint changes each run and a client connects only if it
        // accepts this certificate, for example by comparing CertificateFingerprint.
        var certificate = CreateCertificate();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
        var app = builder.Build();
        var server = new LicenseServerStandIn(app, certificate);

        app.MapPost("/api/v1/device/installations/register", async (HttpContext http) =>
        {
            var body = await ReadObjectAsync(http);
            var installationId = (string?)body?["installationId"];
            if (string.IsNullOrWhiteSpace(installationId) || string.IsNullOrWhiteSpace((string?)body?["deviceFingerprintHash"]))
                return server.Refuse(http, installationId, StatusCodes.Status400BadRequest, "INVALID_REQUEST");
            // No installation is eligible here.
            return server.Refuse(http, installationId, StatusCodes.Status403Forbidden, "INSTALLATION_NOT_ELIGIBLE");
        });

        // Every other device call carries "Authorization: Device <token>" issued at registration.
        app.Map("/api/v1/device/{**rest}", (HttpContext http) =>
        {
            var header = http.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Device ", StringComparison.Ordinal) ? header["Device ".Length..].Trim() : null;
            var installationId = http.Request.Headers["X-Installation-Id"].ToString();
            if (string.IsNullOrEmpty(token))
                return server.Refuse(http, installationId, StatusCodes.Status401Unauthorized, "DEVICE_TOKEN_MISSING");
            // No token was ever issued, so none is valid.
            return server.Refuse(http, installationId, StatusCodes.Status401Unauthorized, "DEVICE_TOKEN_INVALID");
        });

        await app.StartAsync();
        return server;
    }

    private IResult Refuse(HttpContext http, string? installationId, int status, string code)
    {
        _refusals.Enqueue(new Refusal(http.Request.Path, string.IsNullOrEmpty(installationId) ? null : installationId, status, code));
        // Every refusal here carries the same message text, whatever its status or code.
        return Results.Json(new { code, message = "Bu cihaz lisans sunucusunda tanımlı değil." }, statusCode: status);
    }

    private static async Task<JsonObject?> ReadObjectAsync(HttpContext http)
    {
        try
        {
            return await JsonNode.ParseAsync(http.Request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Licence server stand-in", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }
}
