/*
 * Holds everything needed to print one receipt as an immutable record, keeping the item, VAT and
 * payment lists alongside totals computed elsewhere, and can check whether those stored totals
 * agree with the lists.
 */
using Drabeno.DeviceSdk.Printing.Blocks;
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing;

public sealed record ReceiptData(
    ReceiptKind Kind,
    ReceiptCompanyInfo Company,
    string? BranchName,
    string? TerminalName,
    string? CashierName,
    string? DocumentNo,
    string? SaleId,
    DateTimeOffset IssuedAtLocal,
    string? CustomerName,
    string? CustomerPhone,
    MoneyMinor? CustomerBalance,
    IReadOnlyList<ReceiptLine> Lines,
    MoneyMinor SubtotalNet,
    MoneyMinor TotalDiscount,
    IReadOnlyList<ReceiptVatBucket> VatBreakdown,
    MoneyMinor TotalVat,
    MoneyMinor GrandTotal,
    IReadOnlyList<ReceiptPayment> Payments,
    string? FiscalReceiptNo,
    string? HeaderText,
    string? FooterText,
    string? QrContent,
    bool IsReprint,
    DateTimeOffset? ReprintedAtLocal,
    ReceiptCompanyVisibility? CompanyVisibility = null,
    string? Note = null,
    string? CustomerAddress = null,
    string? Title = null,
    string? FooterText2 = null,
    IReadOnlyList<ReceiptCustomSection>? CustomSections = null,
    ReceiptLayoutOptions? Layout = null,
    ReceiptCustomerBlock? CustomerBlock = null,
    int? QueueNo = null,
    string? Locale = null,
    ReceiptProCari? ProCari = null,
    IReadOnlyList<ReceiptBlock>? Blocks = null,
    bool IsNonFiscal = false,
    ReceiptEDocumentKind? NonFiscalEDocument = null)
{
    /// <summary>
    /// Returns true at the first failed check, so a caller learns that something disagrees but not
    /// which total.
    /// </summary>
    public bool HasTotalMismatch()
    {
        var vatTotal = MoneyMinor.Zero;
        foreach (var v in VatBreakdown) vatTotal += v.Vat;
        if (vatTotal != TotalVat) return true;
        // Discount is not part of this sum: SubtotalNet 1000 plus TotalVat 180 must equal
        // GrandTotal 1180.
        if (SubtotalNet + TotalVat != GrandTotal) return true;
        // Payments are compared only for fiscal sales; other kinds skip this check.
        if (Kind == ReceiptKind.SaleFiscal)
        {
            MoneyMinor paid = MoneyMinor.Zero;
            // Paying 1200 with 20 change counts as 1180. An empty Payments list counts as zero
            // paid.
            foreach (var p in Payments) paid += p.Amount - p.ChangeGiven;
            if (paid != GrandTotal) return true;
        }
        return false;
    }
}
