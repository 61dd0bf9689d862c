using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Fiscal;
using Drabeno.Primitives;
using Drabeno.LocalCore.EInvoice;
using Drabeno.LocalCore.ProCari;
using Drabeno.LocalCore.Restaurant.Recipes;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// The <c>POST /api/sales</c> body. Tenant, branch, terminal, warehouse and cashier are taken
/// from the caller's <see cref="AuthenticatedScope"/> when the command is composed; they are
/// not part of this body. Money and quantities are carried as integers (minor units / scaled).
/// </summary>
public sealed record CreateSaleRequest(
    string ShiftId,
    string? CustomerId,
    /// <summary>
    /// Sale-level discount (in currency minor units) subtracted from the sale total. <c>0</c>
    /// means no discount.
    /// </summary>
    long TotalDiscount,
    /// <summary>Free text recorded as the sale note. <c>null</c> → no note.</summary>
    string? Note,
    /// <summary>The sale's line items.</summary>
    List<CreateSaleLineRequest> Lines,
    /// <summary>The payment breakdown of the sale.</summary>
    List<CreateSalePaymentRequest> Payments,
    /// <summary>
    /// Optional fiscal device profile for this sale. <c>null</c> (or empty/whitespace) means
    /// "use the current default profile".
    /// </summary>
    string? FiscalDeviceProfileId = null,
    ManagerApprovalRequest? ManagerApproval = null,
    /// <summary>Ids of parked sales that this sale closes.</summary>
    List<string>? ParkedSaleIds = null,
    /// <summary>The ProCari/cari instruction for this sale. <c>null</c> → no ProCari request.</summary>
    CreateSaleProCariRequest? ProCari = null,
    /// <summary>Per-sale order note. <c>null</c>/blank → nothing.</summary>
    string? OrderNote = null,
    /// <summary>
    /// Loyalty points redemption id. <c>null</c>/blank means the customer is redeeming no points.
    /// </summary>
    string? LoyaltyRedemptionId = null,
    /// <summary>Invoice customer printed on the receipt. <c>null</c> → none.</summary>
    InvoiceCustomerRequest? InvoiceCustomer = null,
    /// <summary>e-Invoice request for this sale. <c>null</c> → no e-invoice document.</summary>
    EInvoiceSaleRequest? EInvoice = null
)
{
    /// <summary>
    /// Composes the domain <see cref="CreateSaleCommand"/>.
    ///
    /// The idempotency key and the resolved scope come in as parameters; the tenant, branch,
    /// terminal, warehouse and cashier of the command are taken from the scope, never from
    /// the body.
    /// </summary>
    public CreateSaleCommand ToCommand(
        string idempotencyKey,
        AuthenticatedScope scope,
        string? creditLimitApprovedByUserId,
        string? negativeStockApprovedByUserId,
        bool deferUntilFiscal = false,
        bool allocateQueueNo = false,
        FiscalInvoiceCustomer? invoiceCustomer = null,
        SaleEInvoicePlan? eInvoice = null)
    {
        // Tenant, branch, device, warehouse and cashier always come from the scope, so a body
        // cannot book a sale to another terminal or cashier. The cashier id also becomes the
        // approver of any ProCari override.
        return new CreateSaleCommand(
            IdempotencyKey: idempotencyKey,
            TenantId: scope.TenantId,
            BranchId: scope.BranchId,
            TerminalId: scope.TerminalId,
            WarehouseId: scope.WarehouseId,
            UserId: scope.UserId,
            ShiftId: ShiftId,
            CustomerId: CustomerId,
            TotalDiscount: new MoneyMinor(TotalDiscount),
            Note: Note,
            Lines: Lines.Select(l => new CreateSaleLine(
                ProductId: l.ProductId,
                Quantity: new QuantityScaled(l.Quantity),
                UnitPriceOverride: l.UnitPriceOverride.HasValue
                    ? new MoneyMinor(l.UnitPriceOverride.Value)
                    : null,
                DiscountAmount: new MoneyMinor(l.DiscountAmount),
                SourceBarcode: l.SourceBarcode,
                // Local POS cashier lines carry no selected modifier tree.
                Modifiers: null,
                VariantId: l.VariantId ?? "",
                ModifierOptionIds: l.ModifierOptionIds,
                IkramAmount: l.IkramAmount.HasValue ? new MoneyMinor(l.IkramAmount.Value) : null,
                IkramReason: l.IkramReason,
                Note: l.Note,
                // A line counts as a scale label only when flagged so and it has a non-blank
                // source barcode.
                ScaleLabel: (l.ScaleLabel ?? false) && !string.IsNullOrWhiteSpace(l.SourceBarcode))).ToList(),
            Payments: Payments.Select(p => new CreateSalePayment(
                Method: p.Method,
                Amount: new MoneyMinor(p.Amount),
                ChangeGiven: new MoneyMinor(p.ChangeGiven),
                Reference: p.Reference,
                // Per-line customer; passed through as sent.
                CustomerId: p.CustomerId,
                DueDate: p.DueDate,
                Note: p.Note,
                Allocations: p.Allocations?
                    .Select(a => new CreateSalePaymentAllocation(
                        a.LineIndex,
                        a.Quantity.HasValue ? new QuantityScaled(a.Quantity.Value) : null,
                        new MoneyMinor(a.Amount)))
                    .ToList(),
                // Post-paid waiter identity, passed through as sent.
                OdenmezKisiId: p.OdenmezKisiId,
                // Tender KOD: trimmed; null/blank → null.
                PaymentMethodKod: string.IsNullOrWhiteSpace(p.PaymentMethodKod)
                    ? null : p.PaymentMethodKod.Trim())).ToList(),
            CreditLimitApprovedByUserId: creditLimitApprovedByUserId,
            NegativeStockApprovedByUserId: negativeStockApprovedByUserId,
            DeferUntilFiscal: deferUntilFiscal,
            AllocateQueueNo: allocateQueueNo,
            ProCari: ProCari == null
                ? null
                : new ProCariSaleRequest(
                    Channel: "POS",
                    Apply: ProCari.Apply,
                    ExpectedDiscountAmount: ProCari.ExpectedDiscountAmount,
                    Override: ProCari.Override == null
                        ? null
                        : new ProCariSaleOverride(
                            ProCari.Override.Kind,
                            ProCari.Override.Amount,
                            ProCari.Override.Reason ?? "",
                            scope.UserId),
                    Precomputed: null),
            OrderNote: OrderNote,
            // Empty/whitespace → no points redemption; otherwise the trimmed redemption id.
            LoyaltyRedemptionId: string.IsNullOrWhiteSpace(LoyaltyRedemptionId) ? null : LoyaltyRedemptionId.Trim(),
            InvoiceCustomer: invoiceCustomer,
            EInvoice: eInvoice);
    }
}

/// <summary>
/// The ProCari instruction of a sale. Apply is a request to use the cari ledger.
/// </summary>
public sealed record CreateSaleProCariRequest(
    bool Apply,
    long? ExpectedDiscountAmount = null,
    ProCariOverrideRequest? Override = null);
