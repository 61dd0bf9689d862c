namespace Drabeno.LocalCore.FieldSales
{
    /// <summary>
    /// 設定頁「手機行動輸入平板 QR」用的狀態 DTO（設定頁顯示用）。
    ///
    /// `ConfiguredEnabled` 與 `ListeningNow` 是兩個獨立欄位：前者回應使用者配置、
    /// 後者回應當下真實監聽狀態。
    /// </summary>
    /// <param name="ConfiguredEnabled">使用者設定是否打開 LAN 模式</param>
    /// <param name="ListeningNow">是否真的有在對外監聽行動端 QR 用連線</param>
    /// <param name="RestartRequired">設定已變更但尚未套用這一份配置</param>
    /// <param name="LanHost">實際 bind 的 LAN IP</param>
    /// <param name="LanPort">實際 bind 的 LAN port</param>
    /// <param name="TlsEnabled">HTTPS 是否真的已 bind</param>
    /// <param name="ConfiguredTlsEnabled">設定是否要求啟用 HTTPS</param>
    /// <param name="ConnectUrl">平板可直接開啟的網址</param>
    /// <param name="ConfiguredConnectUrl">依設定推出的網址</param>
    /// <param name="CertificateFingerprint">LAN HTTPS 憑證指紋</param>
    /// <param name="RemoteEnabled">使用者設定是否打開遠端入口</param>
    /// <param name="RemoteAvailable">遠端入口是否真的可被存取</param>
    /// <param name="RemoteConnectUrl">遠端入口 URL</param>
    /// <param name="Bridge">連線橋狀態</param>
    /// <param name="RemoteMode">遠端入口模式，預設 "none"</param>
    public sealed record FieldSalesAccessStatus(
        bool ConfiguredEnabled,
        bool ListeningNow,
        bool RestartRequired,
        string LanHost,
        int LanPort,
        bool TlsEnabled,
        bool ConfiguredTlsEnabled,
        string ConnectUrl,
        string ConfiguredConnectUrl,
        string CertificateFingerprint,
        bool RemoteEnabled,
        bool RemoteAvailable,
        string RemoteConnectUrl,
        Drabeno.LocalCore.Bridge.BridgeStatus? Bridge = null,
        string RemoteMode = "none");
}
