using System.Globalization;

using Drabeno.LocalCore.EInvoice.HizliEConnect;

namespace Drabeno.LocalCore.EInvoice;

/// <summary>
/// Checks an e-Belge model against the issuer sale before anything that can mint a legal document number. A valid envelope with absurd
/// totals would otherwise consume an official number and ask the customer to pay what the sale never said — prevention over reconciliation.
/// </summary>
public static class EInvoiceModelValidator
{
    /// <summary>
    /// This is one kuruş, applied separately to each comparison below.
    /// </summary>
    public const decimal Tolerance = 0.01m;

    /// <returns>A human reason for a total mismatch, or null when the model agrees with the sale.</returns>
    public static string? Validate(InputInvoiceModel model, long expectedPayableKurus)
    {
        var invoice = model.InvoiceModel;
        var header = invoice?.InvoiceHeader;
        if (invoice is null || header is null) return "e-Belge modeli eksik (başlık yok).";
        var lines = invoice.InvoiceLines ?? [];
        if (lines.Count == 0) return "e-Belgede satır yok.";
        if (model.AppType == 3 && header.ProfileId != "EARSIVFATURA")
            return "e-Arşiv belgesinin profili EARSIVFATURA olmalı.";
        if (model.AppType == 1 && header.ProfileId is not ("TEMELFATURA" or "TICARIFATURA"))
            return "e-Fatura belgesinin profili TEMELFATURA olmalı.";
        if (model.AppType == 1 && string.IsNullOrWhiteSpace(model.DestinationUrn))
            return "e-Fatura için alıcı etiketi (DestinationUrn) boş.";
        // The ETTN must parse as a GUID, not merely be non-blank.
        if (string.IsNullOrWhiteSpace(header.Uuid) || !Guid.TryParse(header.Uuid, out _))
            return "ETTN (UUID) geçersiz.";
        if (string.IsNullOrWhiteSpace(model.LocalId)) return "LocalId boş.";

        // A customer needs a counterparty that matches its VKN/TCKN shape: a TC person number travels in person fields, a VKN in the party title.
        var customer = invoice.Customer;
        var customerId = customer?.IdentificationId;
        // char.IsAsciiDigit rejects non-ASCII Unicode digits that char.IsDigit would accept.
        if (customer is null || customerId is not { Length: 10 or 11 } || !customerId.All(char.IsAsciiDigit))
            return "Alıcı VKN/TCKN geçersiz (10 ya da 11 hane olmalı).";
        if (customerId.Length == 11 &&
            (string.IsNullOrWhiteSpace(customer.PersonFirstName) || string.IsNullOrWhiteSpace(customer.PersonFamilyName)))
            return "TCKN'li alıcıda ad ve soyad zorunlu.";
        if (customerId.Length == 10 && string.IsNullOrWhiteSpace(customer.PartyName))
            return "VKN'li alıcıda unvan zorunlu.";

        decimal lineTotal = 0, lineTax = 0;
        foreach (var line in lines)
        {
            var where = string.Create(CultureInfo.InvariantCulture, $"Satır {line.Id}");
            if (line.QuantityAmount <= 0) return $"{where}: miktar sıfırdan büyük olmalı.";
            if (line.PriceAmount < 0 || line.PriceTotal < 0 || line.AllowanceAmount < 0)
                return $"{where}: negatif tutar.";

            // For example, 12.345 × 3 = 37.035 rounds away from zero to 37.04. With a 2.00
            // allowance, PriceTotal must be 35.04 ± 0.01.
            var expectedGross = decimal.Round(line.PriceAmount * line.QuantityAmount, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(expectedGross - (line.AllowanceAmount ?? 0m) - line.PriceTotal) > Tolerance)
                return $"{where}: birim fiyat × miktar − iskonto ({expectedGross - (line.AllowanceAmount ?? 0m):0.00}) satır tutarını ({line.PriceTotal:0.00}) tutmuyor.";

            // Exactly one entry must have code 0015. Other tax codes are allowed and still count
            // toward lineTax.
            var vat = (line.LineTaxes ?? []).Where(t => t.TaxCode == "0015").ToList();
            if (vat.Count != 1) return $"{where}: tek bir KDV (0015) kaydı olmalı.";
            var tax = vat[0];
            if (Math.Abs(tax.TaxBase - line.PriceTotal) > Tolerance)
                return $"{where}: KDV matrahı satır tutarına eşit değil.";
            // For example, a base of 100.00 at 20% must declare 20.00 ± 0.01.
            if (Math.Abs(decimal.Round(tax.TaxBase * tax.TaxPerc / 100, 2, MidpointRounding.AwayFromZero) - tax.TaxAmnt) > Tolerance)
                return $"{where}: KDV tutarı matrah × oranı tutmuyor.";
            if (tax.TaxPerc == 0 && string.IsNullOrWhiteSpace(tax.TaxExemCode))
                return $"{where}: KDV %0 satırda istisna kodu zorunlu.";
            lineTotal += line.PriceTotal;
            // Every line tax is summed here, not only VAT, because the tax-inclusive check
            // compares against all declared taxes.
            lineTax += (line.LineTaxes ?? []).Sum(t => t.TaxAmnt);
        }

        // A missing LineExtensionAmount fails here as well as a wrong one.
        if (header.LineExtensionAmount is not { } doc || Math.Abs(doc - lineTotal) > Tolerance)
            return string.Create(CultureInfo.InvariantCulture, $"Satır toplamı ({lineTotal:0.00}) belge mal/hizmet toplamını ({header.LineExtensionAmount:0.00}) tutmuyor.");

        // The document-level allowance/charge totals close the algebra (line total + charges − allowances = exclusive amount)
        // and the tax-inclusive amount adds the VAT the UBL declared — PayableAmount alone would pass a broken exclusive amount.
        decimal allowances = header.AllowanceTotalAmount ?? 0, charges = header.ChargeTotalAmount ?? 0;
        if (allowances < 0 || charges < 0) return "Belge iskonto/artırım toplamı negatif olamaz.";
        // For example, 100.00 − 5.00 + 0.00 = 95.00. With 19.00 VAT, TaxInclusiveAmount must be
        // 114.00.
        var expectedExclusive = doc - allowances + charges;
        if (header.TaxInclusiveAmount is not { } inclusive || Math.Abs(inclusive - (expectedExclusive + lineTax)) > Tolerance)
            return string.Create(CultureInfo.InvariantCulture, $"Vergiler dahil toplam ({header.TaxInclusiveAmount:0.00}) vergi hariç toplam + KDV toplamını ({expectedExclusive + lineTax:0.00}) tutmuyor.");
        // The sale total arrives in kuruş, so 12345 becomes 123.45.
        var expected = expectedPayableKurus / 100m;
        // PayableAmount must equal the inclusive total plus any declared rounding, checked before
        // it is compared with the sale.
        if (header.PayableAmount is not { } payable ||
            Math.Abs(payable - (inclusive + (header.PayableRoundingAmount ?? 0))) > Tolerance)
            return string.Create(CultureInfo.InvariantCulture, $"Ödenecek tutar ({header.PayableAmount:0.00}) vergiler dahil toplamı ({inclusive:0.00}) tutmuyor.");
        if (Math.Abs(payable - expected) > Tolerance)
            return string.Create(CultureInfo.InvariantCulture, $"Ödenecek tutar ({payable:0.00}) satış toplamına ({expected:0.00}) eşit değil.");
        return null;
    }
}
