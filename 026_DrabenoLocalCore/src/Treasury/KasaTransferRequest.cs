namespace Drabeno.LocalCore.Treasury;

/// <summary>
/// Kasa Transfer istegi.
/// </summary>
public sealed record CreateKasaTransferRequest(
    string KaynakHesapId,
    string HedefHesapId,
    long TutarKurus,
    string? Aciklama);

/// <summary>
/// Tersine transfer istegi. Aciklama opsiyonel.
/// </summary>
public sealed record CreateTersKayitRequest(
    string? Aciklama);
