/*
 * Immutable records carrying the data for device pairing, health checks and starting a fiscal
 * sale, with optional invoice customer details.
 */
namespace Drabeno.DeviceSdk.Fiscal;

using System;

/// <summary>
/// The observed serial number and certificate fingerprint default to null when callers omit them.
/// </summary>
public sealed record PairingInfo(
    string PairingToken,
    DateTimeOffset PairedAtUtc,
    string? ObservedSerialNumber = null,
    string? ObservedCertificateFingerprint = null);

public sealed record HealthStatus(bool IsHealthy, string State, string Detail, DateTimeOffset CheckedAtUtc);

public sealed record FiscalSaleHandle(
    string DeviceTransactionId,
    string SaleId,
    DateTimeOffset StartedAtUtc,
    string? DeviceDocumentId = null);

/// <summary>
/// The first five values are required; the resume document id, options and invoice customer may be
/// left out and default to null.
/// </summary>
public sealed record BeginFiscalSaleRequest(
    string SaleId,
    string DeviceTransactionId,
    string TerminalId,
    string CashierName,
    string CustomerTaxNumber,
    string? ResumeDeviceDocumentId = null,
    FiscalSaleOptions? Options = null,
    FiscalInvoiceCustomer? InvoiceCustomer = null);

/// <summary>
/// All fields except Kind and TaxNumber may be null, yet none has a default, so callers must pass
/// every one, even as null.
/// </summary>
public sealed record FiscalInvoiceCustomer(
    FiscalInvoiceCustomerKind Kind,
    string TaxNumber,
    string? FirstName,
    string? FamilyName,
    string? CompanyName,
    string? TaxOfficeName,
    string? Country,
    string? City,
    string? District,
    string? Address,
    string? Email,
    string? Phone);
