/*
 * Reads Turkish UBL-TR e-Fatura/e-Arşiv XML without a language model. It loads the document with
 * DTDs prohibited and no resolver, then finds the Invoice element. It copies the header fields,
 * supplier name and tax number, header KDV total and every named InvoiceLine into an
 * InvoiceExtractionResult. Decimal, Money and ScaleQuantity convert amounts to integer minor units
 * and quantities to thousandths, treating missing or unparsable values as 0. Malformed XML, no
 * Invoice element, no named lines, or a value too large for the integer fields each yields a Fail
 * result with its own code rather than an exception.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Drabeno.LocalCore.Patron.InvoiceImport;

/// <summary>
/// Primary, confident e-Fatura/e-Arşiv Türkiye/UBL-TR extractor. Parses the XML namespaces
/// correctly, extracts every InvoiceLine (name, qty+unitCode, price, line+KDV totals), supplier VKN and KDV
/// rate. Rejects DTD/external entities (XXE / entity-expansion guard); never logs supplier PII (Section 8).
/// </summary>
public sealed class UblXmlInvoiceProvider : IInvoiceExtractionProvider
{
    /// <summary>
    /// All element lookups use these exact UBL namespace URIs; elements in any other namespace are
    /// not found and read as missing.
    /// </summary>
    private static readonly XNamespace Cbc =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly XNamespace Cac =
        "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";

    /// <summary>
    /// Always on, because this tier needs no model and no option.
    /// </summary>
    public bool Enabled => true;

    /// <summary>
    /// Claims the file if the content type mentions xml, the name ends in .xml, or the sniffed
    /// bytes begin like XML. Content types such as application/xml and text/xml both match.
    /// </summary>
    public bool CanHandle(string? contentType, string? fileName, ReadOnlySpan<byte> sniff)
    {
        var ct = (contentType ?? "").ToLowerInvariant();
        if (ct.Contains("xml"))
        {
            return true;
        }
        if (fileName?.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }
        return LooksLikeXml(sniff);
    }

    // First non-whitespace/BOM byte is '<' — typical of an XML payload (sniff).
    private static bool LooksLikeXml(ReadOnlySpan<byte> sniff)
    {
        // Skips one UTF-8 byte-order mark and any ASCII space, tab, CR or LF, then requires '<'.
        // An empty or all-whitespace sniff returns false.
        var i = 0;
        if (sniff.Length >= 3 && sniff[0] == 0xEF && sniff[1] == 0xBB && sniff[2] == 0xBF)
        {
            i = 3;
        }
        while (i < sniff.Length && (sniff[i] == ' ' || sniff[i] == '\n' || sniff[i] == '\r' || sniff[i] == '\t'))
        {
            i++;
        }
        return i < sniff.Length && sniff[i] == '<';
    }

    public Task<InvoiceExtractionProviderResult> ExtractAsync(InvoiceSource source, CancellationToken ct)
    {
        try
        {
            XDocument doc;
            // CloseInput is false in the settings, so the reader leaves the stream open and the
            // outer using disposes it.
            using (var ms = new MemoryStream(source.Content, writable: false))
            using (var reader = XmlReader.Create(ms, SafeXmlSettings()))
            {
                doc = XDocument.Load(reader, LoadOptions.None); // no DTD, no external entities (settings)
            }
            // The invoice may be the root element or nested anywhere below it. Only local names
            // are compared here, but later lookups still require the UBL namespaces.
            var invoice = FindInvoiceElement(doc.Root);
            if (invoice == null)
            {
                return Task.FromResult(InvoiceExtractionProviderResult.Fail("UNSUPPORTED_XML",
                    "Bu XML bir e-Fatura/e-Arşiv (UBL-TR) faturası olarak tanınamadı."));
            }

            // The header KDV total is converted here, before any line is read. An oversized header
            // amount therefore throws OverflowException and rejects the whole invoice as
            // VALUE_TOO_LARGE.
            var result = new InvoiceExtractionResult
            {
                InvoiceNumber = Text(invoice.Element(Cbc + "ID")),
                InvoiceDate = Text(invoice.Element(Cbc + "IssueDate")),
                CurrencyCode = Text(invoice.Element(Cbc + "DocumentCurrencyCode")),
                SupplierName = SupplierName(invoice),
                SupplierTaxId = SupplierTaxId(invoice),
                TotalKdvMinor = HeaderKdvMinor(invoice),
            };

            // Only InvoiceLine elements directly under the invoice are read, in document order.
            foreach (var line in invoice.Elements(Cac + "InvoiceLine"))
            {
                var name = Text(line.Element(Cac + "Item")?.Element(Cbc + "Name"));
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue; // a line with no product name is unusable — skipped, never invented
                }
                // A missing quantity gives 0 and a null unit. The unitCode attribute is copied as
                // written, with no mapping.
                var qty = line.Element(Cbc + "InvoicedQuantity");
                // Money turns 12.345 lira into 1235 minor units (half away from zero), and
                // ScaleQuantity turns 2.5 into 2500. A result beyond long range, such as 10^17
                // lira, makes the long cast throw OverflowException, which is reported as
                // VALUE_TOO_LARGE.
                result.Lines.Add(new ExtractedLine
                {
                    RawName = name!.Trim(),
                    QuantityScaled = ScaleQuantity(Decimal(qty)),
                    UnitRaw = qty?.Attribute("unitCode")?.Value,
                    UnitPriceMinor = Money(line.Element(Cac + "Price")?.Element(Cbc + "PriceAmount")),
                    LineTotalMinor = Money(line.Element(Cbc + "LineExtensionAmount")),
                    KdvRate = LineKdvRate(line),
                });
            }

            if (result.Lines.Count == 0)
            {
                return Task.FromResult(InvoiceExtractionProviderResult.Fail("NO_LINES",
                    "Faturada okunabilir kalem bulunamadı."));
            }
            return Task.FromResult(InvoiceExtractionProviderResult.Ok(result));
        }
        catch (XmlException)
        {
            return Task.FromResult(InvoiceExtractionProviderResult.Fail("INVALID_XML",
                "XML dosyası okunamadı (bozuk veya desteklenmeyen biçim)."));
        }
        catch (OverflowException)
        {
            // A malicious/odd amount beyond decimal range — reject cleanly, never crash.
            return Task.FromResult(InvoiceExtractionProviderResult.Fail("VALUE_TOO_LARGE",
                "Faturadaki miktar ya da tutar çok büyük; dosyayı kontrol edin."));
        }
    }

    /// <summary>
    /// A DTD makes the reader throw XmlException, which ExtractAsync reports as INVALID_XML. With
    /// no resolver, nothing outside the document is fetched, and entity expansion is capped at 1024
    /// characters.
    /// </summary>
    internal static XmlReaderSettings SafeXmlSettings() => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,            // no XXE / no external fetch
        MaxCharactersFromEntities = 1024,
        CloseInput = false,
    };

    private static XElement? FindInvoiceElement(XElement? root)
    {
        if (root == null)
        {
            return null;
        }
        // FirstOrDefault picks the first Invoice in document order, so a container holding several
        // invoices yields only the first.
        return root.Name.LocalName == "Invoice" ? root : root.Descendants().FirstOrDefault(e => e.Name.LocalName == "Invoice");
    }

    private static string? SupplierName(XElement invoice)
    {
        var party = invoice.Element(Cac + "AccountingSupplierParty")?.Element(Cac + "Party");
        if (party == null)
        {
            return null;
        }
        // Prefers the trading name under PartyName and falls back to the legal RegistrationName;
        // blank values count as missing.
        return Text(party.Element(Cac + "PartyName")?.Element(Cbc + "Name"))
               ?? Text(party.Element(Cac + "PartyLegalEntity")?.Element(Cbc + "RegistrationName"));
    }

    private static string? SupplierTaxId(XElement invoice)
    {
        var party = invoice.Element(Cac + "AccountingSupplierParty")?.Element(Cac + "Party");
        if (party == null)
        {
            return null;
        }
        // The scheme match ignores case, so schemeID "vkn" is accepted. The first VKN or TCKN
        // identifier is returned even when an identifier with another scheme comes before it.
        foreach (var pid in party.Elements(Cac + "PartyIdentification"))
        {
            var id = pid.Element(Cbc + "ID");
            var scheme = id?.Attribute("schemeID")?.Value?.ToUpperInvariant();
            if (id != null && (scheme == "VKN" || scheme == "TCKN")) // tax (VKN) or personal (TCKN) numbers only
            {
                return id.Value?.Trim();
            }
        }
        // Fall back to the first PartyIdentification if no schemeID is stated.
        return Text(party.Element(Cac + "PartyIdentification")?.Element(Cbc + "ID"));
    }

    /// <summary>
    /// Reads only the first TaxTotal directly under the invoice, so a header with two TaxTotal
    /// blocks reports only the first amount.
    /// </summary>
    private static long HeaderKdvMinor(XElement invoice) =>
        Money(invoice.Element(Cac + "TaxTotal")?.Element(Cbc + "TaxAmount"));

    private static int LineKdvRate(XElement invoiceLine)
    {
        // Takes the first TaxSubtotal's Percent; a missing Percent gives rate 0, and 19.5 rounds
        // to 20.
        var percent = invoiceLine.Element(Cac + "TaxTotal")?.Element(Cac + "TaxSubtotal")?.Element(Cbc + "Percent");
        var rate = Decimal(percent);
        return (int)Math.Round(rate, MidpointRounding.AwayFromZero);
    }

    private static string? Text(XElement? el)
    {
        // Value concatenates all nested text. That text is trimmed, and a missing or blank element
        // returns null.
        var v = el?.Value;
        return string.IsNullOrWhiteSpace(v) ? null : v!.Trim();
    }

    /// <summary>
    /// Tries strict invariant parsing first, so "1234.56" and "1.5E2" both parse. It then reads a
    /// comma as the decimal point, so "12,5" gives 12.5. Anything still unparsable, and blank text,
    /// returns 0.
    /// </summary>
    private static decimal Decimal(XElement? el)
    {
        var v = el?.Value;
        if (string.IsNullOrWhiteSpace(v))
        {
            return 0m;
        }
        if (decimal.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var inv))
        {
            return inv;
        }
        // tolerate a comma decimal separator
        return decimal.TryParse(v.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var cma) ? cma : 0m;
    }

    /// <summary>Lira decimal → int minor units (round HALF_UP; no floats for money).</summary>
    private static long Money(XElement? el) => (long)Math.Round(Decimal(el) * 100m, MidpointRounding.AwayFromZero);

    /// <summary>Invoice quantity (up to 3dp) → int scaled (×1000).</summary>
    private static long ScaleQuantity(decimal qty) => (long)Math.Round(qty * 1000m, MidpointRounding.AwayFromZero);
}
