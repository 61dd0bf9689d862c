/*
 * Turns a ReceiptData record into a ReceiptDocument, an ordered list of printer elements such as
 * text lines, rules, feeds, a logo, a QR code, a drawer pulse and a cut. Render first sanitizes
 * all text and rejects sale or return receipts whose totals disagree. It then either hands the
 * body to SaleReceiptBlocks when custom blocks are set, or builds the layout itself from top to
 * bottom: header, title, meta, lines, totals, payments and footer. Inside Render every Append
 * helper pushes onto one shared list, so the call order is the printed order. Text is fitted to
 * the character width from ReceiptLayoutMetrics through WrapText and AppendKeyValue, and money,
 * quantity and VAT values are formatted from integer units with dot thousands and comma decimals.
 */
using System.Globalization;
using System.Text;
using Drabeno.DeviceSdk.Printing.Blocks;
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing;

/// <summary>
/// Holds no state of its own; the only shared state is the element list each helper receives, and
/// output order follows call order.
/// </summary>
public static class ReceiptRenderer
{
    /// <summary>
    /// Minimum width of the label column in meta and labeled rows; LabelWidth widens it to the
    /// label length plus one when a label is longer, so a 4-character label pads to 8 and an
    /// 11-character label pads to 12.
    /// </summary>
    private const int MetaLabelWidth = 8;
    public const int QueueNoLabelScale = 2;
    public const int QueueNoDigitScale = 4;

