using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.Primitives;
using Drabeno.TokenBridge;

namespace Drabeno.Drivers.Fiscal.TokenXConnect;

/// <summary>
/// Pure mapping from the POS's fiscal sale to Token Yazar Kasa basket/payment codes.
/// </summary>
/// <remarks>
/// Line totals are computed here in minor units, and VAT sections are taken from the
/// device's own section list.
/// </remarks>
public static class TokenSaleMapper
{
    /// <summary>
    /// Fixed namespace for the deterministic UUID v5 basket ids, so the same POS
    /// transaction always maps to the same basket id.
    /// </summary>
    private static readonly Guid BasketNamespace = new("6f4c1c52-9a37-5d0e-8b21-7e3a90c4d5f1");

    /// <summary>The Token basket id for the POS transaction id (stable per sale).</summary>
    public static string BasketIdFor(string deviceTransactionId)
    {
        // A blank id would map every such sale to one shared basket id.
        if (string.IsNullOrWhiteSpace(deviceTransactionId))
        {
            throw new ArgumentException("İşlem kimliği boş olamaz.", nameof(deviceTransactionId));
        }

        return UuidV5(BasketNamespace, deviceTransactionId);
    }

    /// <summary>RFC 4122 name-based UUID (version 5, SHA-1).</summary>
    internal static string UuidV5(Guid ns, string name)
    {
        var nsBytes = ns.ToByteArray();
        // Guid.ToByteArray stores the first three groups little-endian, so swap to network order
        // before hashing; the hash must match any other RFC 4122 v5 implementation.
        SwapGuidByteOrder(nsBytes);

        var nameBytes = Encoding.UTF8.GetBytes(name);
        var data = new byte[nsBytes.Length + nameBytes.Length];
        Buffer.BlockCopy(nsBytes, 0, data, 0, nsBytes.Length);
        Buffer.BlockCopy(nameBytes, 0, data, nsBytes.Length, nameBytes.Length);

        var hash = SHA1.HashData(data);
        var g = new byte[16];
        Array.Copy(hash, 0, g, 0, 16);
        // Keep the top 4 bits of byte 6 as the version nibble 5; the lower 4 hash bits stay, as
        // RFC 4122 requires for name-based ids.
        g[6] = (byte)((g[6] & 0x0f) | 0x50); // version 5
        // Set the top two bits of byte 8 to 10 so the id reads as the RFC 4122 variant.
        g[8] = (byte)((g[8] & 0x3f) | 0x80); // RFC 4122 variant
        // Swap back so the Guid constructor reads the big-endian RFC bytes as the intended text
        // form.
        SwapGuidByteOrder(g);

        // Invariant "D" format gives lowercase hyphenated text, so the same transaction id always
        // yields the same basket id string.
        return new Guid(g).ToString("D", CultureInfo.InvariantCulture);
    }

    /// <summary>First three GUID groups hold the RFC value little-endian → swap to/from .NET byte order.</summary>
    private static void SwapGuidByteOrder(byte[] b)
    {
        (b[0], b[3]) = (b[3], b[0]);
        (b[1], b[2]) = (b[2], b[1]);
        (b[4], b[5]) = (b[5], b[4]);
        (b[6], b[7]) = (b[7], b[6]);
    }

    /// <summary>
    /// The device's payment type for a method, if this POS maps it: code (1=nakit,
    /// 3=kredi kartı, 7=yemek, 20=hediye) and name. Only methods this POS has
    /// a mapping for are listed.
    /// </summary>
    public static (int Code, string Name)? PaymentFor(FiscalPaymentMethod method) => method switch
    {
        FiscalPaymentMethod.Cash => (1, "NAKIT"),
        FiscalPaymentMethod.Card => (3, "KREDI KARTI"),
        FiscalPaymentMethod.MealTicket => (7, "YEMEK KARTI"),
        FiscalPaymentMethod.VoucherGift => (20, "HEDIYE KARTI"),
        _ => null,
    };

