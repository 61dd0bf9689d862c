using Microsoft.AspNetCore.Mvc.Testing;

namespace Drabeno.Drivers.Fiscal.InposM530.Tests;

/// <summary>
/// One 014 sidecar, in process over the stubs/inposext stand-in, shared by the tests of a class:
/// the native library holds one device per process, so these tests run one after another.
/// </summary>
public sealed class SidecarFixture : IDisposable
{
    public const string DeviceSerial = "IN5300000001";

    internal WebApplicationFactory<Program> Sidecar { get; } = new();

    public InposM530FiscalDevice Driver(string serial = DeviceSerial) =>
        new(new SidecarClients(Sidecar), Options("http://127.0.0.1:8730", serial));

    public static InposM530ConnectionOptions Options(string baseUrl, string serial) =>
        new(baseUrl, serial, DeviceNumber: 1, UdpLocalAddress: "127.0.0.1", UdpListenPort: 0, TimeoutSeconds: 10);

    // The sidecar's own app.Run() stops and disposes its host on the entry-point thread while the factory
    // stops it as well; when that thread disposes first, the factory's second stop meets EcrWorker's
    // disposed queue. The host is down either way.
    public void Dispose()
    {
        try { Sidecar.Dispose(); }
        catch (ObjectDisposedException) { }
    }

    private sealed class SidecarClients(WebApplicationFactory<Program> sidecar) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => sidecar.CreateDefaultClient();
    }
}