    /// <summary>
    /// The width from ReceiptLayoutMetrics is the character count that all wrapping uses, and the
    /// ReceiptStrings for the locale supplies every fixed label. The drawer pulse arguments are
    /// passed unchanged to AppendTail and only take effect when includeDrawerPulse is true.
    /// </summary>
    public static ReceiptDocument Render(
        ReceiptData data,
        ReceiptPrinterProfile profile,
        bool includeDrawerPulse,
        DrawerPin drawerPin,
        int drawerPulseOnMs,
        int drawerPulseOffMs)
    {
        // Sanitizing runs first so that the total check and every later string see text with
        // control characters removed; from here on, data is the copy that SanitizeInput returns.
        data = SanitizeInput(data);

        // The mismatch check applies only to Sale and Return and runs before any element is built,
        // so a failing receipt yields an exception and no partial document.
        if (data.Kind is ReceiptKind.Sale or ReceiptKind.Return &&
            data.HasTotalMismatch())
        {
            throw new ReceiptTotalMismatchException();
        }

        var width = ReceiptLayoutMetrics.WrapWidth(profile);
        var s = ReceiptStrings.For(data.Locale);

        // With custom blocks the block renderer supplies the body, and only the non-fiscal notice
        // and the tail are shared with the default path; the result is returned without the
        // EmboldenAll step at the end of this method.
        if (data.Blocks is { } customBlocks)
        {
            var customElements = SaleReceiptBlocks.Render(data, profile, width, s);
            AppendNonFiscalNotice(customElements, data, width, s);
            AppendTail(customElements, profile, width, includeDrawerPulse, drawerPin, drawerPulseOnMs, drawerPulseOffMs);
            return new ReceiptDocument(customElements);
        }

        // A missing layout falls back to the defaults and missing sections to an empty array, so
        // later code never has to check either for null.
        var layout = data.Layout ?? ReceiptLayoutOptions.Default;
        var sections = data.CustomSections ?? Array.Empty<ReceiptCustomSection>();
        var elements = new List<ReceiptElement>();

        // The logo is added only when the PNG bytes are non-empty; a null or zero-length array
        // skips it without any rule or feed in its place.
        if (layout.ShowLogo)
        {
            var logo = profile.LogoPng;
            if (logo is { Length: > 0 })
                elements.Add(new ReceiptElement.LogoMark(profile.LogoPng, profile.LogoWidthDots));
        }

        // Company visibility defaults to All when the data leaves it unset.
        AppendCompanyHeader(elements, data.Company, width,
            data.CompanyVisibility ?? ReceiptCompanyVisibility.All, s);
        AppendSections(elements, sections, ReceiptSectionPosition.Header, width);

        // An explicit title wins and is localized; without one, a Return gets the built-in return
        // title and every other kind gets no title, which also drops the '=' rule below.
        var title = !string.IsNullOrEmpty(data.Title)
            ? s.LocalizeDefault(data.Title)
            : data.Kind == ReceiptKind.Return ? s.ReturnTitle : null;
        if (title is not null)
        {
            elements.Add(new ReceiptElement.Rule('='));
            foreach (var wrapped in WrapText(title, width))
                elements.Add(new ReceiptElement.TextLine(wrapped, TextAlign.Center, Bold: true, WidthMultiplier: 1, HeightMultiplier: 2));
        }

        // Header text gets its own dash rule only when no title already drew a separator after the
        // company block.
        if (!string.IsNullOrEmpty(data.HeaderText))
        {
            if (title is null)
                elements.Add(new ReceiptElement.Rule('-'));
            AppendWrapped(elements, data.HeaderText!, width, TextAlign.Center);
        }

        // The queue number block sits inside the header area, before the dash rule that closes it,
        // and uses the locale's label.
        if (data.QueueNo is { } queueNo)
            AppendQueueNoBlock(elements, queueNo, width, s.QueueNo);

        elements.Add(new ReceiptElement.Rule('-'));

        // Reprints get a centered copy stamp, plus the reprint time when it is known, closed by a
        // dash rule of their own.
        if (data.IsReprint)
        {
            elements.Add(new ReceiptElement.TextLine(s.CopyStamp, TextAlign.Center, Bold: true));
            if (data.ReprintedAtLocal is { } reprintedAt)
                elements.Add(new ReceiptElement.TextLine(
                    s.ReprintedAt + ": " + ReceiptTime.DateTime(reprintedAt), TextAlign.Center));
            elements.Add(new ReceiptElement.Rule('-'));
        }

        // The customer block can appear in one of three places: before the meta rows, after them,
        // or after the totals. In the AfterMeta case the block's own rules replace the dash rule
        // that otherwise closes the meta area, and an empty block prints a single dash rule in its
        // place.
        if (data.CustomerBlock?.Position == ReceiptCustomerBlockPosition.BeforeMeta)
            AppendCustomerBlock(elements, data, width, s);

        AppendMeta(elements, data, layout, width, s);

        if (data.CustomerBlock?.Position == ReceiptCustomerBlockPosition.AfterMeta)
            AppendCustomerBlock(elements, data, width, s);
        else
            elements.Add(new ReceiptElement.Rule('-'));

        AppendSections(elements, sections, ReceiptSectionPosition.BeforeLines, width);

        // The column header and its framing rules appear only when there is at least one line;
        // with no lines nothing is printed between the BeforeLines and AfterLines sections.
        if (data.Lines.Count > 0)
        {
            // With line totals shown, the header has item and amount columns matching the
            // key-value rows that AppendLine writes; otherwise only the item label is printed.
            if (layout.ShowLineTotal)
                AppendKeyValue(elements, s.ColumnItem, s.ColumnAmount, width, bold: true);
            else
                elements.Add(new ReceiptElement.TextLine(s.ColumnItem, TextAlign.Left, Bold: true));
            elements.Add(new ReceiptElement.Rule('-'));

            foreach (var line in data.Lines)
                AppendLine(elements, line, layout, width, s);

            elements.Add(new ReceiptElement.Rule('-'));
        }

        AppendSections(elements, sections, ReceiptSectionPosition.AfterLines, width);

        // Gift receipts hide money: showTaxTotals gates the amount in words, the payments and the
        // fiscal number, and the switch below prints no totals for them.
        var showTaxTotals = data.Kind != ReceiptKind.Gift;

        // Collection prints GrandTotal under the collected-amount label and Purchase prints only
        // the grand total. Every other kind, Sale and Return included, gets subtotal, discounts
        // and VAT, followed by either the order total panel or the grand total.
        switch (data.Kind)
        {
            case ReceiptKind.Collection:
                AppendCollectedAmount(elements, data, width, s);
                break;
            case ReceiptKind.Purchase:
                AppendGrandTotal(elements, data, width, s);
                break;
            case ReceiptKind.Gift:
                break;
            default:
                AppendTotals(elements, data, layout, width, s);
                if (data.CustomerBlock is { ShowOrderTotal: true })
                    AppendOrderTotal(elements, data, width, s);
                else
                    AppendGrandTotal(elements, data, width, s);
                break;
        }

        // The amount in words is always spelled from GrandTotal, so Collection and Purchase
        // receipts use the same figure as their big total line.
        if (showTaxTotals && layout.ShowTotalInWords)
            AppendWrapped(elements, s.InWords + ": " + s.MoneyInWords(data.GrandTotal), width, TextAlign.Left);

        if (showTaxTotals && data.Payments.Count > 0)
        {
            AppendPayments(elements, data, width, s);
            elements.Add(new ReceiptElement.Rule('-'));
        }

        if (showTaxTotals && !string.IsNullOrEmpty(data.FiscalReceiptNo))
            elements.Add(new ReceiptElement.TextLine(
                s.FiscalReceiptNo + ": " + data.FiscalReceiptNo, TextAlign.Left));

        // The loyalty progress line is printed only on sales whose next-level text is non-empty;
        // the rule name is printed as supplied.
        if (data.Kind == ReceiptKind.Sale &&
            data.ProCari is { NextLevelText: { Length: > 0 } } proCari)
        {
            AppendWrapped(
                elements,
                $"{s.ProCariPrefix} • {proCari.RuleName} · {s.ProCariNextPurchase} {proCari.NextLevelText}",
                width,
                TextAlign.Center);
        }

        if (data.CustomerBlock?.Position == ReceiptCustomerBlockPosition.AfterTotals)
            AppendCustomerBlock(elements, data, width, s);

        AppendSections(elements, sections, ReceiptSectionPosition.Footer, width);
        AppendFooter(elements, data, width, s);

        // The QR code comes after the footer with one blank feed line before it.
        if (!string.IsNullOrEmpty(data.QrContent))
        {
            elements.Add(new ReceiptElement.Feed(1));
            elements.Add(new ReceiptElement.QrMark(data.QrContent!));
        }

        // Both rendering paths finish with the notice and then the tail, so the notice always sits
        // after the body and before branding, feed and cut.
        AppendNonFiscalNotice(elements, data, width, s);
        AppendTail(elements, profile, width, includeDrawerPulse, drawerPin, drawerPulseOnMs, drawerPulseOffMs);

        // BoldText turns every text line bold as the last step, overriding the Bold flags the
        // helpers chose; other element kinds pass through unchanged.
        return new ReceiptDocument(layout.BoldText ? EmboldenAll(elements) : elements);
    }

