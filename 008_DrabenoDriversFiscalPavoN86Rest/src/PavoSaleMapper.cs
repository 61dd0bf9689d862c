using System;
using System.Collections.Generic;
using System.Linq;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;

namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// Drabeno'in fiscal köprü modelini PaVo'nun kendi sözleşmesine çevirir.
/// </summary>
public static class PavoSaleMapper
{
    /// <summary>
    /// Minor units are hundredths; for example 12345 becomes 123.45.
    /// </summary>
    public static decimal Money(Drabeno.Primitives.MoneyMinor value) => value.Minor / 100m;

    /// <summary>
    /// Scaled quantities are thousandths; for example 1500 becomes 1.5.
    /// </summary>
    public static decimal Quantity(Drabeno.Primitives.QuantityScaled value) => value.Scaled / 1000m;

    /// <summary>
    /// Only 20%, 10% and 1% rates (in basis points) have a code; any other rate gives null, which
    /// the caller has to handle.
    /// </summary>
    public static string? TaxGroupCode(VatRateBp rate) => rate.BasisPoints switch
    {
        2000 => "KDV20",
        1000 => "KDV10",
        100 => "KDV1",
        _ => null,
    };

    /// <summary>
    /// Drabeno'in birim kodlarını PaVo'nun kendi kodlarına çevirir.
    /// Bilinmeyen birim <c>C62</c> (adet) olarak gider.
    /// </summary>
    public static string UnitCode(string unit) => (unit ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "kg" or "kgm" or "kilogram" => "KGM",
        "gr" or "gram" or "g" => "GRM",
        "lt" or "ltr" or "litre" or "l" => "LTR",
        "ml" => "MLT",
        "mt" or "metre" or "m" => "MTR",
        "cm" => "CMT",
        "m2" => "MTK",
        "m3" => "MTQ",
        "pk" or "paket" => "PA",
        "kutu" or "koli" => "BX",
        _ => "C62",
    };

    /// <summary>
    /// Ödeme yöntemi → PaVo <c>paymentMediatorId</c>.
    /// <para>
    /// 1 Cash, 2 Bkm Tech Pos. Bilinmeyen yöntemde <c>null</c>.
    /// </para>
    /// </summary>
    public static int? MediatorFor(FiscalPaymentMethod method) => method switch
    {
        FiscalPaymentMethod.Cash => PavoMediators.Cash,
        FiscalPaymentMethod.Card => PavoMediators.BkmTechPos,
        _ => null,
    };

    /// <summary>
    /// Fatura müşterisini PaVo müşteri tarafına çevirir. Şahısta ad/soyad, firmada firma adı
    /// ve vergi dairesi gider.
    /// </summary>
    public static PavoCustomerParty? CustomerParty(FiscalInvoiceCustomer? customer)
    {
        // No customer means no customer party is sent.
        if (customer == null)
        {
            return null;
        }
        // Any kind other than Individual is treated as corporate, so only one name set is filled
        // and the other is sent as null.
        var individual = customer.Kind == FiscalInvoiceCustomerKind.Individual;
        return new PavoCustomerParty(
            individual ? PavoPartyKind.Individual : PavoPartyKind.Corporate,
            customer.TaxNumber,
            customer.Country,
            customer.City,
            customer.District,
            FirstName: individual ? customer.FirstName : null,
            FamilyName: individual ? customer.FamilyName : null,
            CompanyName: individual ? null : customer.CompanyName,
            TaxOfficeName: individual ? null : customer.TaxOfficeName,
            Address: customer.Address,
            EMail: customer.Email,
            Phone: customer.Phone);
    }

    /// <summary>
    /// Seçilen kart okuma yolları → PaVo <c>slots</c>. Bilinmeyenler atlanır; liste boş kalırsa <c>null</c>.
    /// </summary>
    public static IReadOnlyList<string>? SelectedSlots(IReadOnlyList<string>? slots)
    {
        // Null or empty means no slot restriction is sent.
        if (slots == null || slots.Count == 0)
        {
            return null;
        }
        var mapped = new List<string>(slots.Count);
        foreach (var slot in slots)
        {
            // Matching ignores case and surrounding spaces; unknown names are dropped, and
            // duplicates are dropped by the check below.
            var pavo = slot.Trim().ToLowerInvariant() switch
            {
                "contactless" => "rf",
                "chip" => "icc",
                "magstripe" => "magneticStripe",
                "qr" => "qr",
                "manual" => "manual",
                _ => null,
            };
            if (pavo != null && !mapped.Contains(pavo))
            {
                mapped.Add(pavo);
            }
        }
        // QR seçiliyse manuel giriş çıkarılır.
        if (mapped.Contains("qr") && mapped.Contains("manual"))
        {
            mapped.Remove("manual");
        }
        // Null rather than an empty list, so a selection that maps to nothing is treated the same
        // as no selection.
        return mapped.Count == 0 ? null : mapped;
    }

