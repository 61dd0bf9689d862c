/*
 * Converts a stored printer profile row into three shapes: an anonymous API object with merged
 * role lists and a hasLogo flag, an SDK device config for connecting, and an SDK receipt profile
 * for layout. The string columns for connection type, cut type and encoding are parsed by
 * exact-match switches that throw on unknown text, so such a row fails conversion instead of
 * getting a fallback. In the receipt profile a paper width of 58 maps to Mm58 and any other width,
 * such as 76, maps to Mm80.
 */
using Drabeno.DeviceSdk.Printing;

namespace Drabeno.LocalCore.Printing;

/// <summary>
/// Row/SDK/DTO dönüşümleri. Saf statik sınıf — test edilebilir, bağımlılık yok.
/// </summary>
public static class PrinterProfileMapper
{
    /// <summary>
    /// Yazıcı satırını API DTO'suna çevirir. Bu okuma path'inde çocukların (printer_profile_roles)
    /// rolleri ile logo kolonu (logo_base64) da dahil edilir.
    /// <paramref name="ownedByThisTerminal"/> = satırın <c>terminal_id</c>'si, çağıran terminalin kendisi ise true.
    /// </summary>
    public static object ToDto(PrinterProfileRow row,
                               IReadOnlyList<string> additionalRoles,
                               bool ownedByThisTerminal = true)
    {
        // AssignedRoles: primary role first, then additional roles (excluding duplicates).
        var assignedRoles = BuildAssignedRoles(row.Role, additionalRoles);

        // An anonymous type is returned, so callers see these property names only after
        // serialization; both the merged assignedRoles and the raw additionalRoles list are sent,
        // and hasLogo is true whenever logoBase64 is non-empty.
        return new
        {
            id = row.Id,
            name = row.Name,
            role = row.Role,
            assignedRoles = assignedRoles,
            additionalRoles = additionalRoles,
            isGlobalDefault = row.IsGlobalDefault,
            isShared = row.IsShared,
            ownedByThisTerminal = ownedByThisTerminal,
            connectionType = row.ConnectionType,
            isDefault = row.IsDefault,
            isActive = row.IsActive,
            windowsPrinterName = row.WindowsPrinterName,
            usbVendorId = row.UsbVendorId,
            usbProductId = row.UsbProductId,
            usbInterface = row.UsbInterface,
            usbEndpoint = row.UsbEndpoint,
            host = row.Host,
            port = row.Port,
            connectTimeoutMs = row.ConnectTimeoutMs,
            printTimeoutMs = row.PrintTimeoutMs,
            paperWidthMm = row.PaperWidthMm,
            charactersPerLine = row.CharactersPerLine,
            encoding = row.Encoding,
            codePageNumber = row.CodePageNumber,
            cutEnabled = row.CutEnabled,
            cutType = row.CutType,
            feedLinesBeforeCut = row.FeedLinesBeforeCut,
            drawerEnabled = row.DrawerEnabled,
            drawerOpenOn = row.DrawerOpenOn,
            drawerPin = row.DrawerPin,
            drawerPulseOnMs = row.DrawerPulseOnMs,
            drawerPulseOffMs = row.DrawerPulseOffMs,
            autoPrint = row.AutoPrint,
            copies = row.Copies,
            headerText = row.HeaderText,
            footerText = row.FooterText,
            hasLogo = !string.IsNullOrEmpty(row.LogoBase64),
            logoBase64 = row.LogoBase64,
            logoWidthPx = row.LogoWidthPx,
            rasterFontScale = row.RasterFontScale,
            rasterFontPt = row.RasterFontPt,
            rowVersion = row.RowVersion,
        };
    }

    /// <summary>
    /// Puts the primary role at index 0, then adds each additional role the first time it appears;
    /// for primary SALE and additional [KITCHEN, SALE, KITCHEN] the result is [SALE, KITCHEN].
    /// </summary>
    private static IReadOnlyList<string> BuildAssignedRoles(string primaryRole, IReadOnlyList<string> additionalRoles)
    {
        var roles = new List<string> { primaryRole };
        // additionalRoles must not be null, since enumerating it here would throw.
        foreach (var r in additionalRoles)
        {
            // Default string equality is ordinal and case-sensitive, so SALE and sale are both
            // kept as separate entries.
            if (!roles.Contains(r))
                roles.Add(r);
        }
        return roles;
    }

