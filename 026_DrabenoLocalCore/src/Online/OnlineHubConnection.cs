namespace Drabeno.LocalCore.Online;

/// <summary>
/// Online Hub hesap bağlantısının kalıcı kaydı: anahtar, kaydedildiği marka ve şube, kayıt zamanı ve
/// kaydeden kullanıcı.
/// </summary>
public sealed record OnlineHubConnection(
    string StoreKey,
    string TenantId,
    string BranchId,
    DateTimeOffset SavedAtUtc,
    string SavedByUserId);
