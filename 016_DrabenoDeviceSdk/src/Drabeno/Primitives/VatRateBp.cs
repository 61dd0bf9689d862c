/*
 * Holds a VAT rate in basis points; ScaleFactor 10000 stands for 100 percent.
 */
namespace Drabeno.Primitives;

public readonly record struct VatRateBp(int BasisPoints)
{
    public const long ScaleFactor = 10000L;

    public int BasisPoints { get; init; } = BasisPoints;

    public override string ToString() => $"%{BasisPoints / 100}.{BasisPoints % 100:D2}";
}
