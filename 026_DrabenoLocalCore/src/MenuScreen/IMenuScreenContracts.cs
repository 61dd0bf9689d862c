namespace Drabeno.LocalCore.MenuScreen;

/// <summary>
/// Garson listesindeki tek satırı taşıyan yalnız-okunur kayıt.
/// </summary>
/// <param name="UserId">Personel kimliği.</param>
/// <param name="Username">Personel kullanıcı adı.</param>
/// <param name="FullName">Personelin görünen adı.</param>
/// <param name="HasPin">PIN tanımlı mı (değer taşımaz).</param>
/// <param name="PinSetAt">PIN tanımlanma zamanı; tanımlı değilse <c>null</c>.</param>
/// <param name="CanUseWaiterMode">Garson modu yetkisi.</param>
/// <param name="CanManage">Yönetim yetkisi.</param>
public sealed record MenuScreenWaiterPinRow(
    string UserId,
    string Username,
    string FullName,
    bool HasPin,
    DateTimeOffset? PinSetAt,
    bool CanUseWaiterMode,
    bool CanManage);

/// <summary>Menü ekranı bağlamında sunulan salt-okunur terminal özeti.</summary>
/// <param name="Id">Terminal kimliği.</param>
/// <param name="Code">Terminal kodu.</param>
/// <param name="Name">Okunaklı ad.</param>
/// <param name="TerminalKind">Tür etiketi.</param>
/// <param name="IsActive">Terminal etkin mi.</param>
/// <param name="HasCredential">Bu kurulumda menü ekranı kimliği yüklü mü.</param>
/// <param name="IsCurrent">Bu kurulumdaki terminal mi.</param>
public sealed record MenuScreenTerminalRow(
    string Id,
    string Code,
    string Name,
    string TerminalKind,
    bool IsActive,
    bool HasCredential,
    bool IsCurrent);

/// <summary>
/// İş kuralı ihlalinde fırlatılan, HTTP istemcisine iletilecek <c>(HTTP durumu, kod)</c> çiftini taşıyan hata.
/// </summary>
public sealed class MenuScreenValidationException : Exception
{
    /// <summary>
    /// Doğrulama ihlali. <paramref name="statusCode"/> önerilen HTTP durum kodudur.
    /// </summary>
    /// <param name="code">Makine tarafından okunan kod.</param>
    /// <param name="message">Kullanıcı dostu mesaj.</param>
    /// <param name="statusCode">Önerilen HTTP durum kodu.</param>
    public MenuScreenValidationException(string code, string message, int statusCode = 400) : base(message)
    {
        // Code is stored apart from the message so a client can branch on it without parsing the
        // user-facing text.
        Code = code;
        // Defaults to 400 when not given; the value is kept as passed, with no range check.
        StatusCode = statusCode;
    }

    /// <summary>Makine tarafından okunan kod.</summary>
    public string Code { get; }

    /// <summary>Önerilen HTTP durum kodu.</summary>
    public int StatusCode { get; }
}
