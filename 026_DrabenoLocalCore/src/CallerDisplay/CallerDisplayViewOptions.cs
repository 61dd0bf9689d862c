namespace Drabeno.LocalCore.CallerDisplay;

/// <summary>
/// Çağrı ekranına gönderilen siparişin yalnız sunum seçeneklerini taşıyan değer tipi.
/// </summary>
public sealed record CallerDisplayViewOptions(
    bool ShowName,
    bool ShowNumber,
    bool ShowTable,
    bool ShowTypeBadge,
    bool ShowTime,
    bool Announce)
{
}

/// <summary>
/// Şube için sunucuda kayıtlı çağrı ekranı sunum ayarları. Satır yoksa tüm değerler açık varsayılır.
/// </summary>
public sealed class CallerDisplayViewSettings
{
    /// <summary>Ayarları bir siparişin sunum seçeneklerine çevirir; paket siparişlerde duyuru ayrı ayara bağlıdır.</summary>
    public CallerDisplayViewOptions ToOptions(bool isPackage) =>
        new(ShowCustomerName, ShowOrderNumber, ShowTableName, ShowPackageBadge, ShowOrderTime,
            !isPackage || AnnouncePackageOrders);

    /// <summary>
    /// Every flag defaults to true to match the case with no settings row. ToOptions always sets
    /// Announce for non-package orders; only package orders use AnnouncePackageOrders.
    /// </summary>
    public bool ShowCustomerName { get; set; } = true;

    public bool ShowOrderNumber { get; set; } = true;

    public bool ShowTableName { get; set; } = true;

    /// <summary>
    /// ToOptions passes this as ShowTypeBadge for every order, package or not.
    /// </summary>
    public bool ShowPackageBadge { get; set; } = true;

    public bool ShowOrderTime { get; set; } = true;

    /// <summary>Paket/kurye siparişleri çağrı ekranında gösterilsin mi?</summary>
    public bool ShowPackageOrders { get; set; } = true;

    /// <summary>Paket/kurye siparişleri duyurulsun mu?</summary>
    public bool AnnouncePackageOrders { get; set; } = true;

    public CallerDisplayViewSettings() { }
}
