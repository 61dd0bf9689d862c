/*
 * Plain records that carry activation input, the identifiers returned after activation, the
 * activation status, and a request for a terminal to join a shared server.
 */
namespace Drabeno.LocalCore.Licensing;

/// <summary>
/// Trailing fields have defaults, so callers may leave them out; the nullable bool and int fields
/// let null mean "not given" instead of false or zero.
/// </summary>
public sealed record ActivationRequest(
    string CompanyName,
    string BranchName,
    string TerminalName,
    string AdminUsername,
    string AdminFullName,
    string AdminPassword,
    string LicenseType,
    string IndustryType,
    bool? HasBarcodeScale = null,
    bool? HasGreengrocerDepartment = null,
    int? RestaurantTableCount = null,
    string Phone = "",
    string TaxNumber = "",
    string? City = null,
    string? Email = null);

/// <summary>
/// Holds five string identifiers; record equality compares them by value.
/// </summary>
public sealed record ActivationResult(
    string TenantId,
    string BranchId,
    string WarehouseId,
    string TerminalId,
    string AdminUserId);

/// <summary>
/// ActivatedAtUtc is a string, not a date type; only the trailing contact and terminal fields are
/// nullable, and they default to null.
/// </summary>
public sealed record ActivationStatus(
    bool IsActivated,
    string CompanyName,
    string ActivatedAtUtc,
    string LicenseType,
    string? Phone = null,
    string? TaxNumber = null,
    string? City = null,
    string? Email = null,
    string? ContactName = null,
    string? TerminalName = null);

/// <summary>
/// Ortak sunucuya bağlanan terminal için kod doğrulama isteği.
/// </summary>
public sealed record JoinTerminalRequest(
    string TerminalName,
    string? BranchId = null,
    string? Code = null);
