/*
 * Immutable customer record: type code, tax number, country, city and district are required, while
 * names, company, tax office, address and contact details default to null.
 */
namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

public sealed record PavoCustomerParty(
    int CustomerType,
    string TaxNumber,
    string Country,
    string City,
    string District,
    string? FirstName = null,
    string? FamilyName = null,
    string? CompanyName = null,
    string? TaxOfficeName = null,
    string? Address = null,
    string? EMail = null,
    string? Phone = null);
