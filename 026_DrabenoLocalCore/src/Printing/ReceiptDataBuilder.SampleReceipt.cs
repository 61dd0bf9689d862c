/*
 * Builds a fixed, made-up ReceiptData so that a template can be previewed or test-printed without
 * a sale. A two-line cash sale is the default, and the document type string turns it into a
 * return, gift, purchase, collection, credit or package variant. The template settings decide
 * which optional customer, balance and note fields appear. The caller's timestamp and the
 * settings' footer, QR, title, layout, sections and blocks are passed through unchanged.
 */
using System;
using System.Collections.Generic;
using Drabeno.DeviceSdk.Printing;
using Drabeno.DeviceSdk.Printing.Blocks;
using Drabeno.LocalCore.Receipts;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Printing;

/// <summary>
/// Satış yapmadan fiş tasarımı önizlemesi/yazdırma-testi için örnek veri;
/// <c>Company</c> yalnız gösterim.
/// </summary>
public static partial class ReceiptDataBuilder
{
    /// <summary>
    /// Shared header for every sample built here; LegalTitle, Website and SocialMedia are left
    /// null.
    /// </summary>
    public static readonly ReceiptCompanyInfo SampleCompany = new(
        Name: "DRABENO MERKEZ", LegalTitle: null, Address: "Örnek Mah. Örnek Cad. No:1 Kadıköy/İstanbul",
        Phone: "0212 555 00 00", TaxOffice: "Kadıköy V.D.", TaxNumber: "1234567890", Website: null, SocialMedia: null);

