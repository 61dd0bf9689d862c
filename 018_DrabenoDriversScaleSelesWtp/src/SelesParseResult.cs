namespace Drabeno.Drivers.Scale.SelesWtp;

/// <summary>
/// Kullanıcı regex'iyle bir satırın ayrıştırma sonucu.
///   Success              : ağırlık okundu
///   Weight               : kilogram cinsinden ağırlık (yalnızca Success iken)
///   RawValue             : ağırlık grubunun ham metni (grup eşleşmediyse null)
///   ErrorMessage         : başarısızlığın nedeni
///   DeviceReportedStable : durum grubu tanımlı ve eşleştiyse, değerinin kararlı tokeni olup olmadığı
/// </summary>
public sealed record SelesParseResult(
    bool Success,
    decimal? Weight,
    string? RawValue,
    string? ErrorMessage,
    bool? DeviceReportedStable);
