// Stand-in for a Hugin S1 fiscal printer's PC-Link interface: an HTTPS server on loopback with its
// own self-signed certificate. Every call is a POST to /{path}; answers are result/data/error envelopes.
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

namespace HuginS1Device;

/// <summary>
/// Serves the printer on a loopback HTTPS port (0 picks a free one, read back from the bound URL)
/// with a new self-signed P-256 certificate valid from a day ago for five years. Each POST body and
/// the two ID headers go to HuginDeviceState.Handle. If DropNextResponse named that path, the state
/// change is kept but the connection is aborted.
/// </summary>
public sealed class HuginDeviceServer : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly WebApplication _app;

    private HuginDeviceServer(WebApplication app, HuginDeviceState state, int port, string fingerprint)
    {
        _app = app;
        State = state;
        Port = port;
        CertificateFingerprint = fingerprint;
    }

    public HuginDeviceState State { get; }
    public int Port { get; }

    /// <summary>Uppercase hex SHA-256 of the server certificate, as a user would pin it.</summary>
    public string CertificateFingerprint { get; }

    public static async Task<HuginDeviceServer> StartAsync(int port = 0, string serial = "HGN00000001")
    {
        var certificate = CreateCertificate();
        var state = new HuginDeviceState(serial);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
        var app = builder.Build();
        app.MapPost("/{path}", async (string path, HttpContext http) =>
        {
            var body = await JsonNode.ParseAsync(http.Request.Body) as JsonObject ?? new JsonObject();
            var answer = state.Handle(path, http.Request.Headers["X-Software-Id"].ToString(),
                http.Request.Headers["X-Hardware-Id"].ToString(), body);
            if (state.TakeDroppedResponse(path))
            {
                // The printer did the work but the answer never reaches the POS.
                http.Abort();
                return;
            }

            http.Response.ContentType = "application/json";
            await http.Response.WriteAsync(JsonSerializer.Serialize(answer, Json));
        });
        await app.StartAsync();
        return new HuginDeviceServer(app, state, new Uri(app.Urls.First()).Port,
            Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256)));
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
        var request = new CertificateRequest("CN=Hugin S1 stand-in", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }
}
