using System.Security.Cryptography;
using System.Text;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;

namespace Drabeno.Drivers.Fiscal.PlusPay;

/// <summary>
/// Satışın PlusPay siparişine çevrilmesi ve işlem kimliği ↔ sipariş kodu dönüşümü. Ağ ya da disk işi yapmaz.
/// </summary>
public static class PlusPayOrderMapper
{
    /// <summary>Bu sürücünün açtığı her sipariş kodunun öneki.</summary>
    public const string CodePrefix = "MDY-";

    /// <summary>Sipariş kodunun en uzun hali.</summary>
    public const int MaxCodeLength = 50;

    /// <summary>PlusPay'in kabul ettiği KDV oranları (baz puan): %0 (muafiyet koduyla), %1, %10, %20.</summary>
    public static readonly IReadOnlyList<int> AllowedVatBasisPoints = [0, 100, 1000, 2000];

    /// <summary>
    /// İşlem kimliğinin sipariş kodu: [A-Za-z0-9_-] dışındaki her karakter '-' olur ("FTX1#000042" →
    /// "MDY-FTX1-000042"); sığmayan kimlik SHA-256 ile kısaltılır.
    /// </summary>
    public static string CodeFor(string deviceTransactionId)
    {
        var sb = new StringBuilder(CodePrefix);
        foreach (char c in deviceTransactionId)
            sb.Append(char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '-');
        if (sb.Length <= MaxCodeLength)
            return sb.ToString();

        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(deviceTransactionId)));
        return CodePrefix + hash[..(MaxCodeLength - CodePrefix.Length)];
    }

    /// <summary>
    /// <see cref="CodeFor"/>'un tersi: son '-' yeniden '#' olur, yalnız "FTX" ile başlayan ve sonu rakam
    /// olan kodlar için; aksi halde null.
    /// </summary>
    public static string? TransactionIdFromCode(string? code)
    {
        if (code is null || !code.StartsWith(CodePrefix, StringComparison.Ordinal)) return null;
        string body = code[CodePrefix.Length..];
        if (!body.StartsWith("FTX", StringComparison.Ordinal)) return null;
        int sep = body.LastIndexOf('-');
        if (sep < 0) return body;
        string suffix = body[(sep + 1)..];
        return suffix.Length > 0 && suffix.All(char.IsAsciiDigit) ? body[..sep] + '#' + suffix : null;
    }

    /// <summary>Ödeme yönteminin PlusPay ödeme türü ve yöntemi; karşılığı yoksa null.</summary>
    public static (string Type, string Method)? PaymentFor(FiscalPaymentMethod method, PlusPayConnectionOptions options) => method switch
    {
        FiscalPaymentMethod.Card => (options.CardPaymentType, options.CardPaymentMethod),
        FiscalPaymentMethod.Cash => ("CASH", "CASH"),
        _ => null,
    };

    /// <summary>
    /// Kalemleri sipariş satırlarına çevirir; toplam indirim satırlara tutarları oranında dağıtılır, böylece
    /// satırlar toplamı kalemler toplamı eksi indirimdir.
    /// </summary>
    public static List<PlusPayProduct> AggregateProducts(IReadOnlyList<FiscalItem> items, long discountMinor)
    {
        var totals = items.Select(i => MoneyMath.MultiplyByQuantity(i.UnitPrice, i.Quantity, RoundingMode.HalfAwayFromZero).Minor).ToList();
        MoneyMinor[] shares = discountMinor > 0 && totals.Sum() > 0
            ? MoneyMath.Allocate(new MoneyMinor(discountMinor), totals)
            : totals.Select(_ => MoneyMinor.Zero).ToArray();

        return items.Select((item, i) =>
        {
            long line = totals[i] - shares[i].Minor;
            return new PlusPayProduct
            {
                Name = item.Name,
                Quantity = item.Quantity.Scaled / 1000m,
                VatRate = item.VatRate.BasisPoints / 100,
                TotalAmount = PlusPayJson.ToLira(line),
                LineTotalMinor = line,
                VatBasisPoints = item.VatRate.BasisPoints,
            };
        }).ToList();
    }

    /// <summary>Kayıttaki kod, seri no ve toplamla sipariş isteği; %0 satırlara muafiyet kodu eklenir.</summary>
    public static PlusPayOrderRequest BuildOrderRequest(PlusPayOrderRecord record, IReadOnlyList<PlusPayProduct> products, PlusPayConnectionOptions options)
    {
        foreach (var product in products)
            product.VatExemptionCode = product.VatBasisPoints == 0 ? options.ZeroVatExemptionCode : null;
        return new PlusPayOrderRequest
        {
            Code = record.OrderCode,
            SerialNo = record.SerialNo,
            TotalAmount = PlusPayJson.ToLira(record.TotalMinor),
            Products = products.ToList(),
        };
    }

    /// <summary>Oranlara göre artan sırada KDV dökümü; KDV her oran için bir kez brütten ayrılır.</summary>
    public static IReadOnlyList<VatBucket> VatBreakdown(IEnumerable<PlusPayProduct> products) =>
        products.GroupBy(p => p.VatBasisPoints)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var gross = new MoneyMinor(g.Sum(p => p.LineTotalMinor));
                var rate = new VatRateBp(g.Key);
                var vat = MoneyMath.ExtractVatFromGross(gross, rate, RoundingMode.HalfAwayFromZero);
                return new VatBucket(rate, gross - vat, vat, gross);
            })
            .ToList();
}
