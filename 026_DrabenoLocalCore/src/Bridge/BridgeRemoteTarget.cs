namespace Drabeno.LocalCore.Bridge;

/// <summary>Personel yüzeyleri için uzak erişim hedefi.</summary>
public sealed record BridgeRemoteTarget(string Mode, string? BaseUrl)
{
    /// <summary>
    /// A target counts as available only when a base URL is set; Mode alone does not make it
    /// available.
    /// </summary>
    public bool Available => BaseUrl != null;

    /// <summary>Taban URL varsa yüzey önekiyle birleşik bağlantı adresini döner.</summary>
    public string? ConnectUrl(string surfacePrefix) =>
        BaseUrl == null ? null : BaseUrl + surfacePrefix + "/";
}