    /// <summary>
    /// The device section for a document's VAT, from the Section Report: the requested
    /// section if it carries that rate, otherwise the lowest-numbered section with the rate.
    /// </summary>
    public static SectionInfo? SectionForVat(IReadOnlyList<SectionInfo> sections, int vatBasisPoints, int? requestedDepartmentNo)
    {
        if (requestedDepartmentNo.HasValue)
        {
            var wanted = requestedDepartmentNo.Value;
            var requested = sections.FirstOrDefault(s => s.SectionNo == wanted && s.TaxPercent == vatBasisPoints);
            if (requested is not null)
            {
                return requested;
            }
            // An explicit department is never swapped for another section; if it lacks this rate
            // the caller gets null instead of a silent fallback.
            return null;
        }

        // Order by section number so the fallback is deterministic when several sections share a
        // rate.
        var exact = sections
            .Where(s => s.TaxPercent == vatBasisPoints)
            .OrderBy(s => s.SectionNo)
            .ToList();
        return exact.FirstOrDefault();
    }

    /// <summary>VAT rates the device has sections for — the only rates a sale can use.</summary>
    public static IReadOnlyList<int> DistinctVatRates(IReadOnlyList<SectionInfo> sections) =>
        sections.Select(s => s.TaxPercent).Distinct().OrderBy(x => x).ToList();

    /// <summary>Exact line total in minor units.</summary>
    public static long LineTotal(FiscalItem item) =>
        MoneyMath.MultiplyByQuantity(item.UnitPrice, item.Quantity, RoundingMode.HalfAway).Minor;

    /// <summary>
    /// The device basket item. How the quantity is sent follows <see cref="TokenQuantityMode"/>;
    /// the line total is always the exact one.
    /// </summary>
    /// <returns><c>null</c> if the line total, the quantity or (where sent) the unit price
    /// is outside the device's range.</returns>
    public static BasketItem? ToBasketItem(FiscalItem item, SectionInfo section, TokenQuantityMode mode)
    {
        var lineTotal = LineTotal(item);
        // The device carries amounts as int, so totals above int.MaxValue or non-positive totals
        // cannot be sent.
        if (lineTotal is <= 0 or > int.MaxValue)
        {
            return null;
        }

        // Scaled is the quantity in thousandths, e.g. 2.5 kg is 2500.
        var quantityMilli = item.Quantity.Scaled;
        if (quantityMilli is <= 0 or > int.MaxValue)
        {
            return null;
        }

        // Only whole "Adet" quantities other than one qualify, and only when unit price times
        // count equals the exact line total, e.g. 1250 × 3 = 3750; otherwise the device's own
        // multiplication could differ from the POS total.
        if (mode == TokenQuantityMode.UnitPriceWhenExact
            && quantityMilli != 1000
            && quantityMilli % 1000 == 0
            && string.Equals(UnitName(item.Unit), "Adet", StringComparison.Ordinal)
            && item.UnitPrice.Minor > 0
            && item.UnitPrice.Minor <= int.MaxValue
            && item.UnitPrice.Minor * (quantityMilli / 1000) == lineTotal)
        {
            // A whole countable quantity whose unit price multiplies exactly to the line total.
            return new BasketItem
            {
                Name = item.Name,
                PriceMinor = (int)item.UnitPrice.Minor,
                LineTotalMinor = lineTotal,
                SectionNo = section.SectionNo,
                TaxPercent = section.TaxPercent,
                Unit = "Adet",
                Quantity = (int)quantityMilli,
            };
        }

        // This mode always sends the real unit price, so a unit price out of int range rejects the
        // item rather than falling back.
        if (mode == TokenQuantityMode.UnitPriceWithQuantity)
        {
            if (item.UnitPrice.Minor is <= 0 or > int.MaxValue)
            {
                return null;
            }

            return new BasketItem
            {
                Name = item.Name,
                PriceMinor = (int)item.UnitPrice.Minor,
                LineTotalMinor = lineTotal,
                SectionNo = section.SectionNo,
                TaxPercent = section.TaxPercent,
                Unit = UnitName(item.Unit),
                Quantity = (int)quantityMilli,
            };
        }

        // A single unit sends the line total as price with no label, so the name stays unchanged.
        if (quantityMilli == 1000)
        {
            return new BasketItem
            {
                Name = item.Name,
                PriceMinor = (int)lineTotal,
                LineTotalMinor = lineTotal,
                SectionNo = section.SectionNo,
                TaxPercent = section.TaxPercent,
                Unit = UnitName(item.Unit),
                Quantity = 1000,
            };
        }

        // Other quantities go as one unit priced at the line total, with the real quantity moved
        // into the name, e.g. "Elma 1,25 kg" or "Kalem x3".
        return new BasketItem
        {
            Name = item.Name + " " + QuantityLabel(item),
            PriceMinor = (int)lineTotal,
            LineTotalMinor = lineTotal,
            SectionNo = section.SectionNo,
            TaxPercent = section.TaxPercent,
            Unit = "Adet",
            Quantity = 1000,
        };
    }

