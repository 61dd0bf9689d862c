// Stand-in for a Pavo N86 fiscal terminal: an HTTPS server on loopback with its own self-signed
// certificate. Every method is a POST to /{Method} with a TransactionHandle; answers are Pavo envelopes.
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

namespace PavoN86Device;

/// <summary>
/// Runs like HuginDeviceServer, but routes each POST by method name to PavoDeviceState.Handle. It
/// serializes answers with property names exactly as declared, because no naming policy is set.
/// CreateCertificate is internal and takes the certificate's common name.
/// </summary>
public sealed class PavoDeviceServer : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };
    private readonly WebApplication _app;

    private PavoDeviceServer(WebApplication app, PavoDeviceState state, int port, string fingerprint)
    {
        _app = app;
        State = state;
        Port = port;
        CertificateFingerprint = fingerprint;
    }

    public PavoDeviceState State { get; }
    public int Port { get; }

    /// <summary>Uppercase hex SHA-256 of the server certificate, as a user would pin it.</summary>
    public string CertificateFingerprint { get; }

    public static async Task<PavoDeviceServer> StartAsync(int port = 0, string serial = "PAV0000000001")
    {
        var certificate = CreateCertificate("Pavo N86 stand-in");
        var state = new PavoDeviceState(serial);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
        var app = builder.Build();
        app.MapPost("/{method}", async (string method, HttpContext http) =>
        {
            var body = await JsonNode.ParseAsync(http.Request.Body) as JsonObject ?? new JsonObject();
            var answer = state.Handle(method, body);
            if (state.TakeDroppedResponse(method))
            {
                // The device did the work but the answer never reaches the caller.
                http.Abort();
                return;
            }

            http.Response.ContentType = "application/json";
            await http.Response.WriteAsync(JsonSerializer.Serialize(answer, Json));
        });
        await app.StartAsync();
        var bound = new Uri(app.Urls.First()).Port;
        return new PavoDeviceServer(app, state, bound, Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256)));
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    internal static X509Certificate2 CreateCertificate(string name)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }
}
