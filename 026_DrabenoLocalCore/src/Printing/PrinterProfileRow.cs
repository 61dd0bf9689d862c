namespace Drabeno.LocalCore.Printing;

/// <summary>
/// A printer profile row as stored in the local database.
/// SQLite stores booleans as INTEGER 0/1, so the raw row surfaces the numeric value;
/// callers should use the <see cref="IsDefault"/> convenience accessor and its siblings.
/// </summary>
public sealed record PrinterProfileRow(
    string Id,
    string TenantId,
    string BranchId,
    string TerminalId,
    string Name,
    string Role,
    string ConnectionType,
    long IsDefaultValue,
    long IsActiveValue,
    string? WindowsPrinterName,
    long? UsbVendorId,
    long? UsbProductId,
    long UsbInterface,
    long? UsbEndpoint,
    string? Host,
    long Port,
    long ConnectTimeoutMs,
    long PrintTimeoutMs,
    long PaperWidthMm,
    long CharactersPerLine,
    string Encoding,
    long CodePageNumber,
    long CutEnabledValue,
    string CutType,
    long FeedLinesBeforeCut,
    long DrawerEnabledValue,
    string DrawerOpenOn,
    long DrawerPin,
    long DrawerPulseOnMs,
    long DrawerPulseOffMs,
    long AutoPrintValue,
    long Copies,
    string? HeaderText,
    string? FooterText,
    string? LogoBase64,
    long LogoWidthPx,
    long RasterFontScale,
    long RasterFontPt,
    long IsGlobalDefaultValue,
    long IsSharedValue,
    string CreatedAt,
    string UpdatedAt,
    long RowVersion)
{
    /// <summary>True when IsDefaultValue is non-zero (SQLite boolean = INTEGER 1/0).</summary>
    public bool IsDefault => IsDefaultValue != 0;

    /// <summary>True when IsActiveValue is non-zero.</summary>
    public bool IsActive => IsActiveValue != 0;

    /// <summary>True when CutEnabledValue is non-zero.</summary>
    public bool CutEnabled => CutEnabledValue != 0;

    /// <summary>True when DrawerEnabledValue is non-zero.</summary>
    public bool DrawerEnabled => DrawerEnabledValue != 0;

    /// <summary>True when AutoPrintValue is non-zero.</summary>
    public bool AutoPrint => AutoPrintValue != 0;

    /// <summary>True when IsGlobalDefaultValue is non-zero.</summary>
    public bool IsGlobalDefault => IsGlobalDefaultValue != 0;

    /// <summary>True when IsSharedValue is non-zero.</summary>
    public bool IsShared => IsSharedValue != 0;
}
