/*
 * Builds the frame a pole display shows for one content state. Format sends the Led8 protocol to
 * FormatNumeric, which returns one filtered amount line plus a lamp. Every other protocol gets one
 * line per row, each Columns characters wide, built by the PoleDisplayText helpers. The local
 * Money and Tr functions capture the settings, so the configured separators and ASCII
 * transliteration apply to every line.
 */
namespace Drabeno.DeviceSdk.PoleDisplay;

/// <summary>
/// Cekmeceden gelen icerigi ekranin <see cref="PoleDisplayFrame"/> cercevesine cevirir.
///
/// Satis:    satir 1 (son kalem varsa) urun + kalem tutari / alt satir TOPLAM + tutar.
/// Agirlik:  satir 1 urun adi + net kg / satir 2 TOPLAM + tutar.
/// Paid:     satir 1 ODENEN + tutar, alt satirda PARA USTU; tek satirda para ustu varsa onu gosterir.
/// Message:  serbest metin (hata/bilgi).
/// Idle:     onceden tanimli hos geldin satirlari.
/// </summary>
public static class PoleDisplayFormatter
{
    public static PoleDisplayFrame Format(PoleDisplayContent content, PoleDisplaySettings s)
    {
        // Led8 is checked first because its frame ignores Rows, the labels and the configured
        // separators.
        if (s.Protocol == PoleDisplayProtocol.Led8)
        {
            return FormatNumeric(content, s);
        }

        var col = s.Columns;
        var rows = s.Rows;
        var lines = new List<string>(rows);

        switch (content.Kind)
        {
            case PoleDisplayContentKind.Sale:
            {
                var total = Money(content.GrandTotalMinor);
                // The item line needs at least two rows, ShowLastItem set and a non-blank item
                // name. Without all three, the total label and amount share one row or are split
                // over two rows.
                if (rows >= 2 && s.ShowLastItem && !string.IsNullOrWhiteSpace(content.LastItemName))
                {
                    lines.Add(PoleDisplayText.LeftRight(Tr(content.LastItemName), Money(content.LastItemTotalMinor), col));
                    lines.Add(PoleDisplayText.LeftRight(Tr(s.TotalLabel), total, col));
                }
                else if (rows >= 2)
                {
                    // With no item line, the label fills row one and the amount is right-aligned
                    // below it. For example, 20 columns and 12.345,50 give 11 spaces followed by
                    // the amount.
                    lines.Add(PoleDisplayText.Fit(Tr(s.TotalLabel), col));
                    lines.Add(PoleDisplayText.LeftRight(string.Empty, total, col));
                }
                else
                {
                    lines.Add(PoleDisplayText.LeftRight(Tr(s.TotalLabel), total, col));
                }

                break;
            }

            case PoleDisplayContentKind.Weighing:
            {
                // A missing weight leaves the kg text empty rather than showing zero. For example,
                // 1.25 kg with a ',' separator reads 1,250 KG.
                var kg = content.NetKg == null
                    ? string.Empty
                    : PoleDisplayText.FormatKg(content.NetKg.Value, s.DecimalSeparator) + " KG";
                var total = Money(content.GrandTotalMinor);
                if (rows >= 2)
                {
                    lines.Add(PoleDisplayText.LeftRight(Tr(content.ProductName), kg, col));
                    lines.Add(PoleDisplayText.LeftRight(Tr(s.TotalLabel), total, col));
                }
                else
                {
                    // On a single row the product name is dropped, so the weight and the amount
                    // both fit.
                    lines.Add(PoleDisplayText.LeftRight(kg, total, col));
                }

                break;
            }

            case PoleDisplayContentKind.Paid:
            {
                // Missing paid or change amounts are shown as zero, so both rows carry an amount.
                var paid = Money(content.PaidMinor ?? 0);
                var change = Money(content.ChangeMinor ?? 0);
                if (rows >= 2)
                {
                    lines.Add(PoleDisplayText.LeftRight(Tr(s.PaidLabel), paid, col));
                    lines.Add(PoleDisplayText.LeftRight(Tr(s.ChangeLabel), change, col));
                }
                else
                {
                    // A null ChangeMinor does not compare as greater than zero, so a single row
                    // shows the paid amount unless there is positive change.
                    lines.Add(content.ChangeMinor > 0
                        ? PoleDisplayText.LeftRight(Tr(s.ChangeLabel), change, col)
                        : PoleDisplayText.LeftRight(Tr(s.PaidLabel), paid, col));
                }

                break;
            }

            case PoleDisplayContentKind.Message:
            {
                // In both branches, Line2 appears only when there are two or more rows; a single
                // row shows Line1 only.
                if (content.GrandTotalMinor != null)
                {
                    // Tutar alt satirda sagda kalir; sigmazsa metin kirpilir.
                    if (rows >= 2)
                    {
                        lines.Add(PoleDisplayText.Fit(Tr(content.Line1), col));
                        lines.Add(PoleDisplayText.LeftRight(Tr(content.Line2), Money(content.GrandTotalMinor), col));
                    }
                    else
                    {
                        lines.Add(PoleDisplayText.LeftRight(Tr(content.Line1), Money(content.GrandTotalMinor), col));
                    }
                }
                else
                {
                    lines.Add(PoleDisplayText.Fit(Tr(content.Line1), col));
                    if (rows >= 2)
                    {
                        lines.Add(PoleDisplayText.Fit(Tr(content.Line2), col));
                    }
                }

                break;
            }

            // Any kind not matched above, Idle included, shows the welcome lines centered.
            default: // Idle
                lines.Add(PoleDisplayText.Center(Tr(s.WelcomeLine1), col));
                if (rows >= 2)
                {
                    lines.Add(PoleDisplayText.Center(Tr(s.WelcomeLine2), col));
                }

                break;
        }

        // Rows left unfilled, such as rows three and four, become blank lines of full width, so
        // the frame has one entry per row.
        while (lines.Count < rows)
        {
            lines.Add(new string(' ', col));
        }

        // Text protocols never light a lamp.
        return new PoleDisplayFrame(lines, PoleDisplayIndicator.None);

        // A null amount becomes an empty string, which leaves the right side of LeftRight blank.
        string Money(long? minor) => minor == null
            ? string.Empty
            : PoleDisplayText.FormatMoney(minor.Value, s.DecimalSeparator, s.ThousandsSeparator);

        // Only the Ascii charset is transliterated. Other charsets pass the text unchanged, with
        // null treated as empty.
        string Tr(string? text) => s.Charset == PoleDisplayCharset.Ascii
            ? PoleDisplayText.Transliterate(text)
            : text ?? string.Empty;
    }

