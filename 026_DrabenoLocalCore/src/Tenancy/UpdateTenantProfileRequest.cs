/*
 * Profile edit fields plus RowVersion; positional order puts VergiKimlikTuru before VergiNo,
 * unlike the response record.
 */
namespace Drabeno.LocalCore.Tenancy;

public sealed record UpdateTenantProfileRequest(
    string Name,
    string VergiKimlikTuru,
    string VergiNo,
    string VergiDairesi,
    string Adres,
    string Il,
    string Ilce,
    string Telefon,
    string Eposta,
    long RowVersion);
