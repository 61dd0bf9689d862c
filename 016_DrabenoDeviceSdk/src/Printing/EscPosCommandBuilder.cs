using System;
using System.IO;
using System.Text;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>Ortak ESC/POS yazıcılar için komut baytlarını üreten oluşturucu cephesi.</summary>
public sealed class EscPosCommandBuilder
{
    /// <summary>
    /// Single-byte ESC/POS command prefixes; every command written by this class starts with one of
    /// these.
    /// </summary>
    private const byte ESC = 0x1B;
    private const byte GS = 0x1D;
    private const byte FS = 0x1C;
    private const byte DLE = 0x10;
    private const byte EOT = 0x04;

    /// <summary>
    /// Used only by Text; barcodes and QR data always encode on their own (ASCII or UTF-8),
    /// whatever this is set to.
    /// </summary>
    private readonly Encoding _textEncoding;
    private readonly MemoryStream _buffer = new();

    public EscPosCommandBuilder(Encoding textEncoding)
    {
        _textEncoding = textEncoding;
    }

    /// <summary>
    /// Defaults to ASCII, so any non-ASCII character in Text is replaced by the encoding's
    /// substitute byte.
    /// </summary>
    public EscPosCommandBuilder() : this(Encoding.ASCII)
    {
    }

    /// <summary>Yazıcı durumunu sıfırlar (ESC @).</summary>
    public EscPosCommandBuilder Initialize()
    {
        Write(ESC, 0x40);
        return this;
    }

    /// <summary>Kanji (çift bayt) modunu kapatır (FS.) — "Kod Sayfası Seçme" komutundan önce gerekir.</summary>
    public EscPosCommandBuilder CancelKanjiMode()
    {
        Write(FS, 0x2E);
        return this;
    }

    /// <summary>Karakter tablosunu seçer (ESC t n). <see cref="CancelKanjiMode"/> sonrası çağrılmalı.</summary>
    public EscPosCommandBuilder SelectCodePage(int codePageNumber)
    {
        if (codePageNumber is < 0 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(codePageNumber), "Code page 0-255 aralığında olmalıdır.");
        }

