/*
 * Immutable positional records describing one sale as a request: its items, payments, totals and
 * optional footer notes, with quantities and amounts carried as strings rather than numbers.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Fiscal.CloudLink;

public sealed record CloudLinkSaleRequest(
    string? OrderId,
    string SaleType,
    string? Status,
    IReadOnlyList<CloudLinkSaleItem> Items,
    IReadOnlyList<CloudLinkSalePayment> Payments,
    CloudLinkSaleTotals Totals,
    IReadOnlyList<string>? FooterNotes);

public sealed record CloudLinkSaleItem(
    string Name,
    int? DepartmentId,
    string Quantity,
    string Unit,
    string Amount,
    int? VatRate);

/// <summary>
/// Every field apart from Type and Amount is nullable, so card, bank and terminal details may be
/// left out.
/// </summary>
public sealed record CloudLinkSalePayment(
    string Type,
    long? PaymentId,
    string? TransactionTime,
    string Amount,
    string? BankId,
    string? BankReferenceNo,
    string? AuthorizationCode,
    string? CardBIN,
    string? PanSuffix,
    int? InstallmentCount,
    string? TerminalId,
    string? MerchantId);

public sealed record CloudLinkSaleTotals(
    string DocumentTotal,
    string NetTotal);
