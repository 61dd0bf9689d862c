/*
 * Carries an invoice customer's identity, tax and location fields. Only Address, Email and Phone
 * are optional, and they default to null.
 */
namespace Drabeno.LocalCore.Fiscal;

public sealed record InvoiceCustomerRequest(
    string Kind,
    string TaxNumber,
    string FirstName,
    string FamilyName,
    string CompanyName,
    string TaxOfficeName,
    string Country,
    string City,
    string District,
    string? Address = null,
    string? Email = null,
    string? Phone = null);
