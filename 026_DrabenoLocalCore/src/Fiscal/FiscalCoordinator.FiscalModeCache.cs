namespace Drabeno.LocalCore.Fiscal;

public sealed partial class FiscalCoordinator
{
    // Önbellekteki terminal mali modu kayıtları bu nesille birlikte tutulur; nesil değişince eski kayıt okunmaz.
    private static long _fiscalModeGeneration;

    /// <summary>
    /// Mali cihaz profili ya da ortak-cihaz ayarı değişince çağrılır: tüm koordinatörlerin terminal
    /// mali modu önbelleği bir sonraki okumada yeniden doldurulur.
    /// </summary>
    public static void InvalidateFiscalModeCache() => Interlocked.Increment(ref _fiscalModeGeneration);
}
