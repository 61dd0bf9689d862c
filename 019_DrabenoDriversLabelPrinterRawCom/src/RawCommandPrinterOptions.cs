namespace Drabeno.Drivers.LabelPrinter.RawCommand;

/// <summary>
/// Raw-command etiket yazıcı seçenekleri.
/// </summary>
public sealed record RawCommandPrinterOptions(
    int Dpi,
    string SensorType,
    decimal GapMm,
    decimal GapOffsetMm,
    int? PrintDensity,
    int? PrintSpeed,
    decimal FeedAfterPrintMm,
    int Copies);
