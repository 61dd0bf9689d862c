/*
 * Maps a ReceiptEncoding choice to a .NET Encoding and to a printer code-page number. Resolve
 * calls EnsureRegistered first, so the legacy code pages are available without caller setup; they
 * print "?" for characters they cannot encode, while RasterUtf8 returns plain UTF-8.
 */
using System.Text;

namespace Drabeno.DeviceSdk.Printing;

public static class TurkishEncoding
{
    private static readonly object RegisterGate = new();
    private static bool _registered;

    public const string TurkishTestPangram = "ÇĞİÖŞÜ çğıöşü İstanbul, Şanlıurfa, Gaziantep";

    public static void EnsureRegistered()
    {
        // Unlocked fast path; the flag is set only after the provider is registered.
        if (_registered)
        {
            return;
        }

        lock (RegisterGate)
        {
            // Checked again under the lock so concurrent first callers register the provider just
            // once.
            if (_registered)
            {
                return;
            }

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _registered = true;
        }
    }

    public static Encoding Resolve(ReceiptEncoding encoding)
    {
        EnsureRegistered();
        var fallback = new EncoderReplacementFallback("?");

        // Any value outside the five listed throws ArgumentOutOfRangeException.
        return encoding switch
        {
            ReceiptEncoding.Cp857 => Encoding.GetEncoding(857, fallback, DecoderFallback.ReplacementFallback),
            ReceiptEncoding.Cp858 => Encoding.GetEncoding(858, fallback, DecoderFallback.ReplacementFallback),
            ReceiptEncoding.Cp1254 => Encoding.GetEncoding(1254, fallback, DecoderFallback.ReplacementFallback),
            ReceiptEncoding.Iso8859_9 => Encoding.GetEncoding(28599, fallback, DecoderFallback.ReplacementFallback),
            ReceiptEncoding.RasterUtf8 => Encoding.UTF8,
            _ => throw new ArgumentOutOfRangeException(nameof(encoding)),
        };
    }

    /// <summary>
    /// Cp1254 and Iso8859_9 share one number; RasterUtf8 and unknown values give 0.
    /// </summary>
    public static int DefaultCodePageNumber(ReceiptEncoding encoding) => encoding switch
    {
        ReceiptEncoding.Cp857 => 13,
        ReceiptEncoding.Cp858 => 19,
        ReceiptEncoding.Cp1254 => 48,
        ReceiptEncoding.Iso8859_9 => 48,
        ReceiptEncoding.RasterUtf8 => 0,
        _ => 0,
    };
}
