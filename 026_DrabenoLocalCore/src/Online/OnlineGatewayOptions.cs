using System.Collections.Generic;
using System.Linq;

namespace Drabeno.LocalCore.Online;

/// <summary>
/// PULL edilecek tek bir hub markası: kendi <c>X-Store-Key</c>'i ile <c>/api/store/pull</c>
/// edilmesi gereken bir hub daha temsil edilir.
/// <paramref name="Id"/> <c>null</c> olan kayıt BİRİNCİL marka
/// (<see cref="OnlineGatewayOptions.StoreKey"/>) olarak yorumlanır.
/// </summary>
public sealed record OnlineHubBrandKey(string? Id, string? Name, string StoreKey);

/// <summary>
/// Cloud gateway bağlantı ayarları. Enabled false ise worker yoklama yapmaz.
/// </summary>
public sealed record OnlineGatewayOptions(
    bool Enabled,
    string? BaseUrl,
    string? StoreKey,          // BİRİNCİL marka mağaza anahtarı
    string? TenantId,
    string? BranchId,
    int PollSeconds,
    IReadOnlyList<OnlineHubBrandKey>? ExtraBrands = null)
{
    /// <summary>
    /// PULL YAPILACAK TÜM hub anahtarları: önce birincil marka, sonra
    /// her ek marka.
    /// </summary>
    public IReadOnlyList<OnlineHubBrandKey> AllBrands =>
        [new OnlineHubBrandKey(null, null, StoreKey!), ..ExtraBrands ?? []];

    /// <summary>Ek hub markası tanımlı olup olmadığı.</summary>
    public bool HasExtraBrands => ExtraBrands is { Count: > 0 };

    /// <summary>Bir <c>brandId</c>'nin beklenen anahtarı. <c>brandId</c> boşsa
    /// <see cref="StoreKey"/> (birincil) döner; bilinmiyorsa <c>null</c>.</summary>
    public string? KeyFor(string? brandId) =>
        string.IsNullOrEmpty(brandId) ? StoreKey : ExtraBrands?.FirstOrDefault(b => b.Id == brandId)?.StoreKey;

    /// <summary>Bir <c>brandId</c>'nin okunaklı adı. <c>brandId</c> boşsa
    /// veya bilinmiyorsa <c>null</c> döner.</summary>
    public string? NameOf(string? brandId) =>
        string.IsNullOrEmpty(brandId) ? null : ExtraBrands?.FirstOrDefault(b => b.Id == brandId)?.Name;
}
