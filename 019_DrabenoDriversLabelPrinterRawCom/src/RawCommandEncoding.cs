using System.Text;

namespace Drabeno.Drivers.LabelPrinter.RawCommand;

/// <summary>
/// Ham yazdırma komutlarının kodlanması: Windows-1254 (metindeki Türkçe harfler
/// yazıcılar arasında tutarlı).
/// </summary>
public static class RawCommandEncoding
{
    private static bool _registered;
    private static readonly object RegisterGate = new();

    /// <summary>
    /// Windows-1254 kodlayıcı; kod sayfasında bulunmayan karakterlerin (₺ U+20BA gibi)
    /// yerine <c>?</c> basar. 1254'te bulunan harfler (ö,ş,ç,ğ,ü,ı,İ) olduğu gibi geçer.
    /// </summary>
    public static Encoding Cp1254()
    {
        // Code page 1254 is not built into .NET 8 until the CodePages provider is registered.
        EnsureRegistered();
        // A new Encoding is made on each call; unencodable characters become '?' instead of
        // throwing.
        return Encoding.GetEncoding(1254,
            new EncoderReplacementFallback("?"),
            DecoderFallback.ReplacementFallback);
    }

    private static void EnsureRegistered()
    {
        // The flag is checked again inside the lock, so concurrent first calls register the
        // provider only once.
        if (_registered) return;
        lock (RegisterGate)
        {
            if (_registered) return;
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _registered = true;
        }
    }
}
