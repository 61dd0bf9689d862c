namespace Drabeno.LocalCore.ClientMode;

public sealed record ClientListenerInfo(bool Enabled, int Port, string? CertSha256)
{
    public const int DefaultPort = 5205;
}
