namespace Drabeno.Drivers.Scale.SelesWtp;

/// <summary>
/// Seles WTP frame'inin ayrıştırılmış sonucu: durum, kilogram cinsinden ağırlık ve satırda
/// "ST"/"US"/"OL" gibi bir durum tokeni bulunup bulunmadığı.
/// </summary>
public readonly record struct SelesFrameParseResult(
    SelesFrameStatus Status,
    decimal WeightKg,
    bool HasStatusToken);
