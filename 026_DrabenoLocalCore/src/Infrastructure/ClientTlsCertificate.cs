using System.Security.Cryptography.X509Certificates;

namespace Drabeno.LocalCore.Infrastructure;

/// <summary>
/// Client kasa dinleyicisinin (ClientMode:Port, varsayılan 5205) HTTPS sertifikası. Veri klasöründe
/// bir kez üretilir ve saklanır; ajan eşleşirken SHA-256 parmak izini sabitler.
/// </summary>
public static class ClientTlsCertificate
{
    /// <summary>Dinleyici kapalıysa (ClientMode:Listener:Enabled) null; açıksa kalıcı sertifika.</summary>
    public static X509Certificate2? LoadOrNull(IConfiguration config, IAppDataPaths paths) =>
        config.GetValue("ClientMode:Listener:Enabled", false)
            ? WaiterTlsCertificate.LoadOrCreate(Path.Combine(paths.DataDirectory, "client-tls"))
            : null;
}
