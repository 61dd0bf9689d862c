/*
 * Turns a sale snapshot and a sending plan into the provider's invoice body. Quantities, amounts
 * and VAT rates are scaled from stored integers to decimals, and the header totals are summed from
 * the mapped lines. The number, date and time are not set here. They are filled later by
 * ApplyNumber, using strings from FormatDate and FormatTime.
 */
using System.Globalization;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.EInvoice.HizliEConnect;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// Satış anlık görüntüsünden eConnect belge modeli. Tutarlar kuruştan TL'ye çevrilir; numara, tarih ve saat
/// gönderime alınırken <see cref="ApplyNumber"/> ile yazılır.
/// </summary>
public static class SaleInvoiceModelMapper
{
    public static InputInvoiceModel Map(SaleEInvoicePlan plan, string localId, SaleSnapshot sale)
    {
        // Satır tutarı KDV hariç net (indirim düşülmüş); birim fiyat bu netin miktara bölümüdür.
        var lines = sale.Lines.Select(l =>
        {
            // Worked example: Quantity 2500 gives 2.5, LineNet 12550 gives 125.50, and VatRateBp
            // 1800 gives a rate of 18. The unit price is then 125.50 / 2.5 = 50.2.
            var quantity = l.Quantity / 1000m;
            var net = l.LineNet / 100m;
            var rate = l.VatRateBp / 100m;
            return new InvoiceLine
            {
                Id = l.LineNo,
                Name = string.IsNullOrWhiteSpace(l.VariantName) ? l.ProductName : $"{l.ProductName} {l.VariantName}",
                QuantityAmount = quantity,
                PriceAmount = quantity == 0 ? 0 : decimal.Round(net / quantity, 8, MidpointRounding.AwayFromZero),
                PriceTotal = net,
                LineTaxes = [new LineTax { TaxCode = EInvoiceConstants.VatTaxCode, TaxBase = net, TaxPerc = rate, TaxAmnt = l.VatAmount / 100m }],
            };
        }).ToList();
        // LineExtension is the sum of line nets. TaxInclusive adds every line's VAT. Allowance and
        // charge are 0 because discounts are already inside the nets, and the payable amount
        // equals TaxInclusive.
        var lineExtension = lines.Sum(l => l.PriceTotal);
        // The null-forgiving operator holds because every mapped line above gets a LineTaxes list.
        var taxInclusive = lineExtension + lines.Sum(l => l.LineTaxes!.Sum(t => t.TaxAmnt));
        return new InputInvoiceModel
        {
            AppType = plan.AppType,
            SourceUrn = plan.SourceUrn,
            DestinationUrn = plan.DestinationAlias,
            LocalId = localId,
            SendType = plan.SendType,
            BranchCode = plan.BranchCode,
            InvoiceModel = new InvoiceModel
            {
                InvoiceHeader = new InvoiceHeader
                {
                    ProfileId = plan.ProfileId,
                    Uuid = localId,
                    LineExtensionAmount = lineExtension,
                    AllowanceTotalAmount = 0,
                    ChargeTotalAmount = 0,
                    TaxInclusiveAmount = taxInclusive,
                    PayableAmount = taxInclusive,
                },
                Customer = sale.Customer is null ? null : MapCustomer(sale.Customer),
                InvoiceLines = lines,
            },
        };
    }

    /// <summary>
    /// The tax number always fills IdentificationId. Only the Company kind gets PartyName, and
    /// every other kind gets the person name fields.
    /// </summary>
    private static InvoiceParty MapCustomer(FiscalInvoiceCustomer c) => new()
    {
        IdentificationId = c.TaxNumber,
        // VKN'li alıcı unvanla, TCKN'li alıcı ad-soyadla taşınır.
        PartyName = c.Kind == FiscalInvoiceCustomerKind.Company ? c.CompanyName : null,
        PersonFirstName = c.Kind == FiscalInvoiceCustomerKind.Company ? null : c.FirstName,
        PersonFamilyName = c.Kind == FiscalInvoiceCustomerKind.Company ? null : c.FamilyName,
        TaxOffice = c.TaxOfficeName,
        Country = c.Country,
        City = c.City,
        District = c.District,
        Address = c.Address,
        Email = c.Email,
        Phone = c.Phone,
    };

    /// <summary>
    /// Creates any missing model or header, then overwrites the number, date and time, so calling
    /// it again replaces the previous values.
    /// </summary>
    public static void ApplyNumber(InputInvoiceModel model, string invoiceId, string issueDate, string issueTime)
    {
        model.InvoiceModel ??= new InvoiceModel();
        model.InvoiceModel.InvoiceHeader ??= new InvoiceHeader();
        model.InvoiceModel.InvoiceHeader.InvoiceId = invoiceId;
        model.InvoiceModel.InvoiceHeader.IssueDate = issueDate;
        model.InvoiceModel.InvoiceHeader.IssueTime = issueTime;
    }

    /// <summary>
    /// Formats the offset value as given, with no time-zone conversion, using invariant digits.
    /// </summary>
    public static string FormatDate(DateTimeOffset local) => local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the 24-hour clock, so 15:05:09 stays 15:05:09.
    /// </summary>
    public static string FormatTime(DateTimeOffset local) => local.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
}