        // The table number goes out as a single byte, hence the 0-255 check above.
        Write(ESC, 0x74, (byte)codePageNumber);
        return this;
    }

    public EscPosCommandBuilder AlignLeft() => Align(TextAlign.Left);

    public EscPosCommandBuilder AlignCenter() => Align(TextAlign.Center);

    public EscPosCommandBuilder AlignRight() => Align(TextAlign.Right);

    public EscPosCommandBuilder Align(TextAlign align)
    {
        byte code = align switch
        {
            TextAlign.Left => 0,
            TextAlign.Center => 1,
            TextAlign.Right => 2,
            _ => throw new ArgumentOutOfRangeException(nameof(align))
        };
        Write(ESC, 0x61, code);
        return this;
    }

    public EscPosCommandBuilder Bold(bool on)
    {
        Write(ESC, 0x45, (byte)(on ? 1 : 0));
        return this;
    }

    public EscPosCommandBuilder Underline(bool on)
    {
        Write(ESC, 0x2D, (byte)(on ? 1 : 0));
        return this;
    }

    /// <summary>A fontu (12x24 nokta) seçer (ESC M 0).</summary>
    public EscPosCommandBuilder FontA()
    {
        Write(ESC, 0x4D, 0x00);
        return this;
    }

    /// <summary>B fontu (9x17 nokta) seçer (ESC M 1).</summary>
    public EscPosCommandBuilder FontB()
    {
        Write(ESC, 0x4D, 0x01);
        return this;
    }

    /// <summary>
    /// Karakter genişliğini (1-8 kat) ve yüksekliğini (1-8 kat) ayarlar (GS !).
    /// </summary>
    public EscPosCommandBuilder SetCharacterSize(int widthMultiplier, int heightMultiplier)
    {
        if (widthMultiplier is < 1 or > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(widthMultiplier));
        }

        if (heightMultiplier is < 1 or > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(heightMultiplier));
        }

        // Width goes in the high nibble and height in the low one, each stored as multiplier minus
        // one: width 2, height 3 gives 0x12.
        var n = (byte)(((widthMultiplier - 1) << 4) | (heightMultiplier - 1));
        Write(GS, 0x21, n);
        return this;
    }

    public EscPosCommandBuilder DoubleWidth(bool on) => SetCharacterSize(on ? 2 : 1, 1);

    public EscPosCommandBuilder DoubleHeight(bool on) => SetCharacterSize(1, on ? 2 : 1);

    public EscPosCommandBuilder DoubleSize(bool on) => SetCharacterSize(on ? 2 : 1, on ? 2 : 1);

    public EscPosCommandBuilder NormalSize() => SetCharacterSize(1, 1);

    /// <summary>Satır aralığını nokta cinsinden ayarlar (ESC 3 n).</summary>
    public EscPosCommandBuilder SetLineSpacing(int n)
    {
        if (n is < 0 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(n));
        }

        Write(ESC, 0x33, (byte)n);
        return this;
    }

    /// <summary>Satır aralığını üreticinin varsayılanına döndürür (ESC 2).</summary>
    public EscPosCommandBuilder DefaultLineSpacing()
    {
        Write(ESC, 0x32);
        return this;
    }

    /// <summary>
    /// Isıtıcı elemanının basma yoğunluğunu ayarlar (ESC 7 n1 n2 n3).
    /// </summary>
    public EscPosCommandBuilder SetPrintDensity(int heatingDots, int heatingTimeUs, int heatingIntervalUs)
    {
        // Each parameter is one byte, so values outside 0-255 are clamped, not rejected.
        Write(ESC, 0x37,
            (byte)Clamp(heatingDots),
            (byte)Clamp(heatingTimeUs),
            (byte)Clamp(heatingIntervalUs));
        return this;
    }

    /// <summary>Metni geçerli kod sayfasıyla yazar.</summary>
    public EscPosCommandBuilder Text(string text)
    {
        // An empty string writes nothing; a null string throws here instead.
        if (text.Length == 0)
        {
            return this;
        }

        var bytes = _textEncoding.GetBytes(text);
        _buffer.Write(bytes, 0, bytes.Length);
        return this;
    }

    /// <summary>Ham bayt dizisini ekler.</summary>
    public EscPosCommandBuilder Raw(byte[] bytes)
    {
        _buffer.Write(bytes, 0, bytes.Length);
        return this;
    }

    /// <summary>Satır besleme ekler (LF).</summary>
    public EscPosCommandBuilder LineFeed(int lines = 1)
    {
        if (lines is < 0 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(lines));
        }

        // Zero lines is allowed and writes nothing.
        for (var i = 0; i < lines; i++)
        {
            _buffer.WriteByte(0x0A);
        }

        return this;
    }

    /// <summary>Belirtilen sayıda satır basıp kağıdı ilerletir (ESC d n).</summary>
    public EscPosCommandBuilder FeedLines(int n)
    {
        if (n is < 0 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(n));
        }

        Write(ESC, 0x64, (byte)n);
        return this;
    }

    /// <summary>Tam kesim yapar (GS V 0).</summary>
    public EscPosCommandBuilder CutFull()
    {
        Write(GS, 0x56, 0x00);
        return this;
    }

    /// <summary>Kısmi kesim yapar (GS V 1).</summary>
    public EscPosCommandBuilder CutPartial()
    {
        Write(GS, 0x56, 0x01);
        return this;
    }

    /// <summary>Profildeki kesim türüne göre kesim uygular (<see cref="CutType.None"/> ise işlem yapmaz).</summary>
    public EscPosCommandBuilder Cut(CutType type)
    {
        return type switch
        {
            CutType.Full => CutFull(),
            CutType.Partial => CutPartial(),
            CutType.None => this,
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };
    }

    /// <summary>
    /// Çekmece açma darbesi gönderir (ESC p m t1 t2). <paramref name="pulseOnMs"/> ve
    /// <paramref name="pulseOffMs"/> milisaniye cinsindendir; protokol 2 ms birimi kullandığından
    /// 0-510 ms aralığındaki değerler küçük bir hata payıyla yuvarlanarak iletilir.
    /// </summary>
    public EscPosCommandBuilder OpenDrawer(DrawerPin pin, int pulseOnMs, int pulseOffMs)
    {
        // Milliseconds are halved with integer division and then clamped, so 5 ms sends 2 and
        // anything above 511 ms sends 255.
        var t1 = (byte)Clamp(pulseOnMs / 2); // Darbe süresi 2 ms birimi
        var t2 = (byte)Clamp(pulseOffMs / 2);
        Write(ESC, 0x70, (byte)pin, t1, t2);
        return this;
    }

    /// <summary>Barkod yüksekliğini nokta cinsinden ayarlar (GS h n).</summary>
    public EscPosCommandBuilder SetBarcodeHeight(int dots)
    {
        // A minimum of 1 keeps the height from being sent as zero.
        Write(GS, 0x68, (byte)Clamp(dots, 1));
        return this;
    }

    /// <summary>Barkod modül genişliğini ayarlar (GS w n, 2-6).</summary>
    public EscPosCommandBuilder SetBarcodeWidth(int width)
    {
        Write(GS, 0x77, (byte)Clamp(width, 2, 6));
        return this;
    }

    /// <summary>Barkod altı metin konumu: 0=yok, 1=üst, 2=alt, 3=her ikisi (GS H n).</summary>
    public EscPosCommandBuilder SetBarcodeTextPosition(int position)
    {
        Write(GS, 0x48, (byte)Clamp(position, 0, 3));
        return this;
    }

    /// <summary>Barkod basar (GS k). UPC/EAN rakam, ITF çift sayıda rakam zorunlu tutulur; CODE39 büyük harfe çevrilir.</summary>
    public EscPosCommandBuilder PrintBarcode(BarcodeSymbology symbology, string data)
    {
        // m values 65-73 are the GS k form with an explicit length byte, which is why the payload
        // length follows m below.
        var (m, payload) = symbology switch
        {
            BarcodeSymbology.UpcA => (65, Encoding.ASCII.GetBytes(RequireDigits(data, "UPC-A", 11, 12))),
            BarcodeSymbology.Ean13 => (67, Encoding.ASCII.GetBytes(RequireDigits(data, "EAN-13", 12, 13))),
            BarcodeSymbology.Ean8 => (68, Encoding.ASCII.GetBytes(RequireDigits(data, "EAN-8", 7, 8))),
            BarcodeSymbology.Code39 => (69, Encoding.ASCII.GetBytes(data.ToUpperInvariant())),
            BarcodeSymbology.Itf => (70, Encoding.ASCII.GetBytes(RequireEvenDigits(data, "ITF"))),
            BarcodeSymbology.Code128 => (73, BuildCode128Payload(data)),
            _ => throw new ArgumentOutOfRangeException(nameof(symbology))
        };

        // The length goes out as a single byte after m, so longer data cannot be expressed.
        if (payload.Length > 255)
        {
            throw new ArgumentException("Barkod verisi 255 bayttan uzun olamaz.", nameof(data));
        }

        Write(GS, 0x6B, (byte)m, (byte)payload.Length);
        _buffer.Write(payload, 0, payload.Length);
        return this;
    }

    /// <summary>
    /// GS ( k parametre paketi gönderir; her paket kendi GS ( k başlığını ve uzunluğunu alır.
    /// </summary>
    private void WriteGsK(byte[] cnFnParams)
    {
        // Length is little-endian in two bytes: 300 bytes of parameters gives pL 44 and pH 1.
        var pL = (byte)(cnFnParams.Length % 256);
        var pH = (byte)(cnFnParams.Length / 256);
        Write(GS, 0x28, 0x6B, pL, pH);
        _buffer.Write(cnFnParams, 0, cnFnParams.Length);
    }

    /// <summary>
    /// QR kod basar (GS ( k, model 2).
    /// </summary>
    public EscPosCommandBuilder PrintQrCode(string content, int moduleSize, QrErrorCorrectionLevel level)
    {
        if (moduleSize is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(moduleSize));
        }

        // QR content is always UTF-8, independent of the builder's text encoding.
        var contentBytes = Encoding.UTF8.GetBytes(content);
        if (contentBytes.Length > 7089)
        {
            throw new ArgumentException("QR içeriği çok uzun.", nameof(content));
        }

        // Order matters: model, module size and error correction are stored first, then the data,
        // and only the final function prints the symbol.
        WriteGsK([0x31, 0x41, 0x32, 0x00]); // Function 165: model seç (model 2)
        WriteGsK([0x31, 0x43, (byte)moduleSize]); // Function 167: modül boyutu
        var levelCode = level switch
        {
            QrErrorCorrectionLevel.L => 0x30,
            QrErrorCorrectionLevel.M => 0x31,
            QrErrorCorrectionLevel.Q => 0x32,
            QrErrorCorrectionLevel.H => 0x33,
            _ => throw new ArgumentOutOfRangeException(nameof(level))
        };
        WriteGsK([0x31, 0x45, (byte)levelCode]); // Function 169: hata düzeltme

        // Three header bytes precede the content, so a 10-byte content makes a 13-byte packet.
        var data = new byte[3 + contentBytes.Length];
        data[0] = 0x31; // Function 180: veri gönder
        data[1] = 0x50;
        data[2] = 0x30;
        Array.Copy(contentBytes, 0, data, 3, contentBytes.Length);
        WriteGsK(data);

        WriteGsK([0x31, 0x51, 0x30]); // Function 181: oluştur ve bas
        return this;
    }

    /// <summary>GS v 0 raster modu ile sıkıştırılmamış bitmap basar.</summary>
    public EscPosCommandBuilder RasterBitmap(int widthDots, int heightDots, byte[] packedBits)
    {
        if (widthDots <= 0 || heightDots <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(widthDots));
        }

        // Rows are padded up to whole bytes: 385 dots wide needs 49 bytes per row.
        var bytesPerRow = (widthDots + 7) / 8;
        // packedBits must hold exactly bytesPerRow times heightDots bytes, including the row
        // padding.
        if (packedBits.Length != bytesPerRow * heightDots)
        {
            throw new ArgumentException("packedBits boyutu widthDots x heightDots ile uyuşmuyor.", nameof(packedBits));
        }

        // Mode byte 0 is followed by width in bytes and height in dots, each as two little-endian
        // bytes.
        Write(GS, 0x76, 0x30, 0x00,
            (byte)(bytesPerRow % 256), (byte)(bytesPerRow / 256),
            (byte)(heightDots % 256), (byte)(heightDots / 256));
        _buffer.Write(packedBits, 0, packedBits.Length);
        return this;
    }

    /// <summary>
    /// Gerçek zamanlı durum sorgu komutu baytları (DLE EOT n) döndürür.
    /// </summary>
    public static byte[] RealTimeStatusQuery(int n) => [DLE, EOT, (byte)n];

    /// <summary>
    /// Returns a copy, so the builder can keep adding after Build.
    /// </summary>
    public byte[] Build() => _buffer.ToArray();

    public int Length => (int)_buffer.Length;

    private void Write(params byte[] bytes) => _buffer.Write(bytes, 0, bytes.Length);

    private static int Clamp(int value, int min = 0, int max = 255) => Math.Clamp(value, min, max);

    private static string RequireDigits(string data, string label, int minLen, int maxLen)
    {
        if (data.Length < minLen || data.Length > maxLen || !IsAllDigits(data))
        {
            throw new ArgumentException($"{label} barkodu {minLen}-{maxLen} haneli rakamlardan oluşmalıdır.", nameof(data));
        }

        return data;
    }

    private static string RequireEvenDigits(string data, string label)
    {
        if (data.Length == 0 || data.Length % 2 != 0 || !IsAllDigits(data))
        {
            throw new ArgumentException($"{label} barkodu çift sayıda rakam içermelidir.", nameof(data));
        }

        return data;
    }

    private static bool IsAllDigits(string s)
    {
        foreach (var c in s)
        {
            if (c is < '0' or > '9')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Code 128 Kod Kümesi B: yazdırılabilir ASCII dizgelerini küçük harf/sayı/sembol olarak basar.</summary>
    private static byte[] BuildCode128Payload(string data)
    {
        // The "{B" prefix selects code set B; characters outside ASCII become the ASCII encoder's
        // substitute byte.
        var ascii = Encoding.ASCII.GetBytes(data);
        var payload = new byte[ascii.Length + 2];
        payload[0] = (byte)'{';
        payload[1] = (byte)'B';
        Array.Copy(ascii, 0, payload, 2, ascii.Length);
        return payload;
    }
}
