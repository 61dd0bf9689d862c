using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;

namespace Drabeno.Drivers.Fiscal.OdealD2D;

/// <summary>Verdict of a balance check over the issuing-trx rows of a single basket.</summary>
public sealed record OdealVerdict(
    OdealVerdictKind Kind,
    OdealTransactionRow? SuccessRow,
    string Detail);

/// <summary>
/// Pure decision logic over the device-transaction-report rows of one basket — no I/O, so it is
/// fully unit-testable.
/// </summary>
public static class OdealResultEvaluator
{
    /// <summary>
    /// Decides a basket's outcome from its report rows. Cancelled and Completed are returned only
    /// when openOnDevice is false; a null openOnDevice (unknown) never closes the basket.
    /// </summary>
    public static OdealVerdict Evaluate(
        IReadOnlyList<OdealTransactionRow> rows,
        string referenceCode,
        long expectedMinor,
        bool? openOnDevice,
        OdealStatusVocabulary vocab)
    {
        // Keep a row whose reference is empty or EQUALS ours.
        List<OdealTransactionRow> matched = rows
            .Where(r => string.IsNullOrWhiteSpace(r.BasketReferenceCode)
                        || string.Equals(r.BasketReferenceCode, referenceCode, StringComparison.Ordinal))
            .ToList();
        // No row carries our reference or an empty one, so nothing is known yet and the answer is
        // Pending, not Cancelled.
        if (matched.Count == 0)
            return new OdealVerdict(OdealVerdictKind.Pending, null, "raporda satır yok");

        List<OdealTransactionRow> succeeded = matched.Where(r => OdealStatusVocabulary.In(vocab.PaymentSucceeded, r.CurrentStatus)).ToList();
        List<OdealTransactionRow> cancelled = matched.Where(r => OdealStatusVocabulary.In(vocab.PaymentCancelled, r.CurrentStatus)).ToList();
        List<OdealTransactionRow> failed    = matched.Where(r => OdealStatusVocabulary.In(vocab.PaymentFailed, r.CurrentStatus)).ToList();
        // Other holds rows with no recognised payment status. It only picks the message prefix and
        // never drives the verdict.
        List<OdealTransactionRow> other     = matched.Except(succeeded).Except(cancelled).Except(failed).ToList();

        bool basketCompleted = matched.Any(r => OdealStatusVocabulary.In(vocab.BasketCompleted, r.BasketStatus));
        bool basketCancelled = matched.Any(r => OdealStatusVocabulary.In(vocab.BasketCancelled, r.BasketStatus));
        string brief = string.Join(" | ", matched.Select(r => r.Describe()));

        // A success next to a cancellation cannot be settled automatically. It is flagged before
        // any amount check, so a matching total cannot hide it.
        if (succeeded.Count > 0 && cancelled.Count > 0)
            return new OdealVerdict(OdealVerdictKind.Conflict, succeeded[0], "başarılı ve iptal edilmiş ödeme birlikte: " + brief);

        if (succeeded.Count > 0)
        {
            // A succeeded row whose amount we cannot read must never compare equal.
            if (succeeded.Any(r => r.AmountMinor is null))
                return new OdealVerdict(OdealVerdictKind.Conflict, succeeded[0], "başarılı ödemenin tutarı okunamadı: " + brief);

            // Amounts are summed over every succeeded row, because a basket may be paid in several
            // parts. For example, 60.00 + 40.00 TL gives 10000 minor, which equals an expected
            // 10000 and yields Completed.
            long paid = succeeded.Sum(r => r.AmountMinor!.Value);
            if (paid == expectedMinor)
                return new OdealVerdict(OdealVerdictKind.Completed, succeeded[0], brief);
            if (paid > expectedMinor)
                return new OdealVerdict(OdealVerdictKind.Conflict, succeeded[0], $"ödenen {paid} > sepet {expectedMinor}: " + brief);

            // Partial payment so far. A completed basket that is no longer open on the device is
            // taken as done, so a partial of a closed basket is Completed.
            if (basketCompleted && openOnDevice == false)
                return new OdealVerdict(OdealVerdictKind.Completed, succeeded[0],
                    "sepet tamamlandı (kısmi satırlar): " + brief);
            // SuccessRow stays null on Pending, so a partial payment is never treated as the
            // settling row.
            return new OdealVerdict(OdealVerdictKind.Pending, null, $"kısmi ödeme {paid}/{expectedMinor}: " + brief);
        }

        // No succeeded payment. A basket that is completed and no longer open on the device, with
        // no cancelled row and no cancelled basket status, is COMPLETED, not cancelled.
        if (basketCompleted && openOnDevice == false && cancelled.Count == 0 && !basketCancelled)
            return new OdealVerdict(OdealVerdictKind.Completed, matched[0],
                "sepet tamamlandı (ödeme durumu tanınmadı): " + brief);

        // A cancellation counts only once the basket has left the device; while it is still open,
        // a retry may still succeed.
        if ((cancelled.Count > 0 || basketCancelled) && openOnDevice == false)
            return new OdealVerdict(OdealVerdictKind.Cancelled, null, brief);

        // Covers: FAILED rows only, unrecognised statuses, or still open.
        string prefix = other.Count > 0 ? "tanınmayan durum: " : failed.Count > 0 ? "başarısız deneme: " : "";
        return new OdealVerdict(OdealVerdictKind.Pending, null, prefix + brief);
    }
}