    /// <summary>
    /// Kart ödemesinin referansı. İşlem numarası yoksa ödeme kart referansı sayılmaz.
    /// </summary>
    public static CardPaymentRef? CardRef(PavoAddedPayment payment)
    {
        // Only payments with online data can carry a card reference.
        var online = payment.OnlinePayment;
        if (online == null)
        {
            return null;
        }
        // The first non-blank of the three identifiers wins, in this order.
        var transaction = FirstNonEmpty(online.AcquirerTransaction, online.Online, online.TransactionNo);
        if (transaction == null)
        {
            return null;
        }
        return new CardPaymentRef(
            int.TryParse(online.AcquirerId, out var acquirer) ? acquirer : 0,
            transaction,
            FromDecimal(payment.PaymentAmount),
            online.AuthorizationCode);
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Alınmamış ödemeler arasında bankanın reddettiği son kart ödemesini bulur; kod ve açıklamayı döner.
    /// </summary>
    public static (string Code, string Description)? FindCardDecline(
        IReadOnlyList<PavoAddedPayment>? payments)
    {
        if (payments == null)
        {
            return null;
        }
        // Payments that were actually collected are excluded, so a declined attempt followed by a
        // successful retry is not reported.
        var taken = TakenPayments(payments).Select(static p => p.Id).ToHashSet();
        // The last match is used, so the most recent decline wins. Blank, "00" and the literal
        // text "null" are not declines, and neither are statuses 2 or 10.
        var pending = payments.LastOrDefault(p => p.OnlinePayment is
        {
            ResponseCode: { } redCode
        }
            && !string.IsNullOrWhiteSpace(redCode)
            && redCode != "00"
            && !string.Equals(redCode, "null", StringComparison.OrdinalIgnoreCase)
            && p.StatusId is not (2 or 10)
            && !taken.Contains(p.Id));
        var online = pending?.OnlinePayment;
        if (online == null)
        {
            return null;
        }
        // Çok satırlı açıklama tek satırda birleştirilir.
        var text = (online.ResponseDescription ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // For example "Limit\n yetersiz\n" becomes "Limit · yetersiz".
        var joined = string.Join(" · ", text);
        return (online.ResponseCode, string.IsNullOrWhiteSpace(joined) ? "Banka ödemeyi onaylamadı" : joined);
    }

    /// <summary>
    /// Rounds half away from zero; for example 10.005 becomes 1001 and -10.005 becomes -1001. The
    /// cast overflows past long range.
    /// </summary>
    public static MoneyMinor FromDecimal(decimal value) =>
        new((long)decimal.Round(value * 100m, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Alınan ödemelerden kartla (online ya da Bkm Tech Pos) alınan tutarlar.
    /// </summary>
    public static IReadOnlyList<MoneyMinor> CollectedCardAmounts(IReadOnlyList<PavoAddedPayment>? payments)
    {
        // A payment counts as card if it has online data or uses the Bkm Tech Pos mediator; the
        // cash filter below is the exact complement, so every taken payment lands in exactly one
        // list.
        return TakenPayments(payments)
            .Where(p => p.OnlinePayment != null || p.PaymentMediatorId == PavoMediators.BkmTechPos)
            .Select(p => FromDecimal(p.PaymentAmount)).ToList();
    }

    /// <summary>
    /// Alınan ödemelerden nakit tutarlar.
    /// </summary>
    public static IReadOnlyList<MoneyMinor> CollectedCashAmounts(IReadOnlyList<PavoAddedPayment>? payments)
    {
        return TakenPayments(payments)
            .Where(p => p.OnlinePayment == null && p.PaymentMediatorId != PavoMediators.BkmTechPos)
            .Select(p => FromDecimal(p.PaymentAmount)).ToList();
    }

    /// <summary>
    /// Gerçekten alınmış ödemeler: ödeme işlemi, iade kaydı değil, durumu 2 ya da 10 ve
    /// başka bir kayıtla geri alınmamış.
    /// </summary>
    private static IEnumerable<PavoAddedPayment> TakenPayments(IReadOnlyList<PavoAddedPayment>? payments)
    {
        if (payments == null || payments.Count == 0)
        {
            return Array.Empty<PavoAddedPayment>();
        }
        // Any payment pointing at another one through RelatedPaymentId cancels that payment.
        var reversed = payments
            .Where(p => p.RelatedPaymentId != null)
            .Select(p => p.RelatedPaymentId!.Value)
            .ToHashSet();
        // Only operation type 1 counts. Linked records are excluded, as are payments cancelled by
        // a later record.
        return payments.Where(p => p.OperationTypeId == 1
            && p.RelatedPaymentId == null
            && p.StatusId is 2 or 10
            && !reversed.Contains(p.Id));
    }

    /// <summary>Alınan ödemeler.</summary>
    public static IReadOnlyList<PavoAddedPayment> TakenPaymentsOf(IReadOnlyList<PavoAddedPayment>? payments)
    {
        return TakenPayments(payments).ToList();
    }

    private static bool HasTakenPayment(IReadOnlyList<PavoAddedPayment>? payments)
    {
        return TakenPayments(payments).Any();
    }

    /// <summary>
    /// Satışın nihai sınıflandırması.
    /// </summary>
    public enum SaleOutcome
    {
        /// <summary>Belge ya da satış numarası olan tamamlanmış durum.</summary>
        Completed,

        /// <summary>Ödeme alınmadan kapanmış ya da iptal edilmiş satış.</summary>
        NotCompleted,

        /// <summary>
        /// Sonuç belli değil; bekleyen komut sonradan geçebilir.
        /// </summary>
        Uncertain,
    }

    public static SaleOutcome Classify(PavoSaleData data)
    {
        // Only a document with a non-blank invoice number counts.
        var hasDocument = data.FinancialDocuments?
            .Any(d => !string.IsNullOrWhiteSpace(d.InvoiceNo)) == true;
        var hasPayment = HasTakenPayment(data.AddedPayments);
        // Status numbers not listed here, and listed cases whose conditions fail, fall through to
        // Uncertain.
        switch (data.StatusId)
        {
            case 4: // Belge bekleniyor
            case 5: // Belge oluşturuldu
            case 6: // Tamamlandı
            case 18: // İmzalandı
            case 20: // Belge onaylandı
                // A finished status still needs a document or a sale number before it counts as
                // completed.
                if (hasDocument || !string.IsNullOrWhiteSpace(data.SaleNumber))
                {
                    return SaleOutcome.Completed;
                }
                break;
            case 13: // Ödemeler iptal edildi
            case 11: // İptal edildi
                // A cancelled sale with money still collected stays Uncertain, so the payment is
                // not lost.
                if (!hasPayment)
                {
                    return SaleOutcome.NotCompleted;
                }
                break;
            case 1: // Askıya alındı
            case 2: // Ödeme bekleniyor
            case 7: // Satıştan vazgeçildi
            case 23: // Tamamlanmamış satış
                // These open or abandoned states count as not completed only when neither a
                // payment nor a document exists.
                if (!hasPayment && !hasDocument)
                {
                    return SaleOutcome.NotCompleted;
                }
                break;
        }
        return SaleOutcome.Uncertain;
    }

    /// <summary>
    /// Belirsiz satışın durumunu, belge numarasını ve tahsil edilen tutarı özetler.
    /// </summary>
    public static string DescribeUncertainty(PavoSaleData data)
    {
        var document = data.FinancialDocuments?.FirstOrDefault(d => !string.IsNullOrWhiteSpace(d.InvoiceNo))?.InvoiceNo;
        // Sums the raw decimal amounts of taken payments; no conversion to minor units is done
        // here.
        var paid = TakenPayments(data.AddedPayments).Sum(p => p.PaymentAmount);
        return $"durum={StatusName(data.StatusId) ?? data.StatusId.ToString()} "
            + $"belgeNo={document ?? "-"} tahsilEdilen={paid} saleNumber={data.SaleNumber ?? "-"}";
    }

    /// <summary>
    /// PaVo satış durum numarasının adı; bilinmeyen numarada <c>null</c>.
    /// </summary>
    public static string? StatusName(int statusId) => statusId switch
    {
        1 => "Askıya alındı",
        2 => "Ödeme bekleniyor",
        3 => "Belge oluşturuluyor",
        4 => "Belge bekleniyor",
        5 => "Belge oluşturuldu",
        6 => "Tamamlandı",
        7 => "Satıştan vazgeçildi",
        8 => "Belge oluşturulamadı",
        9 => "İmzalanıyor",
        10 => "İmzalama başarısız",
        11 => "İptal edildi",
        12 => "Ödemeler iptal ediliyor",
        13 => "Ödemeler iptal edildi",
        14 => "Ödeme iptali başarısız",
        15 => "Belge iptal ediliyor",
        16 => "Belge iptali başarısız",
        17 => "Belge iptali bekleniyor",
        18 => "İmzalandı",
        20 => "Belge onaylandı",
        21 => "Belge onaylanmadı",
        23 => "Tamamlanmamış satış",
        _ => null,
    };

    /// <summary>
    /// PaVo'nun <c>taxes[]</c> listesini KDV kırılımlarına çevirir (matrah = toplam − vergi).
    /// </summary>
    public static IReadOnlyList<VatBucket> VatBuckets(IReadOnlyList<PavoTax>? taxes)
    {
        if (taxes == null || taxes.Count == 0)
        {
            return Array.Empty<VatBucket>();
        }
        var buckets = new List<VatBucket>(taxes.Count);
        foreach (var tax in taxes)
        {
            // Both values are rounded to minor units before subtracting, so net plus VAT always
            // equals gross exactly.
            var gross = FromDecimal(tax.TotalAmount);
            var vat = FromDecimal(tax.TotalTaxAmount);
            buckets.Add(new VatBucket(
                new VatRateBp((int)decimal.Round(tax.TaxRate * 100m, MidpointRounding.AwayFromZero)),
                new MoneyMinor(gross.Minor - vat.Minor),
                vat,
                gross));
        }
        return buckets;
    }
}
