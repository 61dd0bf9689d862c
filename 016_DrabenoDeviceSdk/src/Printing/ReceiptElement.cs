namespace Drabeno.DeviceSdk.Printing;

/// <summary>Building blocks composed by <see cref="ReceiptDocument"/>.</summary>
public abstract record ReceiptElement
{
    /// <summary>Plain/styled text line.</summary>
    public sealed record TextLine(
        string Content,
        TextAlign Align = TextAlign.Left,
        bool Bold = false,
        bool Underline = false,
        int WidthMultiplier = 1,
        int HeightMultiplier = 1) : ReceiptElement;

    /// <summary>Horizontal separator line composed of a single repeated character.</summary>
    public sealed record Rule(char Character = '-') : ReceiptElement;

    /// <summary>Feed (advance) the given number of empty lines.</summary>
    public sealed record Feed(int Lines) : ReceiptElement;

    /// <summary>Cut the paper.</summary>
    public sealed record CutMark(CutType Type) : ReceiptElement;

    /// <summary>Pulse the cash-drawer solenoid.</summary>
    public sealed record DrawerPulse(DrawerPin Pin, int PulseOnMs, int PulseOffMs) : ReceiptElement;

    /// <summary>1D barcode.</summary>
    public sealed record BarcodeMark(
        BarcodeSymbology Symbology,
        string Data,
        int HeightDots,
        int? ModuleWidth = null) : ReceiptElement;

    /// <summary>QR code.</summary>
    public sealed record QrMark(string Content, int ModuleSize = 6, QrErrorCorrectionLevel Level = QrErrorCorrectionLevel.M) : ReceiptElement;

    /// <summary>Logo/bitmap given as PNG bytes.</summary>
    public sealed record LogoMark(byte[] PngBytes, int TargetWidthDots) : ReceiptElement;
}