    /// <summary>
    /// 8 haneli sayisal ekran: tek satirda yalniz tutar ve bir lamba gosterilir
    /// (ondalik ayrac nokta, binlik ayrac yok). Odemede para ustu varsa o, yoksa
    /// odenen; satis ve tutarli mesajda toplam gosterilir.
    /// </summary>
    private static PoleDisplayFrame FormatNumeric(PoleDisplayContent content, PoleDisplaySettings s)
    {
        // Uses '.' and no grouping whatever the settings say, so FitNumeric can find the decimal
        // point and drop the fraction.
        string Money(long? minor)
        {
            return minor == null ? string.Empty : PoleDisplayText.FormatMoney(minor.Value, ".", false);
        }

        var width = s.Columns;
        // Each arm yields one line, and the lamp marks which amount it is. Paid with ChangeMinor
        // 250 shows 2.50 with the Change lamp; otherwise it shows the paid amount with Collect. A
        // message without a total keeps only the digits, points and minus signs of Line1, so plain
        // text shows nothing. Idle shows an empty line.
        return content.Kind switch
        {
            PoleDisplayContentKind.Sale => new PoleDisplayFrame([PoleDisplayText.FitNumeric(Money(content.GrandTotalMinor), width)], PoleDisplayIndicator.Total),
            // Tartimda tutar gosterilir; fiyat lambasi yanar.
            PoleDisplayContentKind.Weighing => new PoleDisplayFrame([PoleDisplayText.FitNumeric(Money(content.GrandTotalMinor), width)], PoleDisplayIndicator.Price),
            PoleDisplayContentKind.Paid => content.ChangeMinor > 0
                ? new PoleDisplayFrame([PoleDisplayText.FitNumeric(Money(content.ChangeMinor), width)], PoleDisplayIndicator.Change)
                : new PoleDisplayFrame([PoleDisplayText.FitNumeric(Money(content.PaidMinor ?? 0), width)], PoleDisplayIndicator.Collect),
            PoleDisplayContentKind.Message when content.GrandTotalMinor != null => new PoleDisplayFrame([PoleDisplayText.FitNumeric(Money(content.GrandTotalMinor), width)], PoleDisplayIndicator.Total),
            PoleDisplayContentKind.Message => new PoleDisplayFrame([PoleDisplayText.FitNumeric(content.Line1 ?? string.Empty, width)], PoleDisplayIndicator.None),
            _ => new PoleDisplayFrame([string.Empty], PoleDisplayIndicator.None),
        };
    }
}
