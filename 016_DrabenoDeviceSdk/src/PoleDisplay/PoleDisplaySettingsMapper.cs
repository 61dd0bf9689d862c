/*
 * Supplies protocol defaults and normalizes display settings before they are saved. PresetFor
 * searches the static Presets list, and DefaultCodePageCommand picks an escape template for the
 * chosen charset. Sanitize returns a corrected copy of a settings record, and
 * ConnectionFingerprint reduces the link-related fields to one string so that two settings can be
 * compared.
 */
namespace Drabeno.DeviceSdk.PoleDisplay;

public static class PoleDisplaySettingsMapper
{
    /// <summary>
    /// Protokol secince alanlarin doldurulacagi varsayilanlar.
    /// </summary>
    public static PoleDisplayProtocolPreset PresetFor(PoleDisplayProtocol protocol)
    {
        // First throws InvalidOperationException when no preset matches. The list holds exactly
        // one preset each for EscPos, Cd5220, Aedex, Led8 and Custom.
        return Presets.First(p => p.Protocol == protocol);
    }

    /// <summary>
    /// Secilen karakter kumesi icin ekranin kod sayfasini secen varsayilan komut
    /// (ESC t n). Yalniz ESC/POS ve CD5220 icin uretilir; ASCII'de komut gonderilmez.
    /// - CP857: ESC t 13
    /// - CP437: ESC t 0
    /// - CP1254: ESC t 44 (Turkce)
    /// </summary>
    public static string? DefaultCodePageCommand(PoleDisplayProtocol protocol, PoleDisplayCharset charset)
    {
        // Ascii is checked before the protocol, so it yields null for every protocol.
        if (charset == PoleDisplayCharset.Ascii)
        {
            return null;
        }

        // Aedex, Led8, Custom and any other protocol get no default command.
        if (protocol is not (PoleDisplayProtocol.EscPos or PoleDisplayProtocol.Cd5220))
        {
            return null;
        }

        // Verbatim strings keep the backslashes literal, so the results are templates in the \xNN
        // form that PoleDisplayEscapes.Decode parses. A charset not listed here gives null.
        return charset switch
        {
            PoleDisplayCharset.Cp857 => @"\x1Bt\x0D",
            PoleDisplayCharset.Cp437 => @"\x1Bt\x00",
            PoleDisplayCharset.Cp1254 => @"\x1Bt\x2C",
            _ => null,
        };
    }

    /// <summary>
    /// Ayar kaydedilmeden once normalize eder. Gecersiz degerler sessizce
    /// varsayilana ya da izin verilen sinira cekilir.
    /// </summary>
    public static PoleDisplaySettings Sanitize(this PoleDisplaySettings s)
    {
        // Computed once and used three times: Led8 forces one row, a '.' decimal separator and no
        // thousands grouping.
        var led = s.Protocol == PoleDisplayProtocol.Led8;
        // Anything other than exactly ".", including null, becomes ",".
        var decimalSep = s.DecimalSeparator == "." ? "." : ",";
        // The with-expression copies the record, so properties not listed, such as Enabled,
        // Protocol, Parity and Charset, carry over unchanged. Out-of-range numbers are clamped or
        // replaced: Columns 80 becomes 40, a baud rate outside SupportedBaudRates becomes 9600,
        // and DataBits 9 becomes 8. Blank labels fall back to fixed text, while blank welcome
        // lines stay empty. The custom templates only turn null into empty and are not trimmed.
        return s with
        {
            DriverKey = string.IsNullOrWhiteSpace(s.DriverKey) ? "generic-serial" : s.DriverKey.Trim(),
            PortName = string.IsNullOrWhiteSpace(s.PortName) ? null : s.PortName.Trim(),
            BaudRate = PoleDisplaySettings.SupportedBaudRates.Contains(s.BaudRate) ? s.BaudRate : 9600,
            DataBits = s.DataBits is >= 5 and <= 8 ? s.DataBits : 8,
            StopBits = s.StopBits is 1 or 2 ? s.StopBits : 1,
            Columns = Math.Clamp(s.Columns, 4, 40),
            Rows = led ? 1 : Math.Clamp(s.Rows, 1, 4),
            CodePageCommand = string.IsNullOrWhiteSpace(s.CodePageCommand) ? null : s.CodePageCommand.Trim(),
            WelcomeLine1 = (s.WelcomeLine1 ?? string.Empty).Trim(),
            WelcomeLine2 = (s.WelcomeLine2 ?? string.Empty).Trim(),
            TotalLabel = string.IsNullOrWhiteSpace(s.TotalLabel) ? "TOPLAM" : s.TotalLabel.Trim(),
            PaidLabel = string.IsNullOrWhiteSpace(s.PaidLabel) ? "ODENEN" : s.PaidLabel.Trim(),
            ChangeLabel = string.IsNullOrWhiteSpace(s.ChangeLabel) ? "PARA USTU" : s.ChangeLabel.Trim(),
            PaidHoldSeconds = Math.Clamp(s.PaidHoldSeconds, 0, 120),
            // 8 haneli ekranda ondalik ayrac hep nokta, binlik ayrac yok.
            DecimalSeparator = led ? "." : decimalSep,
            ThousandsSeparator = !led && s.ThousandsSeparator,
            WriteTimeoutMs = Math.Clamp(s.WriteTimeoutMs, 100, 10000),
            ReconnectDelayMs = Math.Clamp(s.ReconnectDelayMs, 500, 60000),
            CustomInit = s.CustomInit ?? string.Empty,
            CustomClear = s.CustomClear ?? string.Empty,
            CustomRow1Prefix = s.CustomRow1Prefix ?? string.Empty,
            CustomRow1Suffix = s.CustomRow1Suffix ?? string.Empty,
            CustomRow2Prefix = s.CustomRow2Prefix ?? string.Empty,
            CustomRow2Suffix = s.CustomRow2Suffix ?? string.Empty,
            CustomIndicator = s.CustomIndicator ?? string.Empty,
        };
    }

