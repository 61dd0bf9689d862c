/*
 * Holds a printer profile's full settings as one immutable value: the connection (Windows printer
 * name, USB identifiers, or network host and port), timeouts, paper and text layout, cutting and
 * cash-drawer behaviour, copies, header, footer and logo, and role assignments.
 */
using System.Collections.Generic;

namespace Drabeno.LocalCore.Printing;

/// <summary>
/// Only the last three parameters have defaults (scale 1, point size 0, not shared), so callers may
/// omit them; the nullable connection fields may be null, while UsbInterface and Port always carry
/// a value. As a record, two requests with equal members compare equal.
/// </summary>
public sealed record UpsertPrinterProfileRequest(
    string Name,
    string Role,
    string ConnectionType,
    bool IsDefault,
    bool IsActive,
    string? WindowsPrinterName,
    long? UsbVendorId,
    long? UsbProductId,
    long UsbInterface,
    long? UsbEndpoint,
    string? Host,
    int Port,
    int ConnectTimeoutMs,
    int PrintTimeoutMs,
    int PaperWidthMm,
    int CharactersPerLine,
    string Encoding,
    int CodePageNumber,
    bool CutEnabled,
    string CutType,
    int FeedLinesBeforeCut,
    bool DrawerEnabled,
    string DrawerOpenOn,
    int DrawerPin,
    int DrawerPulseOnMs,
    int DrawerPulseOffMs,
    bool AutoPrint,
    int Copies,
    string? HeaderText,
    string? FooterText,
    string? LogoBase64,
    int LogoWidthPx,
    bool IsGlobalDefault,
    IReadOnlyList<string> AdditionalRoles,
    long? RowVersion,
    int RasterFontScale = 1,
    int RasterFontPt = 0,
    bool IsShared = false);
