using System.Text;
using Drabeno.DeviceSdk.PriceLabelScale;

namespace Drabeno.Drivers.PriceLabelScale.RongtaRls1000;

/// <summary>
/// Rongta terazi dosyaları için metin → byte dönüşümü (test edilebilir, ürün metninden bağımsız).
/// Kodlama seçime bağlıdır (bkz. <c>RongtaTextEncoding</c>); otomatik modda tek baytlık
/// Türkçe Windows-1254 kullanılır.
/// </summary>
public static class RongtaEncoding
{
    /// <summary>Otomatik modda kullanılan kodlama: Windows-1254 (Türkçe ANSI).</summary>
    public const RongtaTextEncoding AutoDefault = RongtaTextEncoding.Windows1254;

    public static Encoding Resolve(RongtaTextEncoding mode)
    {
        // Auto is folded into the default before switching, so Auto and Windows1254 always give
        // the same encoding.
        switch (mode == RongtaTextEncoding.Auto ? AutoDefault : mode)
        {
            case RongtaTextEncoding.Utf8:
                // false omits the BOM, so no preamble bytes would be written if a caller asked for
                // one.
                return new UTF8Encoding(false);
            case RongtaTextEncoding.AsciiTransliterated:
                return Encoding.ASCII;
            case RongtaTextEncoding.Windows1254:
            default:
                // Code page 1254 is not built into .NET; GetEncoding(1254) would throw without the
                // provider registered first.
                EnsureCodePagesRegistered();
                return Encoding.GetEncoding(1254);
        }
    }

    public static byte[] GetBytes(string text, RongtaTextEncoding mode)
    {
        var effective = mode == RongtaTextEncoding.Auto ? AutoDefault : mode;
        // ASCII/AsciiTransliterated: Türkçe karakterler önce ASCII'ye transliterate edildikten
        // SONRA encode edilir — .NET'in varsayılan ASCII fallback'i (tek '?') harfi bilgiyle
        // birlikte yok ediyordu.
        var source = effective == RongtaTextEncoding.AsciiTransliterated ? Transliterate(text) : text;
        // Resolve receives the original mode, not the effective one; it applies the same Auto
        // mapping itself, so the two agree.
        return Resolve(mode).GetBytes(source);
    }

    /// <summary>Aynı metin <paramref name="mode"/> ile gidip gelince bozuluyor mu? (kaynakta olmayan bir '?' oluşursa kayıplıdır)</summary>
    public static bool IsLossless(string text, RongtaTextEncoding mode)
    {
        if (string.IsNullOrEmpty(text)) return true;
        var effective = mode == RongtaTextEncoding.Auto ? AutoDefault : mode;
        // The check must run on the same transliterated text that GetBytes will encode, otherwise
        // Turkish letters would count as lossy in ASCII mode.
        var source = effective == RongtaTextEncoding.AsciiTransliterated ? Transliterate(text) : text;
        var enc = Resolve(mode);
        var roundtrip = enc.GetString(enc.GetBytes(source));
        // A length change also counts as loss, e.g. a surrogate pair coming back as a single
        // replacement character.
        if (roundtrip.Length != source.Length) return false;
        for (int i = 0; i < source.Length; i++)
            if (roundtrip[i] == '?' && source[i] != '?') return false;
        return true;
    }

    private static readonly object RegLock = new();
    private static bool _registered;

    /// <summary>Windows-1254 gibi .NET'in varsayılan olarak sunmadığı kod sayfalarını kullanabilmek için
    /// kod sayfası sağlayıcısını bir kez kaydeder.</summary>
    private static void EnsureCodePagesRegistered()
    {
        // Double-checked locking; RegisterProvider is called at most once per process even under
        // concurrent first use.
        if (_registered) return;
        lock (RegLock)
        {
            if (_registered) return;
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            _registered = true;
        }
    }

    /// <summary>Türkçe karakterlerin ASCII karşılıkları.</summary>
    private static readonly (char From, char To)[] TransliterationMap =
    {
        ('Ç', 'C'), ('ç', 'c'), ('Ğ', 'G'), ('ğ', 'g'), ('İ', 'I'), ('ı', 'i'), ('Ö', 'O'), ('ö', 'o'),
        ('Ş', 'S'), ('ş', 's'), ('Ü', 'U'), ('ü', 'u'), ('Â', 'A'), ('â', 'a'), ('Î', 'I'), ('î', 'i'),
        ('Û', 'U'), ('û', 'u'),
    };

    /// <summary>
    /// Türkçe karakterleri ASCII karşılıklarına çevirir:
    /// Ç→C, Ğ→G, İ→I, Ö→O, Ş→S, Ü→U (küçük harfler de karşılık gelir). Tablonun dışındaki
    /// karakterler olduğu gibi kalır.
    /// </summary>
    private static string Transliterate(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            foreach (var (from, to) in TransliterationMap)
                if (chars[i] == from) { chars[i] = to; break; }
        return new string(chars);
    }
}
