/*
 * Holds a label printer profile's settings as one positional record: connection details, command
 * language, label size and print tuning.
 */
namespace Drabeno.LocalCore.Labels;

/// <summary>
/// The first ten parameters have no defaults. The rest default to a 203 dpi, 50 x 30 mm label with
/// no gap, offset or feed, a scale of 1, and one copy, active and not the default. RowVersion stays
/// null unless supplied.
/// </summary>
public sealed record UpsertLabelPrinterProfileRequest(
    string? Name,
    string? BranchId,
    string? ConnectionType,
    string? WindowsPrinterName,
    string? DriverName,
    string? NetworkHost,
    int? NetworkPort,
    int? UsbVendorId,
    int? UsbProductId,
    string? CommandLanguage,
    int Dpi = 203,
    decimal DefaultWidthMm = 50,
    decimal DefaultHeightMm = 30,
    string? SensorType = null,
    decimal GapMm = 0,
    decimal GapOffsetMm = 0,
    decimal OffsetXMm = 0,
    decimal OffsetYMm = 0,
    decimal ScaleX = 1,
    decimal ScaleY = 1,
    int? PrintDensity = null,
    int? PrintSpeed = null,
    decimal FeedAfterPrintMm = 0,
    bool Mirror = false,
    bool Rotate180 = false,
    int CopiesDefault = 1,
    string? DefaultTemplateId = null,
    bool IsDefault = false,
    bool IsActive = true,
    long? RowVersion = null);
