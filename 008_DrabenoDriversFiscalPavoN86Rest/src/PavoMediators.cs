namespace Drabeno.Drivers.Fiscal.PavoN86Rest;

/// <summary>
/// PaVo'nun <c>paymentMediators</c> numaraları: <c>1 → Cash payment</c>,
/// <c>2 → Bkm Tech Pos</c>.
/// </summary>
public static class PavoMediators
{
    /// <summary>
    /// These values must match the mediator ids the terminal uses; the card/cash split compares
    /// against BkmTechPos.
    /// </summary>
    public const int Cash = 1;
    public const int BkmTechPos = 2;
}