/// <summary>
/// Pure mapping from the driver's pure-value sale model to Ödeal's issuing-trx request, plus the
/// transaction-id ↔ referenceCode round trip. No validation of configuration here — that is the
/// driver's job before it ever calls these.
/// </summary>
public static class OdealSaleMapper
{
    /// <summary>Prefix every referenceCode this driver creates carries.</summary>
    public const string ReferencePrefix = "MDY-";

    /// <summary>Longest referenceCode this driver produces.</summary>
    public const int MaxReferenceLength = 50;

    /// <summary>Longest product name sent to Ödeal.</summary>
    public const int MaxNameLength = 255;

    /// <summary>
    /// referenceCode for a transaction id. Every character outside [A-Za-z0-9_-], the device's own
    /// '#' separator included, becomes '-'.
    /// </summary>
    public static string ReferenceFor(string deviceTransactionId)
    {
        // The capacity only presizes the builder. The length is checked after the loop.
        var sb = new StringBuilder(ReferencePrefix, MaxReferenceLength);
        foreach (char c in deviceTransactionId)
            sb.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '-');

        // A short id stays readable and can be reversed by TransactionIdFromReference. A longer
        // one falls through to the hash.
        if (sb.Length <= MaxReferenceLength)
            return sb.ToString();

        // An over-long id is hashed instead: the prefix survives and the rest stays unique.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceTransactionId)));
        // 50 − 4 = 46 hex characters of the SHA-256 are kept, so the result is exactly
        // MaxReferenceLength long.
        return ReferencePrefix + hash[..(MaxReferenceLength - ReferencePrefix.Length)];
    }

    /// <summary>
    /// Inverse of <see cref="ReferenceFor"/> for an id that fit unhashed: "MDY-FTX0123456789-000042"
    /// becomes "FTX0123456789#000042". A hashed reference is not reversible.
    /// </summary>
    public static string? TransactionIdFromReference(string? referenceCode)
    {
        if (referenceCode is null || !referenceCode.StartsWith(ReferencePrefix, StringComparison.Ordinal))
            return null;

        string body = referenceCode[ReferencePrefix.Length..];
        // Only ids starting with "FTX" are reversed, so a hashed or foreign reference gives null
        // rather than a wrong id.
        if (!body.StartsWith("FTX", StringComparison.Ordinal))
            return null;

        // Only the last '-' is turned back into '#'. Earlier '-' characters may have been other
        // characters before ReferenceFor replaced them and cannot be restored.
        int sep = body.LastIndexOf('-');
        if (sep < 0)
            return body; // no separator to restore

        string suffix = body[(sep + 1)..];
        // The part after the separator must be all digits, as in "000042". Anything else is
        // refused rather than guessed at.
        if (suffix.Length == 0 || !suffix.All(char.IsAsciiDigit))
            return null;

        return body[..sep] + '#' + suffix;
    }

    /// <summary>Ödeal payment type for a payment method; null for a method without one.</summary>
    public static string? PaymentTypeFor(FiscalPaymentMethod method) => method switch
    {
        FiscalPaymentMethod.Cash => OdealPaymentType.Cash,
        FiscalPaymentMethod.Card => OdealPaymentType.CreditCard,
        FiscalPaymentMethod.GiftTicket => OdealPaymentType.Gift,
        FiscalPaymentMethod.OpenAccount => OdealPaymentType.OpenAccount,
        _ => null,
    };

    /// <summary>
    /// VAT percentage as a whole <b>number</b>; null for a negative rate or one with a fractional part.
    /// </summary>
    public static int? VatRatio(VatRateBp rate) =>
        rate.BasisPoints >= 0 && rate.BasisPoints % 100 == 0 ? rate.BasisPoints / 100 : null;

    /// <summary>One line's total in minor units: unit price × quantity, rounded.</summary>
    public static long LineTotal(FiscalItem item) =>
        MoneyMath.MultiplyByQuantity(item.UnitPrice, item.Quantity, RoundingMode.HalfAwayFromZero).Minor;

    /// <summary>Basket total after the overall discount, in minor units.</summary>
    public static long TotalMinor(IEnumerable<FiscalItem> items, long discountMinor) =>
        items.Sum(LineTotal) - discountMinor;

    /// <summary>
    /// The basket request for items already mapped by <see cref="BuildItems"/>: the gross price is the
    /// items' sum, each payment becomes one payment option, and <see cref="OdealBasketRequest.PaymentAmount"/>
    /// keeps the payments' total in minor units.
    /// </summary>
    public static OdealBasketRequest BuildBasketRequest(
        string referenceCode,
        string externalDeviceKey,
        string? cashierName,
        IReadOnlyList<OdealItem> items,
        IReadOnlyList<(string Type, long Minor)> payments,
        OdealCustomerAddress customer,
        string? invoiceNote) => new()
    {
        ReceiptInfo = cashierName is null && invoiceNote is null
            ? null
            : new OdealReceiptInfo { SiparisNo = invoiceNote, Garson = cashierName },
        ReferenceCode = referenceCode,
        ExternalDeviceKey = externalDeviceKey,
        Customer = new OdealCustomer { City = customer.City, Town = customer.Town },
        Price = new OdealPrice { GrossPrice = OdealJson.ToLira(items.Sum(i => i.LineTotalMinor)) },
        Items = items.ToList(),
        PaymentOptions = payments.Select(p => new OdealPaymentOption { Amount = OdealJson.ToLira(p.Minor), Type = p.Type }).ToList(),
        PaymentAmount = payments.Sum(p => p.Minor),
    };

    // -- items & VAT -------------------------------------------------------

    /// <summary>
    /// Maps the basket to Ödeal items, refusing up front on anything that cannot be sent — a whole
    /// basket refusal beats a silently partial payment request. An overall
    /// <paramref name="discountMinor"/> is distributed across the items by
    /// <see cref="MoneyMath.Allocate"/> so every item stays strictly positive and the items sum to the
    /// basket total minus the discount.
    /// </summary>
    public static (List<OdealItem>? Items, string? FriendlyError) BuildItems(
        IReadOnlyList<FiscalItem> items, long discountMinor)
    {
        // An empty basket is refused, which also keeps Allocate away from an empty weight list.
        if (items.Count == 0)
            return (null, "Sepette kalem yok.");

        var lineTotals = items.Select(LineTotal).ToList();
        if (lineTotals.Any(t => t <= 0))
            return (null, "Tutarı sıfır ya da eksi olan kalem Ödeal'e gönderilemez.");

        long basketTotal = lineTotals.Sum();
        // The discount must leave at least 0.01 TL. A discount equal to the total would zero every
        // line, so it is rejected here, before any line is looked at.
        if (discountMinor < 0 || discountMinor >= basketTotal)
            return (null, "İndirim tutarı geçersiz (sepet toplamına eşit ya da büyük).");

        // Shares are weighted by line total and add up exactly to discountMinor. With no discount,
        // the shares are zeros so the indexing below still lines up.
        MoneyMinor[] discountShares = discountMinor > 0
            ? MoneyMath.Allocate(new MoneyMinor(discountMinor), lineTotals)
            : lineTotals.Select(_ => MoneyMinor.Zero).ToArray();

        var list = new List<OdealItem>(items.Count);
        for (int i = 0; i < items.Count; i++)
        {
            FiscalItem item = items[i];

            int? ratio = VatRatio(item.VatRate);
            if (ratio is null)
                return (null, $"'{item.Name}': %{(decimal)item.VatRate.BasisPoints / 100:0.##} KDV oranı "
                              + "Ödeal'e gönderilemez (yalnız tam sayı oranlar).");

            long net = lineTotals[i] - discountShares[i].Minor;
            // Allocation can still drive one small line to zero even when the basket total stays
            // positive, so each line is checked again.
            if (net <= 0)
                return (null, "'" + item.Name + "': indirim sonrası kalem tutarı sıfıra düştü; Ödeal en az 0,01 TL ister.");

            // Whole-unit payload for whole quantities; any other line is expressed as a single
            // priced line with the quantity in the name, so the amount stays exact.
            long mills = item.Quantity.Scaled;
            // Scaled counts thousandths. For example, 2.000 is 2000, a whole quantity of 2, while
            // 1.250 kg is not whole.
            bool wholeQuantity = mills > 0 && mills % 1000 == 0;
            long quantity = wholeQuantity ? mills / 1000 : 0;

            string name = CleanName(item.Name);
            string lineRef = "L" + (item.LineNo > 0 ? item.LineNo : i + 1).ToString(CultureInfo.InvariantCulture);

            // Sending per-unit prices is allowed only when net splits evenly. For example, a net
            // of 1001 across 2 units would round, so that line goes out as a single unit at 1001
            // instead.
            if (quantity is >= 1 and <= int.MaxValue && net % quantity == 0)
                list.Add(NewItem((int)quantity, UnitCode(item.Unit), name, lineRef, net / quantity, ratio.Value));
            else
                list.Add(NewItem(1, "C62", Truncate(name + " " + QuantityLabel(item)), lineRef, net, ratio.Value));

            // The net after discount is kept for VAT bucketing. Recomputing quantity × unit price
            // here would differ on the single-line path.
            list[^1].LineTotalMinor = net;
            // The original basis points are stored, not the whole-number ratio, so buckets group
            // on the exact rate.
            list[^1].VatBasisPoints = item.VatRate.BasisPoints;
        }

        return (list, null);
    }

    private static OdealItem NewItem(int quantity, string unitCode, string name, string lineRef,
                                     long unitGrossMinor, int vatRatio) => new()
    {
        Quantity = quantity,
        Product = new OdealProduct
        {
            UnitCode = unitCode,
            Name = Truncate(name),
            ReferenceCode = lineRef,
            Price = new OdealProductPrice { GrossPrice = OdealJson.ToLira(unitGrossMinor), VatRatio = vatRatio, SctRatio = 0 },
        },
    };

    /// <summary>UN/ECE Rec 20 unit code; anything unknown falls back to the countable C62.</summary>
    public static string UnitCode(string? unit) => (unit ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "kg" or "kgm" or "kilogram" => "KGM",
        "gr" or "grm" or "gram" or "g" => "GRM",
        "lt" or "ltr" or "litre" or "l" => "LTR",
        "mt" or "mtr" or "metre" or "m" => "MTR",
        _ => "C62",
    };

    /// <summary>
    /// Quantity text for a line sent as a single priced unit, so the line amount stays exact
    /// instead of being silently rounded to a whole count.
    /// </summary>
    internal static string QuantityLabel(FiscalItem item) =>
        item.Quantity.Scaled % 1000 == 0 && UnitCode(item.Unit) == "C62"
            ? "x" + (item.Quantity.Scaled / 1000).ToString(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))
            : ((decimal)item.Quantity.Scaled / 1000m)
                .ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))
              + " " + UnitCode(item.Unit) switch
              {
                  "KGM" => "kg", "GRM" => "gr", "LTR" => "lt", "MTR" => "m",
                  _ => "adet",
              };

    private static string CleanName(string? name)
    {
        // Line breaks become spaces; a blank name falls back to a placeholder.
        string cleaned = (name ?? string.Empty).ReplaceLineEndings(" ").Trim();
        return cleaned.Length == 0 ? "URUN" : cleaned;
    }

    private static string Truncate(string value) =>
        value.Length <= MaxNameLength ? value : value[..MaxNameLength];

    /// <summary>
    /// VAT buckets for the device command, grouped by rate and ascending by rate.
    /// </summary>
    public static IReadOnlyList<VatBucket> VatBreakdown(IEnumerable<OdealItem> items) =>
        items.GroupBy(i => i.VatBasisPoints)
             .OrderBy(g => g.Key)
             .Select(g =>
             {
                 // Gross per rate is the sum of the net line amounts, so the buckets together
                 // equal the items sent, after discount.
                 var gross = new MoneyMinor(g.Sum(x => x.LineTotalMinor));
                 var vatRate = new VatRateBp(g.Key);
                 // VAT is taken once per bucket rather than per line, which avoids rounding drift
                 // across the lines.
                 MoneyMinor vat = MoneyMath.ExtractVatFromGross(gross, vatRate, RoundingMode.HalfAwayFromZero);
                 return new VatBucket(vatRate, gross - vat, vat, gross);
             })
             .ToList();
}
