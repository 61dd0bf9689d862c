/*
 * Holds a quantity as a whole count of thousandths, so 1500 means 1.5. It gives long-based
 * addition, subtraction and ordering; MoneyMath.MultiplyByQuantity divides by ScaleFactor.
 */
namespace Drabeno.Primitives;

public readonly record struct QuantityScaled(long Scaled) : IComparable<QuantityScaled>
{
    public const long ScaleFactor = 1000;

    public long Scaled { get; init; } = Scaled;
    public static QuantityScaled Zero => new(0);

    public static QuantityScaled operator +(QuantityScaled a, QuantityScaled b) => new(a.Scaled + b.Scaled);
    public static QuantityScaled operator -(QuantityScaled a, QuantityScaled b) => new(a.Scaled - b.Scaled);

    public int CompareTo(QuantityScaled other) => Scaled.CompareTo(other.Scaled);
    public static bool operator <(QuantityScaled a, QuantityScaled b) => a.Scaled < b.Scaled;
    public static bool operator >(QuantityScaled a, QuantityScaled b) => a.Scaled > b.Scaled;
    public static bool operator <=(QuantityScaled a, QuantityScaled b) => a.Scaled <= b.Scaled;
    public static bool operator >=(QuantityScaled a, QuantityScaled b) => a.Scaled >= b.Scaled;

    public override string ToString()
    {
        var sign = Scaled < 0 ? "-" : string.Empty;
        var abs = Math.Abs(Scaled);
        // 1500 prints as 1.500 and -250 as -0.250, because the sign is taken off before the
        // fraction is padded to three digits.
        return $"{sign}{abs / ScaleFactor}.{abs % ScaleFactor:D3}";
    }
}
