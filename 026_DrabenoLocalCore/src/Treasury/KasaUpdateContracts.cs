namespace Drabeno.LocalCore.Treasury;

/// <summary>
/// Kasa hesabi guncelleme request'i. Tum alanlar client'tan gelir;
/// RowVersion optimistic locking icin zorunlu.
/// </summary>
public sealed record UpdateKasaHesapRequest(
    string Kod,
    string Ad,
    string Tip,
    string BranchId,
    string ParaBirimi,
    string? BankaAdi,
    string? HesapNo,
    string? Iban,
    bool IsActive,
    long RowVersion);

/// <summary>
/// Manuel kasa hareketi (tahsilat / odeme) request kontrati.
/// </summary>
public sealed record CreateKasaHareketRequest(
    long TutarKurus,
    string Yon,
    string? Aciklama);

/// <summary>
/// Kasa hesabinin acilis bakiyesi request kontrati.
/// </summary>
public sealed record CreateAcilisBakiyeRequest(
    long TutarKurus);