    /// <summary>
    /// Yalniz baglanti parametreleri: bunlar degisirse ekrana yeniden baglanilir.
    /// Metin/ayrac/zamanlama degisiklikleri bu izi degistirmez.
    /// </summary>
    public static string ConnectionFingerprint(this PoleDisplaySettings s)
    {
        // Values join with '|' through their string forms, and a null PortName becomes an empty
        // field. WriteTimeoutMs and CustomInit are included, so changing them counts as a
        // connection change. ReconnectDelayMs, PaidHoldSeconds and the other custom templates are
        // left out.
        return string.Join('|', s.Enabled, s.DriverKey, s.Protocol, s.PortName, s.BaudRate, s.Parity, s.DataBits,
            s.StopBits, s.Charset, s.CodePageCommand, s.WriteTimeoutMs, s.CustomInit);
    }

    /// <summary>
    /// Initialized once per type. The Led8 entry uses 8 columns, 1 row, '.' and no grouping, which
    /// matches what Sanitize forces for that protocol.
    /// </summary>
    public static IReadOnlyList<PoleDisplayProtocolPreset> Presets { get; } =
    [
        new PoleDisplayProtocolPreset(PoleDisplayProtocol.EscPos,
            "ESC/POS (Epson DM-D uyumlu) — 2x20 VFD",
            "En yaygin dil. US $ x y imlec, 0x0C temizle. Belirsizse ONCE bunu deneyin.",
            Columns: 20, Rows: 2, DecimalSeparator: ",", ThousandsSeparator: true),
        new PoleDisplayProtocolPreset(PoleDisplayProtocol.Cd5220,
            "CD5220 — 2x20 VFD",
            "ESC Q A / ESC Q B satir komutlari. Cin uretimi VFD'lerin cogu bunun klonudur.",
            Columns: 20, Rows: 2, DecimalSeparator: ",", ThousandsSeparator: true),
        new PoleDisplayProtocolPreset(PoleDisplayProtocol.Aedex,
            "Aedex / UTC standart — 2x20",
            "\"!#1\" ust satir, \"!#2\" alt satir. Logic Controls / PD3000 ailesi.",
            Columns: 20, Rows: 2, DecimalSeparator: ",", ThousandsSeparator: true),
        new PoleDisplayProtocolPreset(PoleDisplayProtocol.Led8,
            "8 haneli sayisal LED (ESC Q A + ESC s)",
            "Yalniz rakam gosterir; TOPLAM / TAHSILAT / PARA USTU lambalari. YBL D808 / PD-LED8N ailesi (9600 8N1, cihazda dogrulandi).",
            Columns: 8, Rows: 1, DecimalSeparator: ".", ThousandsSeparator: false, Numeric: true),
        new PoleDisplayProtocolPreset(PoleDisplayProtocol.Custom,
            "Ozel — komut sablonlarini elle gir",
            "Hicbir preset tutmadiysa: init/temizle/satir on-ek ve son-ek dizileri kacis diziliyle girilir.",
            Columns: 20, Rows: 2, DecimalSeparator: ",", ThousandsSeparator: true),
    ];
}
