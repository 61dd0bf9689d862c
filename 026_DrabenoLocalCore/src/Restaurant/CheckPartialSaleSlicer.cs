using Drabeno.Primitives;

namespace Drabeno.LocalCore.Restaurant;

/// <summary>
/// Checkin kısmi satışındaki harcama → adetler dağılımı (salt fonksiyonlar)
///
/// Ödeme ekranı: toplam harcamayı kısmı ödeme satırlarına böl; kredi akışı: toplam tutarı hesaptaki
/// kalan adetlere dağıt — iki delik da aynı problemi çözer. Tutar önce tüm kalan
/// tutara göre payla dağıtılır, ortaya çıkan pay tam adetlerle fiyatlandırılır.
/// </summary>
public static class CheckPartialSaleSlicer
{
    /// <summary>Hesap kalemi.</summary>
    public const string KindLine = "Line";

    /// <summary>Veresiye/hesap tutar ödemesi; nominal adet her zaman 1.</summary>
    public const string KindCharge = "Charge";

    /// <summary>Kalanın tutarı: kalemlerin satılmamış net tutarlarının toplamı.</summary>
    public static long RemainingAmount(IReadOnlyList<Item> items)
    {
        return items.Sum(Weight);
    }

    /// <summary>Kalandan <paramref name="amount"/> kadar al; payı tüm kalan tutara göre dağıt.</summary>
    public static IReadOnlyList<Slice> SliceShare(IReadOnlyList<Item> items, long amount)
    {
        var weights = items.Select(Weight).ToList();
        long remaining = weights.Sum();
        // The amount must be between 1 and the remaining balance.
        if (amount <= 0 || amount > remaining)
        {
            throw new ArgumentOutOfRangeException(nameof(amount));
        }

        var shares = MoneyMath.Allocate(new MoneyMinor(amount), weights);
        var slices = new List<Slice>();
        for (int i = 0; i < items.Count; i++)
        {
            long taken = shares[i].Minor;
            // Items with no share produce no slice.
            if (taken <= 0)
            {
                continue;
            }

            var item = items[i];
            long left = Math.Max(0, item.Quantity - item.SoldQuantity);
            // Quantity is proportional to the share, rounded, then held between 1 and the unsold
            // quantity. Left 3000, weight 900 and taken 300 give 1000. With nothing unsold, a
            // nominal 1 is used.
            long quantity = left <= 0 ? 1 : Math.Clamp(DivideRounded(left * taken, weights[i]), 1, left);
            slices.Add(new Slice(item, quantity, taken, Price(quantity, taken)));
        }

        return slices;
    }

    /// <summary>
    /// Kalanın tamamını kapat: payı düşen kalemler tüm kalan adetleriyle fiyatlandırılır;
    /// payı düşmeyen, hiç satılmamış kalemler birim fiyatla ve tam indirimle eklenir.
    /// </summary>
    public static IReadOnlyList<Slice> SliceRemainder(IReadOnlyList<Item> items, long amount, Func<Item, long> unitPriceOf)
    {
        var weights = items.Select(Weight).ToList();
        long remaining = weights.Sum();
        if (amount <= 0 || amount > remaining)
        {
            throw new ArgumentOutOfRangeException(nameof(amount));
        }

        var shares = MoneyMath.Allocate(new MoneyMinor(amount), weights);
        var slices = new List<Slice>();
        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            long taken = shares[i].Minor;
            long left = Math.Max(0, item.Quantity - item.SoldQuantity);
            if (taken > 0)
            {
                // A shared item gives up all of its unsold quantity, and at least 1.
                long quantity = Math.Max(1, left);
                slices.Add(new Slice(item, quantity, taken, Price(quantity, taken)));
                continue;
            }

            if (item.SoldQuantity == 0 && item.SoldAmount == 0 && left > 0)
            {
                // Negative unit prices are clamped to zero.
                long unit = Math.Max(0, unitPriceOf(item));
                long gross = Gross(unit, left);
                // The discount equals the gross, so these untouched items close at zero net.
                slices.Add(new Slice(item, left, 0,
                    [new Piece(left, unit, gross)]));
            }
        }

