/*
 * Immutable tenant profile snapshot carrying name, tax, address, contact and logo-path fields plus
 * a row version.
 */
namespace Drabeno.LocalCore.Tenancy;

public sealed record TenantProfileResponse(
    string Name,
    string TaxNumber,
    string VergiKimlikTuru,
    string VergiDairesi,
    string Adres,
    string Il,
    string Ilce,
    string Telefon,
    string Eposta,
    string LogoPath,
    long RowVersion);
