/*
 * Bundles the inputs for creating a sale into one immutable record: the tenant, branch, terminal,
 * warehouse, user and shift identifiers, the sale lines and payments, and optional approvals,
 * channel, fiscal, e-invoice and loyalty settings.
 */
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.EInvoice;
using Drabeno.LocalCore.ProCari;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// As a positional record, it compares by value across members, with each list compared by its own
/// Equals; trailing parameters default to null or false so callers may omit them.
/// </summary>
public sealed record CreateSaleCommand(
    string IdempotencyKey,
    string TenantId,
    string BranchId,
    string TerminalId,
    string WarehouseId,
    string UserId,
    string ShiftId,
    string? CustomerId,
    MoneyMinor TotalDiscount,
    string? Note,
    IReadOnlyList<CreateSaleLine> Lines,
    IReadOnlyList<CreateSalePayment> Payments,
    string? CreditLimitApprovedByUserId = null,
    string? NegativeStockApprovedByUserId = null,
    bool SkipStockMovements = false,
    string? SaleChannel = null,
    string? ExternalOrderRef = null,
    bool DeferUntilFiscal = false,
    bool AllocateQueueNo = false,
    ProCariSaleRequest? ProCari = null,
    string? ServiceMode = null,
    bool OdenmezLimitCheckedUpstream = false,
    string? OrderNote = null,
    string? LoyaltyRedemptionId = null,
    FiscalInvoiceCustomer? InvoiceCustomer = null,
    SaleEInvoicePlan? EInvoice = null,
    bool EnforceRequiredModifiers = false);
