namespace Drabeno.Drivers.Scale.CasErJr;

/// <summary>
/// CAS ER/JR RS232 cikti satirinin ayristirilmis sonucu: tartim durumu, kilogram cinsinden agirlik
/// ve satirda "ST"/"US" durum tokeni bulunup bulunmadigi.
/// </summary>
public readonly record struct CasFrameParseResult(
    CasFrameStatus Status,
    decimal WeightKg,
    bool HasStatusToken);
