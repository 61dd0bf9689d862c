/*
 * Immutable update request with IsActive and RowVersion but no opening balance; credit limit
 * defaults to null.
 */
namespace Drabeno.LocalCore.Cari;

public sealed record UpdateCariRequest(
    string Kod,
    string Unvan,
    string Tip,
    string? VergiNo,
    string? Tckn,
    string? Telefon,
    string? Eposta,
    string? Adres,
    bool IsActive,
    long RowVersion,
    long? CreditLimitKurus = null);
