namespace Drabeno.ClientAgent;

/// <summary>
/// Lokal kasa istemci ajanı eşleme durumu: sunucu adresi, sertifika
/// parmak izi ve cihaz/terminal kimlik bilgileri.
/// </summary>
public sealed record AgentPairing(
    string ServerHost,
    int ServerPort,
    string CertSha256,
    string DeviceId,
    string DeviceSecret,
    string TerminalId,
    string TerminalName)
{
    /// <summary>
    /// Eşlemedeki host ve porttan kurulan HTTPS API tabanı.
    /// </summary>
    public Uri BaseAddress => new UriBuilder(Uri.UriSchemeHttps, ServerHost, ServerPort).Uri;
}
