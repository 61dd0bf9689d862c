/*
 * Integer rounding and the money arithmetic built on it. The multiply and VAT methods first form a
 * long product of minor units with a quantity or rate, then divide once through DivideRounded, so
 * each result is rounded only once. The rounding mode is chosen by the caller and defaults to
 * HalfEven. Allocate splits a total by weights so that the parts add up exactly to the total.
 */
using System;
using System.Collections.Generic;

namespace Drabeno.Primitives;

public static class MoneyMath
{
    /// <summary>
    /// The four multiply and VAT methods use this mode when the caller passes none.
    /// </summary>
    public const RoundingMode Default = RoundingMode.HalfEven;

    /// <summary>
    /// Rounds the magnitude and then puts the sign back, so rounding is symmetric around zero. Down
    /// truncates toward zero, Up rounds away from zero, and HalfUp rounds halves away from zero.
    /// For 25/10: Down gives 2, Up 3, HalfUp 3 and HalfEven 2, while 35/10 with HalfEven gives 4.
    /// For -25/10, HalfUp gives -3.
    /// </summary>
    public static long DivideRounded(long numerator, long denominator, RoundingMode mode)
    {
        if (denominator == 0)
        {
            throw new DivideByZeroException("Sıfıra bölme");
        }

        // The result is negative when exactly one operand is negative. Math.Abs throws
        // OverflowException for long.MinValue.
        bool isNegative = (numerator < 0) != (denominator < 0);
        long numeratorAbs = Math.Abs(numerator);
        long denominatorAbs = Math.Abs(denominator);
        long div = numeratorAbs / denominatorAbs;
        long rem = numeratorAbs % denominatorAbs;

        // Comparing rem*2 with the divisor shows whether the remainder is below, above or exactly
        // half; only the exact-half case looks at the parity of div.
        long res = mode switch
        {
            RoundingMode.Down => div,
            RoundingMode.Up => rem == 0 ? div : div + 1,
            RoundingMode.HalfUp => rem * 2 >= denominatorAbs ? div + 1 : div,
            RoundingMode.HalfEven => (rem * 2) switch
            {
                { } x when x > denominatorAbs => div + 1,
                { } x when x < denominatorAbs => div,
                _ => div % 2 == 0 ? div : div + 1
            },
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };

        return isNegative ? -res : res;
    }

    /// <summary>
    /// Rounds the price times the quantity, using the given mode.
    /// </summary>
    public static MoneyMinor MultiplyByQuantity(MoneyMinor unitPrice, QuantityScaled qty,
        RoundingMode mode = Default)
    {
        // The divisor is QuantityScaled.ScaleFactor. For example 250 minor × 1500
        // (1.5) = 375000, divided by 1000 gives 375.
        var result = DivideRounded(unitPrice.Minor * qty.Scaled, QuantityScaled.ScaleFactor, mode: mode);
        return new MoneyMinor(result);
    }

    /// <summary>
    /// 10000 basis points is 100%, so 1000 minor at 1800 bp gives 1800000 / 10000 = 180.
    /// </summary>
    public static MoneyMinor MultiplyByRate(MoneyMinor value, VatRateBp rate,
        RoundingMode mode = Default)
    {
        var result = DivideRounded(value.Minor * rate.BasisPoints, VatRateBp.ScaleFactor, mode: mode);
        return new MoneyMinor(result);
    }

    /// <summary>
    /// The gross amount already includes VAT, so dividing by 10000 plus the rate gives the tax
    /// share: 1180 at 1800 bp gives 1180 × 1800 / 11800 = 180.
    /// </summary>
    public static MoneyMinor ExtractVatFromGross(MoneyMinor gross, VatRateBp rate,
        RoundingMode mode = Default)
    {
        var result = DivideRounded(gross.Minor * rate.BasisPoints, VatRateBp.ScaleFactor + rate.BasisPoints,
            mode: mode);
        return new MoneyMinor(result);
    }

    /// <summary>
    /// Uses the same divisor as ExtractVatFromGross: 1180 at 1800 bp gives 11800000 / 11800 = 1000.
    /// </summary>
    public static MoneyMinor NetFromGross(MoneyMinor gross, VatRateBp rate,
        RoundingMode mode = Default)
    {
        var result = DivideRounded(gross.Minor * VatRateBp.ScaleFactor, VatRateBp.ScaleFactor + rate.BasisPoints,
            mode: mode);
        return new MoneyMinor(result);
    }

    // Verilen tutarı ağırlıklar oranında parçalara böler. Kalan kuruşlar en büyük kalandan başlayarak (eşitlikte sıra numarasına göre) dağıtılır.
    public static MoneyMinor[] Allocate(MoneyMinor total, IReadOnlyList<long> weights)
    {
        var totalWeight = 0L;
        foreach (var weight in weights)
        {
            totalWeight += weight;
        }

        // This also rejects an empty list, whose weight total is 0.
        if (totalWeight <= 0)
        {
            throw new ArgumentException("Dağıtım için ağırlık toplamı pozitif olmalıdır", nameof(weights));
        }

        var baseParts = new long[weights.Count];
        var indices = new (int Index, long Remainder)[weights.Count];
        var sum = 0L;

        for (var i = 0; i < weights.Count; i++)
        {
            var numeratorPart = total.Minor * weights[i];
            // Integer division truncates toward zero, so for a negative total each base part is
            // too high and sumDiff comes out negative.
            var baseValue = numeratorPart / totalWeight;
            // Taking the absolute value keeps remainders comparable as magnitudes when the total
            // is negative.
            var remainder = Math.Abs(numeratorPart % totalWeight);
            baseParts[i] = baseValue;
            indices[i] = (i, remainder);
            sum += baseValue;
        }

        // For example, 100 split by [1,1,1] gives bases of 33 with remainder 1 each and sumDiff 1,
        // so index 0 gets the extra unit: [34,33,33]. A total of -100 gives [-34,-33,-33].
        var sumDiff = total.Minor - sum;
        var allocSign = sumDiff < 0 ? -1L : 1L;

        Array.Sort(indices, (a, b) => b.Remainder != a.Remainder ? b.Remainder.CompareTo(a.Remainder) : a.Index.CompareTo(b.Index));

        var cursor = 0;
        // Hands out one unit per step in sorted order, moving sumDiff toward zero; cursor wraps
        // with modulo.
        while (sumDiff != 0 && indices.Length != 0)
        {
            var idx = indices[cursor % indices.Length].Index;
            baseParts[idx] += allocSign;
            sumDiff -= allocSign;
            cursor++;
        }

        return Array.ConvertAll(baseParts, m => new MoneyMinor(m));
    }
}
