/*
 * Immutable creation request with an opening balance; the credit limit defaults to null.
 */
namespace Drabeno.LocalCore.Cari;

public sealed record CreateCariRequest(
    string Kod,
    string Unvan,
    string Tip,
    string? VergiNo,
    string? Tckn,
    string? Telefon,
    string? Eposta,
    string? Adres,
    long AcilisBakiyeKurus,
    long? CreditLimitKurus = null);
