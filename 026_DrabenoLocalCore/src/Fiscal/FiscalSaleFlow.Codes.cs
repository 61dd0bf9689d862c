namespace Drabeno.LocalCore.Fiscal;

// Satış servisine bağlı olmayan kod yardımcıları; mali koordinatör de kullanır.
public static partial class FiscalSaleFlow
{
    /// <summary>
    /// Hata kodu yazıcının düşük pil/güç kodu mu?
    /// </summary>
    public static bool IsBatteryCode(string? errorCode) =>
        string.Equals(errorCode, "ERR_PRINTER_BATTERY_LOW_POWER", StringComparison.Ordinal);
}