        return slices;
    }

    /// <summary>
    /// Kalemin brüt tutarı için birim fiyat: <c>gross = round(unit · quantity / 1000)</c>.
    /// Önce tam bölünen birim fiyat; yoksa 1000'den büyük adette tam parçalar + kalan parça;
    /// o da olmazsa yukarı yuvarlanan birim fiyat, fark kalemin indirimi olarak geçer.
    /// </summary>
    public static IReadOnlyList<Piece> Price(long quantity, long amount)
    {
        if (quantity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(quantity));
        }

        if (amount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount));
        }

        long? unit = ExactUnit(quantity, amount);
        if (unit is { } exact)
        {
            return [new Piece(quantity, exact, 0)];
        }

        // >1000 adette: tam bölüm yoksa iki parça (baştaki tam parçalar + kalan parça).
        if (quantity > 1_000)
        {
            // Using quantity − 1 keeps the tail between 1 and 1000. For quantity 2500 and amount
            // 1001: head 2000 at 400 gives 800, and tail 500 at 402 gives 201.
            long full = (quantity - 1) / 1_000;
            long head = full * 1_000;
            long tail = quantity - head;
            long divided = amount * 1_000 / quantity;

            // Baştaki tam parçalar tutarın tamamını karşılamamalı; kalan parçaya pay kalmalı.
            if (divided * full >= amount)
            {
                divided--;
            }
            if (divided > 0)
            {
                long rest = amount - divided * full;
                if (rest > 0 && ExactUnit(tail, rest) is { } exactTail)
                {
                    return [new Piece(head, divided, 0), new Piece(tail, exactTail, 0)];
                }
            }
        }

        // This is the ceiling unit. The loop covers half-up edge cases, so the discount
        // (overshoot) is never negative. In the 3000/1000 case it is unit 334 with discount 2.
        long best = (amount * 1_000 + quantity - 1) / quantity;
        while (Gross(best, quantity) < amount)
        {
            best++;
        }

        return [new Piece(quantity, best, Gross(best, quantity) - amount)];
    }

    private static long? ExactUnit(long quantity, long amount)
    {
        // A half-up gross can equal amount only for units near amount·1000/quantity, so four
        // candidates are tried. With quantity 3000 and amount 1000, units 333 and 334 give 999 and
        // 1002, so there is no exact unit.
        long center = amount * 1_000 / quantity;
        for (long candidate = Math.Max(1, center - 1); candidate <= center + 2; candidate++)
        {
            if (Gross(candidate, quantity) == amount)
            {
                return candidate;
            }
        }

        return null;
    }

    private static long Gross(long unitPrice, long quantity)
    {
        return MoneyMath.MultiplyByQuantity(new MoneyMinor(unitPrice), new QuantityScaled(quantity), RoundingMode.HalfUp).Minor;
    }

    /// <summary>Hesap kalemi: toplam adet, net tutar (brüt − indirim), şimdiye kadar satılan.</summary>
    public sealed record Item(string Kind, string Id, long Quantity, long NetAmount, long SoldQuantity, long SoldAmount);

    /// <summary>Birimi PosOrderLine'a dönen dar fatura parçası.</summary>
    public sealed record Piece(long Quantity, long UnitPrice, long Discount);

    /// <summary>Kalemden ayrılan parça: parçaları tek fatura halinde fiyatlandırılmış hali.</summary>
    public sealed record Slice(Item Item, long Quantity, long Amount, IReadOnlyList<Piece> Pieces);

    /// <summary>
    /// The weight is clamped so oversold items never lower the remaining balance.
    /// </summary>
    private static long Weight(Item i) => Math.Max(0, i.NetAmount - i.SoldAmount);

    private static long DivideRounded(long numerator, long denominator) =>
        denominator <= 0 ? 0 : (numerator + (denominator / 2)) / denominator;
}
