namespace Drabeno.Primitives;

/// <summary>
/// How MoneyMath rounds a quotient. Rounding works on absolute values, so Down is toward zero and
/// HalfUp rounds halves away from zero. The other names are aliases of these four.
/// </summary>
public enum RoundingMode
{
    Down,
    Up,
    HalfUp,
    HalfEven,
    Floor = Down,
    AwayFromZero = Up,
    Half = HalfUp,
    HalfAway = HalfUp,
    HalfAwayFromZero = HalfUp,
    MidpointAwayFromZero = HalfUp,
    Nearest = HalfUp,
    HalfToEven = HalfEven
}
