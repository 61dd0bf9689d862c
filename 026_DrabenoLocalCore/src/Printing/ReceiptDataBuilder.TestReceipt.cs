/*
 * Builds a printer check receipt from connection and printer settings; ReceiptStrings supplies the
 * texts for the requested locale. A multi-line summary of connection, paper width, charset and
 * code page travels as the header text. Two fixed lines with matching VAT buckets and totals fill
 * the item, VAT and payment sections.
 */
using System;
using System.Collections.Generic;
using Drabeno.DeviceSdk.Printing;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Printing;

/// <summary>
/// Bağlantı/kağıt/karakter kümesi doğrulama fişi.
/// </summary>
public static partial class ReceiptDataBuilder
{
    /// <param name="locale">
    /// Fiş dil kodu; metinler ve <see cref="ReceiptData.Locale"/> buna göre seçilir.
    /// </param>
    public static ReceiptData BuildTestReceipt(
        string tenantName, string? branchName, string? terminalName, string? cashierName,
        PaperWidth paperWidth, ReceiptEncoding encoding, int codePageNumber,
        string connectionLabel, string? host, int? port, string? windowsPrinterName,
        DateTimeOffset issuedAtLocal,
        string? locale = null)
    {
        // The same localized set supplies every label and the footer, and its Locale value is what
        // the receipt carries as Locale.
        var rs = ReceiptStrings.For(locale);
        // Only the tenant name is printed as company information; all other company fields are
        // null.
        var company = new ReceiptCompanyInfo(
            Name: tenantName, LegalTitle: null,
            Address: null, Phone: null, TaxOffice: null, TaxNumber: null, Website: null, SocialMedia: null);

        // Optional rows appear only when they have a value: printer name and host when non-empty,
        // port when set. The paper width reads 58 only for Mm58 and 80 for any other value. The
        // encoding prints under its enum name. The last rows put Turkish letters and a formatted
        // amount on paper so it shows whether the chosen code page prints them.
        var testInfo =
            $"{rs.TestTitle}\n{rs.TestConnection}: {connectionLabel}\n" +
            (string.IsNullOrEmpty(windowsPrinterName) ? string.Empty : $"{rs.TestPrinter}: {windowsPrinterName}\n") +
            (string.IsNullOrEmpty(host) ? string.Empty : $"IP: {host}\n") +
            (port.HasValue ? $"Port: {port.Value}\n" : string.Empty) +
            $"{rs.TestPaperWidth}: {(paperWidth == PaperWidth.Mm58 ? 58 : 80)} mm\n" +
            $"{rs.TestCharset}: {encoding}\n" +
            $"Code Page: {codePageNumber}\n\n" +
            $"{rs.TestTurkishChars}:\nÇĞİÖŞÜ çğıöşü İstanbul, Şanlıurfa, Gaziantep\n1.250,00 TL";

        // Line totals are 25000 and 6238; their sum, 31238, is the grand total below.
        var lines = new List<ReceiptLine>
        {
            new(ProductName: rs.TestProductA, Barcode: "8690000000005", Quantity: new QuantityScaled(2000), Unit: "ADET",
                UnitPrice: new MoneyMinor(12500),
                DiscountAmount: MoneyMinor.Zero, VatRate: new VatRateBp(2000),
                LineTotal: new MoneyMinor(25000)),
            new(ProductName: rs.TestProductB, Barcode: null, Quantity: new QuantityScaled(1250), Unit: "KG",
                UnitPrice: new MoneyMinor(4990),
                DiscountAmount: MoneyMinor.Zero, VatRate: new VatRateBp(100),
                LineTotal: new MoneyMinor(6238)),
        };

        var vatBuckets = new List<ReceiptVatBucket>
        {
            new(new VatRateBp(2000), Net: new MoneyMinor(20833), Vat: new MoneyMinor(4167)),
            new(new VatRateBp(100), Net: new MoneyMinor(6176), Vat: new MoneyMinor(62)),
        };

        // The constants match the buckets. Subtotal is 20833 + 6176 = 27009, VAT is 4167 + 62 =
        // 4229, and grand total is 27009 + 4229 = 31238.
        const long subTotal = 27009;
        const long discount = 0;
        const long vat = 4229;
        const long grand = 31238;

        // The connection summary travels in HeaderText. The single cash payment equals the
        // grand total, so there is no change.
        return new ReceiptData(
            Kind: ReceiptKind.Test,
            Company: company,
            BranchName: branchName,
            TerminalName: terminalName,
            CashierName: cashierName,
            DocumentNo: "TEST-00000001",
            SaleId: null,
            IssuedAtLocal: issuedAtLocal,
            CustomerName: null,
            CustomerPhone: null,
            CustomerBalance: null,
            Lines: lines,
            SubtotalNet: new MoneyMinor(subTotal),
            TotalDiscount: new MoneyMinor(discount),
            VatBreakdown: vatBuckets,
            TotalVat: new MoneyMinor(vat),
            GrandTotal: new MoneyMinor(grand),
            Payments: new List<ReceiptPayment> { new("CASH", new MoneyMinor(grand), MoneyMinor.Zero) },
            FiscalReceiptNo: null,
            HeaderText: testInfo,
            FooterText: rs.TestPassed,
            QrContent: null,
            IsReprint: false,
            ReprintedAtLocal: null,
            Locale: rs.Locale);
    }
}
