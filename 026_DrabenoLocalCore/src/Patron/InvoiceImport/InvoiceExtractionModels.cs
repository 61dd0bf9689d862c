using System;

namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>
/// The Ok and Fail factories set either Result or the error pair, never both, but the constructor
/// itself enforces neither.
/// </summary>
public sealed record InvoiceExtractionProviderResult(
    InvoiceExtractionResult? Result,
    string? ErrorCode,
    string? ErrorMessage)
{
    public static InvoiceExtractionProviderResult Ok(InvoiceExtractionResult r) => new(r, null, null);
    public static InvoiceExtractionProviderResult Fail(string code, string message) => new(null, code, message);
}

public sealed class InvoiceExtractionRouter
{
    private readonly UblXmlInvoiceProvider _xml;
    private readonly PdfTextInvoiceProvider _pdf;
    private readonly PhotoVisionInvoiceProvider _photo;

    public InvoiceExtractionRouter(
        UblXmlInvoiceProvider xml,
        PdfTextInvoiceProvider pdf,
        PhotoVisionInvoiceProvider photo)
    {
        _xml = xml;
        _pdf = pdf;
        _photo = photo;
    }

    /// <summary>
    /// Classify the source and pick the matching provider, trying XML, then PDF,
    /// then Photo. Returns null when no provider accepts the source.
    /// </summary>
    public Routed? Resolve(InvoiceSource source)
    {
        // Only the first 16 bytes at most go to the checks; Min keeps short or empty content from
        // throwing.
        var head = source.Content.AsSpan(0, System.Math.Min(source.Content.Length, 16));
        // The first provider to accept wins, so a file more than one tier would take goes to the
        // earliest.
        if (_xml.CanHandle(source.ContentType, source.FileName, head))
        {
            return new Routed(_xml, "XML");
        }
        if (_pdf.CanHandle(source.ContentType, source.FileName, head))
        {
            return new Routed(_pdf, "PDF");
        }
        if (_photo.CanHandle(source.ContentType, source.FileName, head))
        {
            return new Routed(_photo, "PHOTO");
        }
        return null;
    }

    /// <summary>
    /// Returns the Photo tier provider iff it is currently enabled, else <c>null</c>.
    /// </summary>
    public IInvoiceExtractionProvider? PhotoFallback => _photo.Enabled ? _photo : null;

    /// <summary>
    /// SourceKind is always one of the labels Resolve sets: "XML", "PDF" or "PHOTO".
    /// </summary>
    public sealed record Routed(
        IInvoiceExtractionProvider Provider,
        string SourceKind);
}
