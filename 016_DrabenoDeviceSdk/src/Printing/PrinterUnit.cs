namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Hiçbir özelliği olmayan, yalnızca tip olarak bulunan değer.
/// </summary>
public readonly record struct PrinterUnit
{
    /// <summary>Bu tipin tek örneği.</summary>
    public static readonly PrinterUnit Value;
}