    /// <summary>
    /// Adds nothing for fiscal receipts. Otherwise it adds an '=' rule followed by bold centered
    /// lines, where the e-document text for the given kind replaces the generic title and notice
    /// pair.
    /// </summary>
    private static void AppendNonFiscalNotice(
        List<ReceiptElement> elements,
        ReceiptData data,
        int width,
        ReceiptStrings s)
    {
        if (!data.IsNonFiscal)
            return;

        elements.Add(new ReceiptElement.Rule('='));
        if (data.NonFiscalEDocument is { } kind)
        {
            foreach (var line in WrapText(s.EDocumented(kind), width))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, Bold: true));
        }
        else
        {
            foreach (var line in WrapText(s.NonFiscalTitle, width))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, Bold: true));
            foreach (var line in WrapText(s.NonFiscalNotice, width))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, Bold: true));
        }
    }

    /// <summary>
    /// Fixed tail order: branding, then the optional drawer pulse, then the feed, then the cut, so
    /// the drawer is pulsed before the paper is cut.
    /// </summary>
    private static void AppendTail(
        List<ReceiptElement> elements,
        ReceiptPrinterProfile profile,
        int width,
        bool includeDrawerPulse,
        DrawerPin drawerPin,
        int drawerPulseOnMs,
        int drawerPulseOffMs)
    {
        ReceiptBranding.Append(elements, width);

        if (includeDrawerPulse)
            elements.Add(new ReceiptElement.DrawerPulse(drawerPin, drawerPulseOnMs, drawerPulseOffMs));

        // The feed count is clamped to 0..20, so a profile value of 35 feeds 20 lines and -2 feeds
        // none.
        elements.Add(new ReceiptElement.Feed(Math.Clamp(profile.FeedLinesBeforeCut, 0, 20)));
        if (profile.CutType != CutType.None)
            elements.Add(new ReceiptElement.CutMark(profile.CutType));
    }

    /// <summary>
    /// Builds a new list; each TextLine is copied through a with-expression with Bold set, and
    /// every other element is kept as the same instance.
    /// </summary>
    public static List<ReceiptElement> EmboldenAll(IEnumerable<ReceiptElement> elements)
        => elements
            .Select(e => e is ReceiptElement.TextLine line ? line with { Bold = true } : e)
            .ToList();

    /// <summary>
    /// A document that only opens the drawer, with no text, no feed and no cut.
    /// </summary>
    public static ReceiptDocument RenderDrawerPulseOnly(DrawerPin pin, int pulseOnMs, int pulseOffMs)
        => new(new ReceiptElement[]
        {
            new ReceiptElement.DrawerPulse(pin, pulseOnMs, pulseOffMs),
        });

    /// <summary>
    /// The name is printed at double width, so it wraps to half the columns with a floor of 10, for
    /// example 21 characters at width 42. The legal title is tied to ShowName rather than having
    /// its own flag.
    /// </summary>
    internal static void AppendCompanyHeader(
        List<ReceiptElement> elements,
        ReceiptCompanyInfo company,
        int width,
        ReceiptCompanyVisibility visibility,
        ReceiptStrings s)
    {
        if (visibility.ShowName)
        {
            foreach (var nameLine in WrapText(company.Name, Math.Max(10, width / 2)))
                elements.Add(new ReceiptElement.TextLine(nameLine, TextAlign.Center, Bold: true, WidthMultiplier: 2, HeightMultiplier: 2));

            if (!string.IsNullOrEmpty(company.LegalTitle))
                AppendWrapped(elements, company.LegalTitle!, width, TextAlign.Center);
        }

        if (visibility.ShowAddress && !string.IsNullOrEmpty(company.Address))
            AppendWrapped(elements, company.Address!, width, TextAlign.Center);

        if (visibility.ShowPhone && !string.IsNullOrEmpty(company.Phone))
            AppendWrapped(elements, s.Phone + ": " + company.Phone, width, TextAlign.Center);

        // Tax office and number are joined by a space and trimmed, so a single value prints with
        // no stray space. The length check drops whitespace-only results such as " " plus " ".
        if (visibility.ShowTaxInfo &&
            (!string.IsNullOrEmpty(company.TaxOffice) || !string.IsNullOrEmpty(company.TaxNumber)))
        {
            var tax = $"{company.TaxOffice} {company.TaxNumber}".Trim();
            if (tax.Length > 0)
                AppendWrapped(elements, tax, width, TextAlign.Center);
        }
    }

    /// <summary>
    /// Prints the document number, date, terminal, cashier, branch and balance rows. Customer
    /// fields and the note appear here only when there is no customer block, because
    /// AppendCustomerBlock prints them otherwise.
    /// </summary>
    private static void AppendMeta(
        List<ReceiptElement> elements,
        ReceiptData data,
        ReceiptLayoutOptions layout,
        int width,
        ReceiptStrings s)
    {
        // Pads a label to LabelWidth so that values in one-line rows start in the same column as
        // AppendLabeled rows.
        string Label(string label) => label.PadRight(LabelWidth(label));

        var docLabel = Label(s.DocumentNo);
        var docRight = data.DocumentNo;
        // With the date shown, the padded label and number form the left column and the date goes
        // on the right; without it, AppendLabeled lets a long number wrap under its own indent.
        if (layout.ShowDateTime)
            AppendKeyValue(elements, docLabel + docRight, ReceiptTime.DateTime(data.IssuedAtLocal), width);
        else
            AppendLabeled(elements, s.DocumentNo, data.DocumentNo, width);

        var terminalLeft = layout.ShowTerminal && !string.IsNullOrEmpty(data.TerminalName)
            ? Label(s.Terminal) + data.TerminalName
            : null;
        // The cashier text uses a single space after its label instead of padding, because it is
        // right-aligned against the terminal text.
        var cashierRight = layout.ShowCashier && !string.IsNullOrEmpty(data.CashierName)
            ? s.Cashier + " " + data.CashierName
            : null;

        // Terminal and cashier share one row when both are shown; if only one is present it gets a
        // normal labeled row.
        if (terminalLeft is not null && cashierRight is not null)
            AppendKeyValue(elements, terminalLeft, cashierRight, width);
        else if (terminalLeft is not null)
            AppendLabeled(elements, s.Terminal, data.TerminalName!, width);
        else if (cashierRight is not null)
            AppendLabeled(elements, s.Cashier, data.CashierName!, width);

        if (layout.ShowBranch && !string.IsNullOrEmpty(data.BranchName))
            AppendLabeled(elements, s.Branch, data.BranchName!, width);

        // With a customer block these fields are left to that block, so they are never printed
        // twice.
        if (data.CustomerBlock is null)
        {
            // Purchase receipts label the counterparty as supplier and all other kinds label it as
            // customer.
            if (!string.IsNullOrEmpty(data.CustomerName))
                AppendLabeled(elements, data.Kind == ReceiptKind.Purchase ? s.Supplier : s.Customer, data.CustomerName!, width);
            if (!string.IsNullOrEmpty(data.CustomerPhone))
                AppendLabeled(elements, s.Phone, data.CustomerPhone!, width);
            if (!string.IsNullOrEmpty(data.CustomerAddress))
                AppendLabeled(elements, s.Address, data.CustomerAddress!, width);
        }

        // The balance is printed whenever it is set, with or without a customer block, followed by
        // the TL suffix.
        if (data.CustomerBalance is { } balance)
            AppendLabeled(elements, s.Balance, FormatMoney(balance) + " TL", width);

        if (data.CustomerBlock is null && !string.IsNullOrEmpty(data.Note))
            AppendLabeled(elements, s.Note, data.Note!, width);
    }

    /// <summary>
    /// For example, "No" gives max(8, 3) = 8 columns and a 9-character label gives 10.
    /// </summary>
    internal static int LabelWidth(string label) => Math.Max(MetaLabelWidth, label.Length + 1);

    /// <summary>
    /// The value column is the width minus the padded label, with a floor of 8: at width 32 with a
    /// 4-character label that gives 8 label columns and 24 value columns. Each newline-separated
    /// part of the value is wrapped separately, and only the very first output line carries the
    /// label; later lines start with spaces of the same width. An empty value still prints the
    /// label once, because WrapText returns one empty line.
    /// </summary>
    internal static void AppendLabeled(List<ReceiptElement> elements, string label, string value, int width)
    {
        var indent = new string(' ', label.PadRight(LabelWidth(label)).Length);
        var available = Math.Max(MetaLabelWidth, width - label.PadRight(LabelWidth(label)).Length);
        var first = true;
        foreach (var raw in value.Split('\n'))
        {
            foreach (var wrapped in WrapText(raw, available))
            {
                var prefix = first ? label.PadRight(LabelWidth(label)) : indent;
                elements.Add(new ReceiptElement.TextLine(prefix + wrapped, TextAlign.Left));
                first = false;
            }
        }
    }

    private static void AppendCustomerBlock(
        List<ReceiptElement> elements,
        ReceiptData data,
        int width,
        ReceiptStrings s)
    {
        var block = data.CustomerBlock!;
        var hasContent = !string.IsNullOrEmpty(data.CustomerName)
            || !string.IsNullOrEmpty(data.CustomerPhone)
            || !string.IsNullOrEmpty(data.CustomerAddress)
            || !string.IsNullOrEmpty(data.Note);
        // If there is no name, phone, address or note, a single dash rule stands in, so the
        // receipt still gets a separator at this position.
        if (!hasContent)
        {
            elements.Add(new ReceiptElement.Rule('-'));
            return;
        }

        // Emphasized blocks print the name and phone at double width and height and the address at
        // double height only. Halving the columns for the doubled text keeps it inside the paper:
        // width 32 leaves 16 characters per line.
        var (nameScale, phoneScale, addrScale) = block.Emphasized ? (2, 2, 2) : (1, 1, 1);
        var nameWidth = Math.Max(10, width / nameScale);

        elements.Add(new ReceiptElement.Rule('='));

        if (!string.IsNullOrEmpty(data.CustomerName))
        {
            // The name is uppercased through the locale strings before wrapping.
            foreach (var line in WrapText(s.Upper(data.CustomerName!), nameWidth))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, Bold: true,
                    WidthMultiplier: nameScale, HeightMultiplier: nameScale));
        }

        if (!string.IsNullOrEmpty(data.CustomerPhone))
        {
            foreach (var line in WrapText(data.CustomerPhone!, nameWidth))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, Bold: true,
                    WidthMultiplier: phoneScale, HeightMultiplier: phoneScale));
        }

        if (!string.IsNullOrEmpty(data.CustomerAddress))
        {
            // The address keeps width multiplier 1, so it wraps to the full width even when
            // emphasized.
            foreach (var line in WrapText(data.CustomerAddress!, width))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, Bold: false,
                    WidthMultiplier: 1, HeightMultiplier: addrScale));
        }

        if (!string.IsNullOrEmpty(data.Note))
        {
            // The note is prefixed with the uppercase note label and wrapped to the full width.
            foreach (var line in WrapText(s.NoteUpper + ": " + data.Note, width))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, Bold: true));
        }

        elements.Add(new ReceiptElement.Rule('='));
    }

    /// <summary>
    /// Each line prints as its name row, an optional barcode row, a quantity row, an optional
    /// discount row and optional note rows. Detail rows are indented three spaces under the name.
    /// </summary>
    private static void AppendLine(
        List<ReceiptElement> elements,
        ReceiptLine line,
        ReceiptLayoutOptions layout,
        int width,
        ReceiptStrings s)
    {
        var localProductName = s.LocalizeDefault(line.ProductName);
        // The variant is appended after " - " only when it is not blank.
        var nameLine = string.IsNullOrWhiteSpace(line.VariantName)
            ? localProductName
            : localProductName + " - " + line.VariantName;
        AppendWrapped(elements, nameLine, width, TextAlign.Left);

        if (layout.ShowLineBarcode && !string.IsNullOrWhiteSpace(line.Barcode))
            elements.Add(new ReceiptElement.TextLine("   " + line.Barcode, TextAlign.Left));

        // The unit text comes from the locale strings; without ShowLineUnit the number stands
        // alone.
        var qty = layout.ShowLineUnit
            ? FormatQuantity(line.Quantity, s.Unit(line.Unit))
            : FormatQuantity(line.Quantity);

        // For example, a scaled quantity of 2500, a unit price of 1290 minor and a rate of 1000
        // basis points give "   2,500 x 12,90 %10".
        var qtyLine = layout.ShowUnitPrice
            ? "   " + qty + " x " + FormatMoney(line.UnitPrice)
            : "   " + qty;
        if (layout.ShowLineVatRate)
            qtyLine += " " + FormatVatRate(line.VatRate);

        // With line totals, the line total goes in the right column and may wrap to its own
        // right-aligned row when space runs out.
        if (layout.ShowLineTotal)
            AppendKeyValue(elements, qtyLine, FormatMoney(line.LineTotal), width);
        else
            elements.Add(new ReceiptElement.TextLine(qtyLine, TextAlign.Left));

        // Only a positive discount is printed, shown with a leading minus.
        if (layout.ShowLineDiscount && line.DiscountAmount.Minor > 0)
        {
            AppendKeyValue(
                elements,
                "   " + s.LineDiscount,
                "-" + FormatMoney(line.DiscountAmount),
                width);
        }

        if (layout.ShowLineNote && !string.IsNullOrWhiteSpace(line.Note))
        {
            // Note lines wrap to the width minus 3 (at least 10) so that the three-space indent
            // keeps them within the width.
            foreach (var noteLine in WrapText("- " + line.Note, Math.Max(10, width - 3)))
                elements.Add(new ReceiptElement.TextLine("   " + noteLine, TextAlign.Left));
        }
    }

    /// <summary>
    /// Prints the net subtotal, the total discount, any loyalty discount and the VAT, each as a
    /// right-aligned amount row.
    /// </summary>
    private static void AppendTotals(
        List<ReceiptElement> elements,
        ReceiptData data,
        ReceiptLayoutOptions layout,
        int width,
        ReceiptStrings s)
    {
        AppendKeyValue(elements, s.Subtotal, FormatMoney(data.SubtotalNet), width);

        if (data.TotalDiscount.Minor > 0)
            AppendKeyValue(elements, s.TotalDiscount, "-" + FormatMoney(data.TotalDiscount), width);

        // The loyalty discount is indented two spaces so it reads as a part of the total discount
        // row above it.
        if (data.ProCari is { DiscountAmount.Minor: > 0 } proCari)
            AppendKeyValue(elements, "  " + proCari.Label(s),
                "-" + FormatMoney(proCari.DiscountAmount), width);

        // With the breakdown on, each bucket gets its own row labeled with the whole percent from
        // integer division, so 1800 basis points show as %18 and 850 as %8. Otherwise a single row
        // shows TotalVat.
        if (layout.ShowVatBreakdown && data.VatBreakdown.Count > 0)
        {
            foreach (var bucket in data.VatBreakdown)
                AppendKeyValue(elements, $"{s.Vat} %{bucket.Rate.BasisPoints / 100}",
                    FormatMoney(bucket.Vat), width);
        }
        else
        {
            AppendKeyValue(elements, s.Vat, FormatMoney(data.TotalVat), width);
        }
    }

    /// <summary>
    /// Prints at double width, so AppendKeyValue counts half the columns: at width 48 the label, a
    /// space and the amount must fit in 24 characters, or they split onto separate rows.
    /// </summary>
    private static void AppendGrandTotal(
        List<ReceiptElement> elements,
        ReceiptData data,
        int width,
        ReceiptStrings s)
    {
        elements.Add(new ReceiptElement.Rule('='));
        AppendKeyValue(
            elements,
            s.GrandTotal,
            FormatMoney(data.GrandTotal) + " TL",
            width,
            bold: true,
            widthMultiplier: 2,
            heightMultiplier: 2);
        elements.Add(new ReceiptElement.Rule('='));
    }

    /// <summary>
    /// Same frame and sizing as the grand total, with the collected-amount label and the GrandTotal
    /// value.
    /// </summary>
    private static void AppendCollectedAmount(
        List<ReceiptElement> elements,
        ReceiptData data,
        int width,
        ReceiptStrings s)
    {
        elements.Add(new ReceiptElement.Rule('='));
        AppendKeyValue(
            elements,
            s.CollectedAmount,
            FormatMoney(data.GrandTotal) + " TL",
            width,
            bold: true,
            widthMultiplier: 2,
            heightMultiplier: 2);
        elements.Add(new ReceiptElement.Rule('='));
    }

    /// <summary>
    /// A centered panel: the label, the amount at double size wrapped to half the width, and the
    /// payment methods on a double-height row.
    /// </summary>
    private static void AppendOrderTotal(
        List<ReceiptElement> elements,
        ReceiptData data,
        int width,
        ReceiptStrings s)
    {
        elements.Add(new ReceiptElement.Rule('='));
        elements.Add(new ReceiptElement.TextLine(s.OrderTotal, TextAlign.Center, Bold: true));
        foreach (var line in WrapText(FormatMoney(data.GrandTotal) + " TL", Math.Max(10, width / 2)))
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, Bold: true, WidthMultiplier: 2, HeightMultiplier: 2));
        if (data.Payments.Count > 0)
        {
            // Method names are uppercased and deduplicated while keeping first-seen order, so two
            // cash payments and one card payment list two names joined by " + ".
            var methods = string.Join(" + ", data.Payments.Select(p => s.Upper(s.PaymentMethod(p))).Distinct());
            foreach (var line in WrapText(s.PaymentUpper + ": " + methods, width))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, Bold: true, WidthMultiplier: 1, HeightMultiplier: 2));
        }
        elements.Add(new ReceiptElement.Rule('='));
    }

    /// <summary>
    /// Each payment gets its own amount row, followed directly by a change row when that payment's
    /// change is positive.
    /// </summary>
    internal static void AppendPayments(
        List<ReceiptElement> elements,
        ReceiptData data,
        int width,
        ReceiptStrings s)
    {
        foreach (var payment in data.Payments)
        {
            AppendKeyValue(elements, s.PaymentMethod(payment), FormatMoney(payment.Amount), width);
            if (payment.ChangeGiven.Minor > 0)
                AppendKeyValue(elements, s.Change, FormatMoney(payment.ChangeGiven), width);
        }
    }

    /// <summary>
    /// The two footer texts go through LocalizeDefault; the website and social media texts are
    /// printed as given.
    /// </summary>
    private static void AppendFooter(
        List<ReceiptElement> elements,
        ReceiptData data,
        int width,
        ReceiptStrings s)
    {
        if (!string.IsNullOrEmpty(data.FooterText))
            AppendWrapped(elements, s.LocalizeDefault(data.FooterText!), width, TextAlign.Center);

        if (!string.IsNullOrEmpty(data.FooterText2))
            AppendWrapped(elements, s.LocalizeDefault(data.FooterText2!), width, TextAlign.Center);

        if (!string.IsNullOrEmpty(data.Company.Website))
            AppendWrapped(elements, data.Company.Website!, width, TextAlign.Center);

        if (!string.IsNullOrEmpty(data.Company.SocialMedia))
            AppendWrapped(elements, data.Company.SocialMedia!, width, TextAlign.Center);
    }

    /// <summary>
    /// The label is drawn at double size when half the width can hold it; the default 7-character
    /// label needs a width of at least 14.
    /// </summary>
    public static void AppendQueueNoBlock(List<ReceiptElement> elements, int queueNo, int width, string label = "SIRA NO")
    {
        elements.Add(new ReceiptElement.Rule('='));

        var labelScale = width / 2 >= label.Length ? 2 : 1;
        elements.Add(new ReceiptElement.TextLine(
            label,
            TextAlign.Center,
            Bold: true,
            WidthMultiplier: labelScale,
            HeightMultiplier: labelScale));

        var value = queueNo.ToString(CultureInfo.InvariantCulture);
        // The digit scale is the width divided by the digit count, treated as at least 3, then
        // clamped to 2..4. At width 32, queue number 7 gives 32/3 = 10, so scale 4 and 8 columns.
        // At width 12, "12345" gives 12/5 = 2, so scale 2 and 6 columns.
        var scale = Math.Clamp(width / Math.Max(value.Length, 3), 2, 4);
        var columns = Math.Max(3, width / scale);
        foreach (var line in WrapText(value, columns))
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, Bold: true, WidthMultiplier: scale, HeightMultiplier: scale));

        elements.Add(new ReceiptElement.Rule('='));
    }

    /// <summary>
    /// Sections are printed in input order, filtered by position. Blank body lines are skipped, and
    /// one feed line follows each matching section.
    /// </summary>
    private static void AppendSections(
        List<ReceiptElement> elements,
        IReadOnlyList<ReceiptCustomSection> sections,
        ReceiptSectionPosition position,
        int width)
    {
        foreach (var section in sections)
        {
            if (section.Position != position)
                continue;

            if (!string.IsNullOrEmpty(section.Title))
            {
                foreach (var line in WrapText(section.Title!, width))
                    elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, Bold: true));
            }

            foreach (var raw in section.Body.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;

                foreach (var line in WrapText(raw, width))
                    elements.Add(new ReceiptElement.TextLine(line));
            }

            elements.Add(new ReceiptElement.Feed(1));
        }
    }

    /// <summary>
    /// Always uses the Turkish strings, whatever locale the receipt data carries.
    /// </summary>
    public static string PaymentMethodLabel(string method)
    {
        return ReceiptStrings.Turkish.PaymentMethod(method);
    }

    /// <summary>
    /// Works on the absolute value and puts the sign in front, so -123456 minor gives 1234 and 56,
    /// printed as "-1.234,56", and 5 gives "0,05".
    /// </summary>
    public static string FormatMoney(MoneyMinor amount)
    {
        var negative = amount.Minor < 0;
        var kuruş = Math.Abs(amount.Minor);
        var tl = kuruş / 100;
        var remainder = kuruş % 100;
        return $"{(negative ? "-" : string.Empty)}{GroupThousands(tl)},{remainder:D2}";
    }

    /// <summary>
    /// Quantities are stored with three implied decimals: 3000 prints as "3", 2500 as "2,500" with
    /// all three digits kept, and -1250 as "-1,250". The unit follows after one space.
    /// </summary>
    public static string FormatQuantity(QuantityScaled quantity, string unit)
    {
        var value = Math.Abs(quantity.Scaled);
        var whole = value / 1000;
        var fraction = value % 1000;
        var sign = quantity.Scaled < 0 ? "-" : string.Empty;
        var number = fraction == 0
            ? sign + GroupThousands(whole)
            : $"{sign}{GroupThousands(whole)},{fraction:D3}";
        return number + " " + unit;
    }

    /// <summary>
    /// An empty unit leaves a trailing space, which TrimEnd removes.
    /// </summary>
    public static string FormatQuantity(QuantityScaled quantity) => FormatQuantity(quantity, string.Empty).TrimEnd();

    /// <summary>
    /// Basis points are split into whole and hundredth percent with trailing zeros dropped: 1800
    /// gives "%18", 850 gives "%8,5" and 5 gives "%0,05".
    /// </summary>
    public static string FormatVatRate(VatRateBp rate)
    {
        var whole = rate.BasisPoints / 100;
        var fraction = rate.BasisPoints % 100;
        return fraction == 0
            ? $"%{whole}"
            : $"%{whole},{fraction.ToString("D2", CultureInfo.InvariantCulture).TrimEnd('0')}";
    }

    public static string TurkishUpper(string text) => ReceiptStrings.TurkishUpperCore(text);

    /// <summary>
    /// Adds a dot before every digit whose distance to the end is a multiple of three: for 1234567
    /// (length 7), dots go before index 1 and index 4, giving "1.234.567". Values of up to three
    /// digits return unchanged.
    /// </summary>
    private static string GroupThousands(long value)
    {
        var text = value.ToString(CultureInfo.InvariantCulture);
        if (text.Length <= 3)
            return text;

        var builder = new StringBuilder(text.Length + text.Length / 3);
        for (var index = 0; index < text.Length; index++)
        {
            if (index > 0 && (text.Length - index) % 3 == 0)
                builder.Append('.');
            builder.Append(text[index]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Fills the gap so the right text ends at the last column; at width 32, a 3-character left and
    /// a 5-character right get 24 spaces. When they do not fit, one space joins them and the line
    /// runs past the width.
    /// </summary>
    private static string PadColumns(string left, string right, int width)
    {
        var spaces = width - left.Length - right.Length;
        return spaces >= 1
            ? left + new string(' ', spaces) + right
            : left + " " + right;
    }

    /// <summary>
    /// The column count is the width divided by the width multiplier, with a floor of 10. A row
    /// stays on one line when left, a space and right fit. Otherwise the left text is wrapped only
    /// if it is longer than the columns on its own, and the right text follows on its own
    /// right-aligned lines at the same size.
    /// </summary>
    public static void AppendKeyValue(
        List<ReceiptElement> elements,
        string left,
        string right,
        int width,
        bool bold = false,
        int widthMultiplier = 1,
        int heightMultiplier = 1)
    {
        var columns = Math.Max(10, width / Math.Max(1, widthMultiplier));
        if (left.Length + 1 + right.Length <= columns)
        {
            elements.Add(new ReceiptElement.TextLine(
                PadColumns(left, right, columns),
                TextAlign.Left,
                bold,
                WidthMultiplier: widthMultiplier,
                HeightMultiplier: heightMultiplier));
            return;
        }

        IReadOnlyList<string> leftLines = left.Length > columns ? WrapText(left, columns) : new[] { left };
        foreach (var line in leftLines)
            elements.Add(new ReceiptElement.TextLine(
                line,
                TextAlign.Left,
                bold,
                WidthMultiplier: widthMultiplier,
                HeightMultiplier: heightMultiplier));
        foreach (var line in WrapText(right, columns))
            elements.Add(new ReceiptElement.TextLine(
                line,
                TextAlign.Right,
                bold,
                WidthMultiplier: widthMultiplier,
                HeightMultiplier: heightMultiplier));
    }

    /// <summary>
    /// Each newline-separated part is wrapped on its own; blank parts become empty lines because
    /// WrapText returns one empty string for them.
    /// </summary>
    private static void AppendWrapped(List<ReceiptElement> elements, string text, int width, TextAlign align)
    {
        foreach (var part in text.Split('\n'))
        {
            foreach (var line in WrapText(part, width))
                elements.Add(new ReceiptElement.TextLine(line, align));
        }
    }

    /// <summary>
    /// Greedy word wrap: runs of spaces collapse to single spaces, and words are added while the
    /// line plus a space plus the word still fit. For "abcdefghij kl" at width 4 the result is
    /// "abcd", "efgh", "ij", "kl". Empty or all-space input returns one empty line rather than
    /// none.
    /// </summary>
    public static IReadOnlyList<string> WrapText(string text, int width)
    {
        var lines = new List<string>();
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            lines.Add(string.Empty);
            return lines;
        }

        var words = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var current = new StringBuilder();
        foreach (var word in words)
        {
            var candidateLength = current.Length == 0 ? word.Length : current.Length + 1 + word.Length;
            if (candidateLength <= width)
            {
                if (current.Length > 0)
                    current.Append(' ');
                current.Append(word);
                continue;
            }

            if (current.Length > 0)
            {
                lines.Add(current.ToString());
                current.Clear();
            }

            var remaining = word;
            // A word longer than the width is cut into width-sized pieces, and its remainder
            // starts the next line so that following words can join it.
            while (remaining.Length > width)
            {
                lines.Add(remaining[..width]);
                remaining = remaining[width..];
            }

            current.Append(remaining);
        }

        if (current.Length > 0)
            lines.Add(current.ToString());

        return lines;
    }

    /// <summary>
    /// Returns a copy made with with-expressions, in which the company fields, the line texts, the
    /// section texts and the top-level strings are passed through SanitizeText. Null fields stay
    /// null, and missing sections stay null.
    /// </summary>
    private static ReceiptData SanitizeInput(ReceiptData data)
    {
        var company = data.Company with
        {
            Name = SanitizeText(data.Company.Name),
            LegalTitle = SanitizeNullable(data.Company.LegalTitle),
            Address = SanitizeNullable(data.Company.Address),
            Phone = SanitizeNullable(data.Company.Phone),
            TaxOffice = SanitizeNullable(data.Company.TaxOffice),
            TaxNumber = SanitizeNullable(data.Company.TaxNumber),
            Website = SanitizeNullable(data.Company.Website),
            SocialMedia = SanitizeNullable(data.Company.SocialMedia),
        };

        var lines = data.Lines.Select(l => l with
        {
            ProductName = SanitizeText(l.ProductName),
            Barcode = SanitizeNullable(l.Barcode),
            VariantName = SanitizeNullable(l.VariantName),
            Note = SanitizeNullable(l.Note),
        }).ToList();

        var sections = data.CustomSections?.Select(s => s with
        {
            Title = SanitizeNullable(s.Title),
            Body = SanitizeText(s.Body),
        }).ToList();

        return data with
        {
            Company = company,
            BranchName = SanitizeNullable(data.BranchName),
            TerminalName = SanitizeNullable(data.TerminalName),
            CashierName = SanitizeNullable(data.CashierName),
            DocumentNo = SanitizeText(data.DocumentNo),
            CustomerName = SanitizeNullable(data.CustomerName),
            CustomerPhone = SanitizeNullable(data.CustomerPhone),
            CustomerAddress = SanitizeNullable(data.CustomerAddress),
            Note = SanitizeNullable(data.Note),
            Lines = lines,
            Title = SanitizeNullable(data.Title),
            HeaderText = SanitizeNullable(data.HeaderText),
            FooterText = SanitizeNullable(data.FooterText),
            FooterText2 = SanitizeNullable(data.FooterText2),
            CustomSections = sections,
            QrContent = SanitizeNullable(data.QrContent),
        };
    }

    internal static string SanitizeUserText(string text) => SanitizeText(text);

    /// <summary>
    /// Keeps newlines and every character with a code of 32 or more except 127, so tabs and
    /// carriage returns are dropped: "a\r\nb\tc" becomes "a\nbc", while non-ASCII letters are kept.
    /// </summary>
    private static string SanitizeText(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (ch == '\n' || (ch >= 32 && ch != 127))
                builder.Append(ch);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Null passes through as null, so optional fields keep their "not set" meaning for the
    /// IsNullOrEmpty checks in the render path.
    /// </summary>
    private static string? SanitizeNullable(string? text) => text is null ? null : SanitizeText(text);
}
