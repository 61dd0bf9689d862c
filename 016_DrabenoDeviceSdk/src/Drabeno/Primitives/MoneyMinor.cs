/*
 * Holds a money amount as a whole count of minor units, 100 per major unit, so that sums,
 * differences and comparisons are done on long integers. MoneyMath produces and uses these values.
 */
namespace Drabeno.Primitives;

public readonly record struct MoneyMinor(long Minor) : IComparable<MoneyMinor>
{
    public const long ScaleFactor = 100;

    public long Minor { get; init; } = Minor;
    public static MoneyMinor Zero => new(0);

    public static MoneyMinor operator +(MoneyMinor a, MoneyMinor b) => new(a.Minor + b.Minor);
    public static MoneyMinor operator -(MoneyMinor a, MoneyMinor b) => new(a.Minor - b.Minor);
    public static MoneyMinor operator -(MoneyMinor a) => new(-a.Minor);

    public int CompareTo(MoneyMinor other) => Minor.CompareTo(other.Minor);
    public static bool operator <(MoneyMinor a, MoneyMinor b) => a.Minor < b.Minor;
    public static bool operator >(MoneyMinor a, MoneyMinor b) => a.Minor > b.Minor;
    public static bool operator <=(MoneyMinor a, MoneyMinor b) => a.Minor <= b.Minor;
    public static bool operator >=(MoneyMinor a, MoneyMinor b) => a.Minor >= b.Minor;

    public override string ToString()
    {
        var sign = Minor < 0 ? "-" : string.Empty;
        var abs = Math.Abs(Minor);
        // The sign is written apart from the magnitude, so -5 prints as -0.05; D2 pads the minor
        // part to two digits.
        return $"{sign}{abs / ScaleFactor}.{abs % ScaleFactor:D2}";
    }
}