    public static ReceiptData BuildSampleReceipt(ReceiptTemplateSettings settings, string documentType, DateTimeOffset issuedAtLocal)
    {
        // The default lines and VAT buckets agree with the totals set below. Grand total 3750 +
        // 1200 = 4950, bucket nets 3713 + 1000 = 4713, and VAT 37 + 200 = 237. Each bucket's net
        // plus VAT equals its line total (3713 + 37 = 3750, 1000 + 200 = 1200).
        var lines = new List<ReceiptLine>
        {
            new(ProductName: "Domates", Barcode: "8690000000005", Quantity: new QuantityScaled(1500), Unit: "KG",
                UnitPrice: new MoneyMinor(2500), DiscountAmount: MoneyMinor.Zero, VatRate: new VatRateBp(100),
                LineTotal: new MoneyMinor(3750)),
            new(ProductName: "Su 0.5 L", Barcode: null, Quantity: new QuantityScaled(2000), Unit: "ADET",
                UnitPrice: new MoneyMinor(600), DiscountAmount: MoneyMinor.Zero, VatRate: new VatRateBp(2000),
                LineTotal: new MoneyMinor(1200), Note: "Soğuk olsun"),
        };
        var vatBuckets = new List<ReceiptVatBucket>
        {
            new(new VatRateBp(100), Net: new MoneyMinor(3713), Vat: new MoneyMinor(37)),
            new(new VatRateBp(2000), Net: new MoneyMinor(1000), Vat: new MoneyMinor(200)),
        };

        // Any type not listed falls back to Test, including "PAKET_FISI" and "VERESIYE_MAKBUZU";
        // those two differ from Test only through the flags and payment choice below.
        var kind = documentType switch
        {
            "IADE_FISI" => ReceiptKind.Return,
            "HEDIYE_FISI" => ReceiptKind.Gift,
            "ALIS_FISI" => ReceiptKind.Purchase,
            "TAHSILAT_MAKBUZU" => ReceiptKind.Collection,
            _ => ReceiptKind.Test,
        };
        var isPackageSale = documentType == "PAKET_FISI";
        // The package sample shows a customer name whether or not ShowCari is set; other types
        // show it only under ShowCari.
        var customerLabel = settings.ShowCari || isPackageSale ? "Mehmet Kaya" : null;
        // The credit sample puts the whole 4950 on account with no change. Every other type gets a
        // 5000 cash tender with 50 change (5000 − 4950).
        var payments = documentType == "VERESIYE_MAKBUZU"
            ? new List<ReceiptPayment> { new("CREDIT", new MoneyMinor(4950), MoneyMinor.Zero) }
            : new List<ReceiptPayment> { new("CASH", new MoneyMinor(5000), new MoneyMinor(50)) };
        var subTotal = new MoneyMinor(4713);
        var vatTotal = new MoneyMinor(237);
        var grandTotal = new MoneyMinor(4950);
        // The delivery note appears only on the package sample and only when ShowOrderNote is on.
        string? orderNote = isPackageSale && settings.ShowOrderNote ? "Zili çalmayın" : null;
        // Only three kinds override the defaults; Gift and Test keep the default lines, totals and
        // payments.
        switch (kind)
        {
            // A return keeps the lines and totals but lists no payment.
            case ReceiptKind.Return:
                payments = new List<ReceiptPayment>();
                break;
            // A purchase swaps in zero-VAT stock lines totalling 36000 + 8400 = 44400, so subtotal
            // equals grand total and there are no VAT buckets or payments. Under ShowCari the
            // customer name becomes a supplier name.
            case ReceiptKind.Purchase:
                customerLabel = settings.ShowCari ? "Örnek Gıda Tedarik Ltd." : null;
                lines = new List<ReceiptLine>
                {
                    new(ProductName: "Domates", Barcode: null, Quantity: new QuantityScaled(20000), Unit: "KG",
                        UnitPrice: new MoneyMinor(1800), DiscountAmount: MoneyMinor.Zero, VatRate: new VatRateBp(0),
                        LineTotal: new MoneyMinor(36000)),
                    new(ProductName: "Su 0.5 L", Barcode: null, Quantity: new QuantityScaled(24000), Unit: "ADET",
                        UnitPrice: new MoneyMinor(350), DiscountAmount: MoneyMinor.Zero, VatRate: new VatRateBp(0),
                        LineTotal: new MoneyMinor(8400)),
                };
                vatBuckets = new List<ReceiptVatBucket>();
                grandTotal = new MoneyMinor(44400);
                subTotal = grandTotal;
                vatTotal = MoneyMinor.Zero;
                payments = new List<ReceiptPayment>();
                break;
            // A collection receipt has no lines and one cash payment equal to its 125 000 total.
            // Its note replaces any package note set above.
            case ReceiptKind.Collection:
                lines = new List<ReceiptLine>();
                vatBuckets = new List<ReceiptVatBucket>();
                grandTotal = new MoneyMinor(125_000);
                subTotal = grandTotal;
                vatTotal = MoneyMinor.Zero;
                payments = new List<ReceiptPayment> { new("CASH", new MoneyMinor(125_000), MoneyMinor.Zero) };
                orderNote = "Ekim ayı ödemesi";
                break;
        }
        // Bakiye satırı yalnız önizleme için örnek bir değer (1.250 TL).
        MoneyMinor? customerBalance = settings.ShowCari && settings.ShowCariBakiye && kind != ReceiptKind.Purchase
            ? new MoneyMinor(125_000) : null;
        // The caller's local time goes straight into IssuedAtLocal, with no conversion here.
        return new ReceiptData(
            Kind: kind,
            Company: SampleCompany,
            BranchName: "Merkez Şube",
            TerminalName: "Kasa 1",
            CashierName: "Ayşe Yılmaz",
            DocumentNo: "ÖRNEK-000123",
            SaleId: null,
            IssuedAtLocal: issuedAtLocal,
            CustomerName: customerLabel,
            // Paket servisi fişinde örnek müşteri telefonu ve adresi.
            CustomerPhone: isPackageSale ? "0532 111 22 33" : null,
            CustomerBalance: customerBalance,
            Lines: lines,
            SubtotalNet: subTotal,
            TotalDiscount: MoneyMinor.Zero,
            VatBreakdown: vatBuckets,
            TotalVat: vatTotal,
            GrandTotal: grandTotal,
            Payments: payments,
            FiscalReceiptNo: null,
            HeaderText: null,
            IsReprint: false,
            ReprintedAtLocal: null,
            CompanyVisibility: settings.CompanyVisibility,
            Note: orderNote,
            CustomerAddress: isPackageSale ? "Yeni Mah. Gül Sk. No:27 Kat:3 Daire:9 Selçuklu/Konya" : null,
            FooterText: settings.FooterText,
            QrContent: settings.EffectiveQrContent,
            Title: settings.Title,
            FooterText2: settings.FooterText2,
            CustomSections: settings.CustomSections,
            Layout: settings.Layout,
            CustomerBlock: isPackageSale ? new ReceiptCustomerBlock(ReceiptCustomerBlockPosition.AboveLines) : null,
            ProCari: null,
            Blocks: settings.Blocks);
    }
}