    /// <summary>Name-label form of the quantity for the device.</summary>
    internal static string QuantityLabel(FiscalItem item)
    {
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        var milli = item.Quantity.Scaled;
        var unit = UnitName(item.Unit);
        if (milli % 1000 == 0 && string.Equals(unit, "Adet", StringComparison.Ordinal))
        {
            return "x" + (milli / 1000).ToString(tr);
        }

        // tr-TR formatting uses a comma decimal separator; "0.###" drops trailing zeros, so 1500
        // gives "1,5".
        return (milli / 1000m).ToString("0.###", tr) + " " + unit;
    }

    /// <summary>Device unit name: kg, gr, lt, m, or "Adet" for whole countable goods.</summary>
    public static string UnitName(string unit) => (unit ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "kg" or "kgm" or "kilogram" => "kg",
        "gr" or "gram" or "g" => "gr",
        "lt" or "ltr" or "litre" or "l" => "lt",
        "mt" or "metre" or "m" => "m",
        _ => "Adet",
    };

    /// <summary>
    /// Breaks a document's settled total into KDV groups, ordered by rate.
    /// Each group carries its net, VAT and gross amounts (minor units). The discount is
    /// allocated across groups by their gross totals, and VAT is extracted from each
    /// discounted gross group.
    /// </summary>
    public static IReadOnlyList<VatBucket> VatBreakdown(IEnumerable<(long LineTotal, int VatBasisPoints)> lines, long discountMinor)
    {
        var groups = lines
            .GroupBy(l => l.VatBasisPoints)
            .OrderBy(g => g.Key)
            .ToList();

        var grossPerGroup = groups.Select(g => g.Sum(x => x.LineTotal)).ToList();
        // With no discount, or no positive gross to weigh by, every group gets zero and Allocate
        // is not called.
        var discountPerGroup = discountMinor > 0 && grossPerGroup.Sum() > 0
            ? MoneyMath.Allocate(new MoneyMinor(discountMinor), grossPerGroup)
            : grossPerGroup.Select(_ => MoneyMinor.Zero).ToArray();

        var buckets = new List<VatBucket>(groups.Count);
        for (var i = 0; i < groups.Count; i++)
        {
            // VAT is extracted from the discounted gross per group, so net plus VAT equals each
            // group's gross after discount.
            var gross = new MoneyMinor(grossPerGroup[i] - discountPerGroup[i].Minor);
            var rate = new VatRateBp(groups[i].Key);
            var vat = MoneyMath.ExtractVatFromGross(gross, rate, RoundingMode.HalfAway);
            buckets.Add(new VatBucket(rate, gross - vat, vat, gross));
        }

        return buckets;
    }

    /// <summary>When the device recorded a basket, expressed as an offset.</summary>
    public static DateTimeOffset IssuedAt(BasketRecord record) =>
        new DateTimeOffset(DateTime.SpecifyKind(record.FinishedUtc ?? record.CreatedUtc, DateTimeKind.Utc));
}