    /// <summary>
    /// Yazıcı satırını SDK cihaz konfigürasyonuna çevirir; satırın sahibi olan terminal
    /// <see cref="PrinterDeviceConfig.OwnerTerminalId"/> ile taşınır.
    /// </summary>
    public static PrinterDeviceConfig ToDeviceConfig(PrinterProfileRow row)
    {
        // An unrecognised connection type throws here, before the config object is built.
        var connectionType = ParseConnectionType(row.ConnectionType);
        // Nullable USB identifiers stay null when absent, while interface, port and timeouts are
        // cast directly; the owning terminal id is attached through the init property.
        return new PrinterDeviceConfig(
            connectionType,
            row.WindowsPrinterName,
            row.UsbVendorId.HasValue ? (int)row.UsbVendorId.Value : null,
            row.UsbProductId.HasValue ? (int)row.UsbProductId.Value : null,
            (int)row.UsbInterface,
            row.UsbEndpoint.HasValue ? (int)row.UsbEndpoint.Value : null,
            row.Host,
            (int)row.Port,
            (int)row.ConnectTimeoutMs,
            (int)row.PrintTimeoutMs)
        { OwnerTerminalId = row.TerminalId };
    }

    /// <summary>Yazıcı satırını SDK ReceiptPrinterProfile'a çevirir.</summary>
    public static ReceiptPrinterProfile ToReceiptProfile(PrinterProfileRow row) =>
        new(
            PaperWidth: row.PaperWidthMm == 58 ? PaperWidth.Mm58 : PaperWidth.Mm80,
            CharactersPerLine: (int)row.CharactersPerLine,
            CutType: ParseCutType(row.CutType),
            FeedLinesBeforeCut: (int)row.FeedLinesBeforeCut,
            Copies: (int)row.Copies,
            LogoPng: string.IsNullOrEmpty(row.LogoBase64) ? null : SafeDecodeBase64(row.LogoBase64),
            LogoWidthDots: (int)row.LogoWidthPx,
            RasterFontScale: (int)row.RasterFontScale,
            RasterFontPt: (int)row.RasterFontPt);

    /// <summary>
    /// Matching is exact and case-sensitive: CP857 maps to Cp857, but cp857 throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static ReceiptEncoding ParseEncoding(string value) => value switch
    {
        "CP857" => ReceiptEncoding.Cp857,
        "CP858" => ReceiptEncoding.Cp858,
        "CP1254" => ReceiptEncoding.Cp1254,
        "ISO8859_9" => ReceiptEncoding.Iso8859_9,
        "RASTER_UTF8" => ReceiptEncoding.RasterUtf8,
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Geçersiz karakter seti.")
    };

    public static PrinterConnectionType ParseConnectionType(string value) => value switch
    {
        "WINDOWS_SPOOLER" => PrinterConnectionType.WindowsSpooler,
        "NETWORK_TCP" => PrinterConnectionType.NetworkTcp,
        "USB_DIRECT" => PrinterConnectionType.UsbDirect,
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Geçersiz bağlantı türü.")
    };

    /// <summary>
    /// ToReceiptProfile calls this, so a row whose cut type is not FULL, PARTIAL or NONE makes the
    /// whole receipt profile conversion throw.
    /// </summary>
    public static CutType ParseCutType(string value) => value switch
    {
        "FULL" => CutType.Full,
        "PARTIAL" => CutType.Partial,
        "NONE" => CutType.None,
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, "Geçersiz kesim türü.")
    };

    /// <summary>
    /// Unlike the string parsers, this never throws: 0 gives Pin2, 1 gives Pin5, and any other
    /// number, such as 7 or -1, also falls back to Pin2.
    /// </summary>
    public static DrawerPin ParseDrawerPin(long value) => value switch
    {
        0 => DrawerPin.Pin2,
        1 => DrawerPin.Pin5,
        _ => DrawerPin.Pin2
    };

    /// <summary>
    /// Malformed base64 yields an empty array instead of an exception, so a broken logo column
    /// still produces a receipt profile; this stays distinguishable from a missing logo, which
    /// ToReceiptProfile passes as null.
    /// </summary>
    private static byte[] SafeDecodeBase64(string base64)
    {
        try
        {
            return Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return Array.Empty<byte>();
        }
    }
}
