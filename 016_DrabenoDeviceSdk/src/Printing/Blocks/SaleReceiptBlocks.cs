/*
 * Turns a receipt's data into a list of printer elements by passing its configured blocks to
 * ReceiptBlockEngine, which calls back into RenderBlock once per block. RenderBlock picks a case
 * by the block's type string and hands the work to the Append helpers, which all write into the
 * same output list in block order. VariablesFor builds the placeholder values that templated text
 * such as the title draws on. A Gift receipt hides money throughout: its money variables are null,
 * the money columns on item lines are turned off, and the totals, grand total, amount in words,
 * payments and fiscal number blocks print nothing.
 */
using System.Globalization;
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing.Blocks;

public static class SaleReceiptBlocks
{
    /// <summary>
    /// Builds the render context from the profile, width, strings and the variables of this
    /// receipt, and copies the company and queue number onto it. The lambda captures data, so
    /// RenderBlock can read the whole receipt even though the engine's callback only passes the
    /// block, the context and the output list.
    /// </summary>
    public static List<ReceiptElement> Render(ReceiptData data, ReceiptPrinterProfile profile, int width, ReceiptStrings s)
    {
        var context = new BlockRenderContext(profile, width, s, VariablesFor(data, s))
        {
            Company = data.Company,
            QueueNo = data.QueueNo
        };
        return ReceiptBlockEngine.Render(data.Blocks, ReceiptBlockFamily.Sale, context,
            (block, ctx, output) => RenderBlock(block, ctx, output, data));
    }

    /// <summary>
    /// Keys stay in the template language exactly as written, because templates refer to them by
    /// these names. For Gift receipts every money value of the sale and the payment fields are set
    /// to null, while the customer balance is still passed through.
    /// </summary>
    public static ReceiptVariables VariablesFor(ReceiptData data, ReceiptStrings s)
    {
        var showsMoney = data.Kind != ReceiptKind.Gift;

        // Returns null instead of the minor amount on Gift receipts, so each sale money entry
        // below follows the same rule.
        long? Minor(MoneyMinor amount) => showsMoney ? amount.Minor : null;

        // {satis.odemeTipi}: "NAKİT", or "NAKİT + KREDİ KARTI" when split paid.
        var paymentMethods = data.Payments.Select(s.PaymentMethod).Distinct().ToList();

        // {satis.paraUstu}: change handed back from cash handling (0 if none).
        var changeMinor = data.Payments.Aggregate(0L, (sum, p) => sum + p.ChangeGiven.Minor);

        // The item count and queue number pass their raw value as a third argument next to the
        // text. Change is set only when the summed ChangeGiven is positive. For example, payments
        // with change 0 and 250 minor give 250, while all-zero change gives null.
        return new ReceiptVariables()
            // ### General ###
            .Set("firma.adi", data.Company.Name)
            .Set("firma.adres", data.Company.Address)
            .Set("firma.telefon", data.Company.Phone)
            .Set("firma.vergiDairesi", data.Company.TaxOffice)
            .Set("firma.vergiNo", data.Company.TaxNumber)
            .Set("sube.adi", data.BranchName)
            .Set("kasa.adi", data.TerminalName)
            .Set("kasiyer.adi", data.CashierName)
            .Set("belge.no", data.DocumentNo)
            .Set("belge.tarih", ReceiptTime.Date(data.IssuedAtLocal))
            .Set("belge.saat", ReceiptTime.Time(data.IssuedAtLocal))
            .SetFlag("belge.tekrarBaski", data.IsReprint)
            // ### Customer ###
            .Set("musteri.adi", data.CustomerName)
            .Set("musteri.telefon", data.CustomerPhone)
            .Set("musteri.adres", data.CustomerAddress)
            .SetMoney("musteri.bakiye", data.CustomerBalance?.Minor)
            // ### Sale ###
            .SetMoney("satis.araToplam", Minor(data.SubtotalNet))
            .SetMoney("satis.indirim", Minor(data.TotalDiscount))
            .SetMoney("satis.kdv", Minor(data.TotalVat))
            .SetMoney("satis.toplam", Minor(data.GrandTotal))
            .Set("satis.urunSayisi", data.Lines.Count.ToString(CultureInfo.InvariantCulture), data.Lines.Count)
            .Set("satis.not", data.Note)
            .Set("satis.siraNo", data.QueueNo?.ToString(CultureInfo.InvariantCulture), data.QueueNo)
            .Set("satis.maliFisNo", showsMoney ? data.FiscalReceiptNo : null)
            .Set("satis.odemeTipi", showsMoney ? string.Join(" + ", paymentMethods) : null)
            .SetMoney("satis.paraUstu", showsMoney && changeMinor > 0 ? changeMinor : null)
            .SetFlag("satis.paketServis", data.CustomerBlock is not null)
            // ### Procari ###
            .Set("proCari.kural", data.ProCari?.RuleName)
            .Set("proCari.sonrakiSeviye", data.ProCari?.NextLevelText);
    }

    /// <summary>
    /// Returns true for every type it knows, even when a case prints nothing because of the receipt
    /// kind or missing data. It returns false only in the default case.
    /// </summary>
    private static bool RenderBlock(ReceiptBlock block, BlockRenderContext context, List<ReceiptElement> output, ReceiptData data)
    {
        var s = context.Strings;
        var width = context.Width;
        var props = block.Props;
        var showsMoney = data.Kind != ReceiptKind.Gift;

        // Block types are matched as exact, case-sensitive strings.
        switch (block.Type)
        {
            // ### General ###
            case "title":
            {
                // A configured {text} is used as the title; left blank it
                // falls back to the return title for returns and prints nothing otherwise.
                var configured = props.Text("text", string.Empty).Trim();
                // Text is localized first and its placeholders filled in after that, so a
                // localized default can still contain variables. Text made only of whitespace
                // trims to empty and counts as blank.
                var title = configured.Length > 0
                    ? context.Variables.Apply(s.LocalizeDefault(configured))
                    : data.Kind == ReceiptKind.Return ? s.ReturnTitle : null;
                if (title is not null)
                {
                    // Unless the block style says otherwise, the title is centered, bold and at
                    // double width.
                    ReceiptBlockEngine.AppendStyled(output, title, block.Style, width, TextAlign.Center, bold: true, defaultHeightMultiplier: 1, defaultWidthMultiplier: 2);
                }

                return true;
            }

            case "reprintStamp":
                // Prints nothing on a first print. On a reprint it prints the copy stamp, then the
                // reprint time if one is known, then a dash rule.
                if (data.IsReprint)
                {
                    output.Add(new ReceiptElement.TextLine(s.CopyStamp, TextAlign.Center, Bold: true, HeightMultiplier: 1, WidthMultiplier: 1));
                    if (data.ReprintedAtLocal is { } reprinted)
                        output.Add(new ReceiptElement.TextLine($"{s.ReprintedAt}: {ReceiptTime.DateTime(reprinted)}", TextAlign.Center, Bold: false, HeightMultiplier: 1, WidthMultiplier: 1));
                    output.Add(new ReceiptElement.Rule('-'));
                }

                return true;

            // ### General ###
            case "meta":
                AppendMeta(output, data, props, width, s);
                return true;

            // ### Customer ###
            case "customer":
                AppendCustomer(output, data, props, width, s);
                return true;

            // ### Sale ###
            case "lines":
                AppendLines(output, data, props, width, s);
                return true;

            case "totals":
                // These kinds have no subtotal, discount or VAT section, so the block is treated
                // as handled and left empty.
                if (data.Kind is ReceiptKind.Payment or ReceiptKind.GoodsIssue or ReceiptKind.Gift)
                {
                    return true;
                }

                AppendTotals(output, data, props, width, s);
                return true;

            case "grandTotal":
                // Gift receipts are filtered out inside AppendGrandTotal, not here.
                AppendGrandTotal(output, data, props, width, s);
                return true;

            case "inWords":
                if (showsMoney)
                {
                    // Spells out the grand total, which is the same amount the grandTotal block
                    // prints.
                    ReceiptBlockEngine.AppendStyled(output, s.InWords + ": " + s.MoneyInWords(data.GrandTotal),
                        block.Style, width, TextAlign.Left, bold: false, defaultHeightMultiplier: 1, defaultWidthMultiplier: 1);
                }

                return true;

            case "payments":
                // The separator is printed only together with the payment lines, so an empty
                // payments block leaves no stray rule.
                if (showsMoney && data.Payments.Count > 0)
                {
                    ReceiptRenderer.AppendPayments(output, data, width, s);
                    if (props.Bool("separator", true))
                    {
                        output.Add(new ReceiptElement.Rule('-'));
                    }
                }

                return true;

            // ### Sale — MALİ FİŞ NO ###
            case "fiscalNo":
                // Needs a non-empty fiscal number. A null or empty one prints nothing.
                if (showsMoney && data.FiscalReceiptNo is { Length: > 0 } fiscalNo)
                {
                    ReceiptBlockEngine.AppendStyled(output, s.FiscalReceiptNo + ": " + fiscalNo,
                        block.Style, width, TextAlign.Left, bold: false, defaultHeightMultiplier: 1, defaultWidthMultiplier: 1);
                }

                return true;

            // ### Procari ###
            case "proCari":
                // Only plain sales with a non-empty next-level text print this line. A null
                // RuleName is written as empty text by the interpolation.
                if (data.Kind == ReceiptKind.Sale && data.ProCari is { NextLevelText: { Length: > 0 } nextLevel } proCari)
                {
                    ReceiptBlockEngine.AppendStyled(output,
                        $"{s.ProCariPrefix} • {proCari.RuleName} · {s.ProCariNextPurchase} {nextLevel}",
                        block.Style, width, TextAlign.Center, bold: false, defaultHeightMultiplier: 1, defaultWidthMultiplier: 1);
                }

                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Each of the five fields is shown unless its property turns it off. Terminal, cashier and
    /// branch are also skipped when their value is empty.
    /// </summary>
    private static void AppendMeta(List<ReceiptElement> output, ReceiptData data, ReceiptBlockProps props, int width, ReceiptStrings s)
    {
        var showDocNo = props.Bool("showDocNo", true);
        var showDateTime = props.Bool("showDateTime", true);
        var dateTime = ReceiptTime.DateTime(data.IssuedAtLocal);

        // When both fields are shown they share one line: the padded document number
        // label and value on the left, the date and time on the right.
        if (showDocNo && showDateTime)
        {
            // The padded label plus the number forms the left side, and AppendKeyValue sets the
            // date and time against the right side.
            ReceiptRenderer.AppendKeyValue(output, s.DocumentNo.PadRight(ReceiptRenderer.LabelWidth(s.DocumentNo)) + data.DocumentNo, dateTime, width);
        }
        else
        {
            if (showDocNo)
            {
                ReceiptRenderer.AppendLabeled(output, s.DocumentNo, data.DocumentNo, width);
            }

            if (showDateTime)
            {
                ReceiptRenderer.AppendLabeled(output, s.Date, dateTime, width);
            }
        }

        // The terminal text is prebuilt with a padded label for the shared line, while the cashier
        // text uses a single space between label and name.
        var terminalLine = props.Bool("showTerminal", true) && !string.IsNullOrEmpty(data.TerminalName)
            ? s.Terminal.PadRight(ReceiptRenderer.LabelWidth(s.Terminal)) + data.TerminalName
            : null;
        var cashierLine = props.Bool("showCashier", true) && !string.IsNullOrEmpty(data.CashierName)
            ? s.Cashier + " " + data.CashierName
            : null;
        // Terminal and cashier share one line only when both are shown; a lone
        // field stays a plain labeled line.
        if (terminalLine is not null && cashierLine is not null)
        {
            ReceiptRenderer.AppendKeyValue(output, terminalLine, cashierLine, width);
        }
        else if (terminalLine is not null)
        {
            // A lone field is passed as separate label and value instead of the prebuilt string.
            ReceiptRenderer.AppendLabeled(output, s.Terminal, data.TerminalName, width);
        }
        else if (cashierLine is not null)
        {
            ReceiptRenderer.AppendLabeled(output, s.Cashier, data.CashierName, width);
        }

        if (props.Bool("showBranch", true) && !string.IsNullOrEmpty(data.BranchName))
        {
            ReceiptRenderer.AppendLabeled(output, s.Branch, data.BranchName, width);
        }
    }

    /// <summary>
    /// The customer name has no toggle of its own. The balance is never shown on Purchase receipts.
    /// When no field has content, the method returns before printing anything, including the frame
    /// rules.
    /// </summary>
    private static void AppendCustomer(List<ReceiptElement> output, ReceiptData data, ReceiptBlockProps props, int width, ReceiptStrings s)
    {
        var phone = props.Bool("showPhone", true) ? data.CustomerPhone : null;
        var address = props.Bool("showAddress", true) ? data.CustomerAddress : null;
        var note = props.Bool("showNote", true) ? data.Note : null;
        var balance = props.Bool("showBalance", true) && data.Kind != ReceiptKind.Purchase
            ? data.CustomerBalance
            : null;
        var hasContent = !string.IsNullOrEmpty(data.CustomerName)
            || !string.IsNullOrEmpty(phone)
            || !string.IsNullOrEmpty(address)
            || !string.IsNullOrEmpty(note)
            || balance is not null;
        if (!hasContent)
        {
            return;
        }

        // "always" and "never" force the mode. Any other value follows CustomerBlock.Emphasized,
        // and a missing customer block means plain mode.
        var emphasize = props.Text("emphasize", "auto") switch
        {
            "always" => true,
            "never" => false,
            _ => data.CustomerBlock?.Emphasized == true,
        };

        // Plain mode prints labeled lines in this order: name, phone, address, balance, note. The
        // name is labeled as supplier on Purchase receipts.
        if (!emphasize)
        {
            if (!string.IsNullOrEmpty(data.CustomerName))
                ReceiptRenderer.AppendLabeled(output, data.Kind == ReceiptKind.Purchase ? s.Supplier : s.Customer, data.CustomerName, width);
            if (!string.IsNullOrEmpty(phone))
                ReceiptRenderer.AppendLabeled(output, s.Phone, phone, width);
            if (!string.IsNullOrEmpty(address))
                ReceiptRenderer.AppendLabeled(output, s.Address, address, width);
            if (balance is not null)
                ReceiptRenderer.AppendLabeled(output, s.Balance, ReceiptRenderer.FormatMoney(balance.Value) + " TL", width);
            if (!string.IsNullOrEmpty(note))
                ReceiptRenderer.AppendLabeled(output, s.Note, note, width);

            return;
        }

        // Name and phone print at double width, so they wrap at half the character width with a
        // floor of 10. For example, width 48 gives 24, and width 16 gives 10 instead of 8.
        var availableWidth = Math.Max(10, width / 2);
        output.Add(new ReceiptElement.Rule('='));
        if (!string.IsNullOrEmpty(data.CustomerName))
        {
            foreach (var line in ReceiptRenderer.WrapText(s.Upper(data.CustomerName), availableWidth))
            {
                output.Add(new ReceiptElement.TextLine(line, TextAlign.Left, Bold: true, HeightMultiplier: 2, WidthMultiplier: 2));
            }
        }

        if (!string.IsNullOrEmpty(phone))
        {
            foreach (var line in ReceiptRenderer.WrapText(phone, availableWidth))
            {
                output.Add(new ReceiptElement.TextLine(line, TextAlign.Left, Bold: true, HeightMultiplier: 2, WidthMultiplier: 2));
            }
        }

        if (!string.IsNullOrEmpty(address))
        {
            foreach (var line in ReceiptRenderer.WrapText(address, width))
            {
                output.Add(new ReceiptElement.TextLine(line, TextAlign.Left, Bold: false, HeightMultiplier: 1, WidthMultiplier: 2));
            }
        }

        // The balance keeps the normal labeled layout inside the emphasized frame.
        if (balance is not null)
            ReceiptRenderer.AppendLabeled(output, s.Balance, ReceiptRenderer.FormatMoney(balance.Value) + " TL", width);
        if (!string.IsNullOrEmpty(note))
        {
            foreach (var line in ReceiptRenderer.WrapText(s.NoteUpper + ": " + note, width))
            {
                output.Add(new ReceiptElement.TextLine(line, TextAlign.Left, Bold: true, HeightMultiplier: 1, WidthMultiplier: 1));
            }
        }

        output.Add(new ReceiptElement.Rule('='));
    }

    /// <summary>
    /// A receipt with no lines prints nothing here, not even the header. Every money column is
    /// forced off on Gift receipts whatever the properties say, while unit, barcode and note follow
    /// their properties alone. Any layout value other than "oneLine" gives the two-line layout.
    /// </summary>
    private static void AppendLines(List<ReceiptElement> output, ReceiptData data, ReceiptBlockProps props, int width, ReceiptStrings s)
    {
        if (data.Lines.Count == 0)
        {
            return;
        }

        var showsMoney = data.Kind != ReceiptKind.Gift;
        var showLineTotal = showsMoney && props.Bool("showLineTotal", true);
        var showUnitPrice = showsMoney && props.Bool("showUnitPrice", true);
        var showUnit = props.Bool("showUnit", true);
        var showVatRate = showsMoney && props.Bool("showVatRate", false);
        var showBarcode = props.Bool("showBarcode", false);
        var showLineDiscount = showsMoney && props.Bool("showDiscount", true);
        var showNote = props.Bool("showNote", true);
        var boldName = props.Bool("boldName", false);
        var oneLine = props.Text("layout", "twoLine") == "oneLine";

        // The header gets an amount column only when line totals are shown, so it matches the rows
        // below it.
        if (props.Bool("showHeader", true))
        {
            if (showLineTotal)
            {
                ReceiptRenderer.AppendKeyValue(output, s.ColumnItem, s.ColumnAmount, width, bold: true);
            }
            else
            {
                output.Add(new ReceiptElement.TextLine(s.ColumnItem, TextAlign.Left, Bold: true, HeightMultiplier: 1, WidthMultiplier: 1));
            }

            output.Add(new ReceiptElement.Rule('-'));
        }

        foreach (var line in data.Lines)
        {
            // The variant, if it has a name, is joined to the product name with " - ".
            var productName = s.LocalizeDefault(line.ProductName);
            var prefix = string.IsNullOrWhiteSpace(line.VariantName) ? productName : $"{productName} - {line.VariantName}";
            var quantity = showUnit
                ? ReceiptRenderer.FormatQuantity(line.Quantity, s.Unit(line.Unit))
                : ReceiptRenderer.FormatQuantity(line.Quantity);

            // In one-line layout, a quantity text q and a name n print as "q x n", with the line
            // total on the right. Without totals the text is wrapped instead.
            if (oneLine)
            {
                var left = $"{quantity} x {prefix}";
                if (showLineTotal)
                {
                    ReceiptRenderer.AppendKeyValue(output, left, ReceiptRenderer.FormatMoney(line.LineTotal), width, bold: boldName);
                }
                else
                {
                    foreach (var row in ReceiptRenderer.WrapText(left, width))
                    {
                        output.Add(new ReceiptElement.TextLine(row, TextAlign.Left, Bold: boldName, HeightMultiplier: 1, WidthMultiplier: 1));
                    }
                }
            }
            else
            {
                // Two-line layout prints the wrapped name here and leaves quantity and price to
                // the detail row further down.
                foreach (var nameLine in ReceiptRenderer.WrapText(prefix, width))
                {
                    output.Add(new ReceiptElement.TextLine(nameLine, TextAlign.Left, Bold: boldName, HeightMultiplier: 1, WidthMultiplier: 1));
                }
            }

            // The barcode comes right after the name in both layouts, indented three spaces.
            if (showBarcode && !string.IsNullOrWhiteSpace(line.Barcode))
            {
                output.Add(new ReceiptElement.TextLine("   " + line.Barcode, TextAlign.Left, Bold: false, HeightMultiplier: 1, WidthMultiplier: 1));
            }

            // The detail row exists only in two-line layout, because one-line layout already
            // printed the quantity.
            if (!oneLine)
            {
                // Detail row: quantity, optional unit price and optional VAT rate.
                var detail = showUnitPrice
                    ? $"   {quantity} x {ReceiptRenderer.FormatMoney(line.UnitPrice)}"
                    : "   " + quantity;
                if (showVatRate)
                {
                    detail += " " + ReceiptRenderer.FormatVatRate(line.VatRate);
                }

                if (showLineTotal)
                {
                    ReceiptRenderer.AppendKeyValue(output, detail, ReceiptRenderer.FormatMoney(line.LineTotal), width);
                }
                else
                {
                    output.Add(new ReceiptElement.TextLine(detail, TextAlign.Left, Bold: false, HeightMultiplier: 1, WidthMultiplier: 1));
                }
            }

            // Only discounts above zero are shown, with a minus sign in front.
            if (showLineDiscount && line.DiscountAmount.Minor > 0)
            {
                ReceiptRenderer.AppendKeyValue(output, "   " + s.LineDiscount, "-" + ReceiptRenderer.FormatMoney(line.DiscountAmount), width);
            }

            if (showNote && !string.IsNullOrWhiteSpace(line.Note))
            {
                // Wraps three characters narrower to make room for the indent added below. For
                // example, width 32 wraps at 29, so each line still fits in 32 columns. The floor
                // of 10 applies on very narrow widths.
                foreach (var noteLine in ReceiptRenderer.WrapText("- " + line.Note, Math.Max(10, width - 3)))
                {
                    output.Add(new ReceiptElement.TextLine("   " + noteLine, TextAlign.Left, Bold: false, HeightMultiplier: 1, WidthMultiplier: 1));
                }
            }
        }
    }

    /// <summary>
    /// Subtotal, total discount and ProCari discount each print only when their property allows it;
    /// the two discounts also need an amount above zero. The "vat" property then picks "none",
    /// "total" or a per-rate breakdown, and the breakdown falls back to a single total line when
    /// there are no rate buckets.
    /// </summary>
    private static void AppendTotals(List<ReceiptElement> output, ReceiptData data, ReceiptBlockProps props, int width, ReceiptStrings s)
    {
        if (props.Bool("showSubtotal", true))
        {
            ReceiptRenderer.AppendKeyValue(output, s.Subtotal, ReceiptRenderer.FormatMoney(data.SubtotalNet), width);
        }

        if (props.Bool("showDiscount", true) && data.TotalDiscount.Minor > 0)
        {
            ReceiptRenderer.AppendKeyValue(output, s.TotalDiscount, "-" + ReceiptRenderer.FormatMoney(data.TotalDiscount), width);
        }

        // The ProCari discount is listed right below the total discount, indented.
        if (props.Bool("showProCari", true) && data.ProCari is { DiscountAmount.Minor: > 0 } proCari)
        {
            ReceiptRenderer.AppendKeyValue(output, "  " + proCari.Label(s), "-" + ReceiptRenderer.FormatMoney(proCari.DiscountAmount), width);
        }

        var vatMode = props.Text("vat", "breakdown");
        if (vatMode == "none")
        {
            return;
        }

        if (vatMode == "total" || data.VatBreakdown.Count == 0)
        {
            ReceiptRenderer.AppendKeyValue(output, s.Vat, ReceiptRenderer.FormatMoney(data.TotalVat), width);
            return;
        }

        foreach (var bucket in data.VatBreakdown)
        {
            // The rate is printed from basis points divided by 100, so 1800 prints as "%18".
            ReceiptRenderer.AppendKeyValue(output, $"{s.Vat} %{bucket.Rate.BasisPoints / 100}", ReceiptRenderer.FormatMoney(bucket.Vat), width);
        }
    }

    /// <summary>
    /// Gift receipts print nothing. The "size" property picks "1x1" or "1x2", and any other value
    /// gives 2x2. When "framed" is on (the default), the total sits between two '=' rules.
    /// </summary>
    private static void AppendGrandTotal(List<ReceiptElement> output, ReceiptData data, ReceiptBlockProps props, int width, ReceiptStrings s)
    {
        if (data.Kind == ReceiptKind.Gift)
        {
            return;
        }

        var framed = props.Bool("framed", true);
        var (heightMultiplier, widthMultiplier) = props.Text("size", "2x2") switch
        {
            "1x1" => (1, 1),
            "1x2" => (1, 2),
            _ => (2, 2),
        };
        if (framed)
        {
            output.Add(new ReceiptElement.Rule('='));
        }

        // deliveryStyle prints a centered order total with the payment methods
        // instead of the plain total row when the customer block asks for it.
        if (data.Kind is not ReceiptKind.Collection and not ReceiptKind.Purchase
            && props.Bool("deliveryStyle", true)
            && data.CustomerBlock is { ShowOrderTotal: true })
        {
            output.Add(new ReceiptElement.TextLine(s.OrderTotal, TextAlign.Center, Bold: true, HeightMultiplier: 1, WidthMultiplier: 1));
            // The wrap width is the character width divided by the height multiplier, with a floor
            // of 10. For example, width 48 at size 2x2 wraps at 24.
            foreach (var line in ReceiptRenderer.WrapText(ReceiptRenderer.FormatMoney(data.GrandTotal) + " TL", Math.Max(10, width / heightMultiplier)))
            {
                output.Add(new ReceiptElement.TextLine(line, TextAlign.Center, Bold: true, HeightMultiplier: heightMultiplier, WidthMultiplier: widthMultiplier));
            }

            if (data.Payments.Count > 0)
            {
                // Printed as "ÖDEME: NAKİT".
                var paymentMethods = string.Join(" + ", data.Payments.Select(p => s.Upper(s.PaymentMethod(p))).Distinct());
                foreach (var line in ReceiptRenderer.WrapText(s.PaymentUpper + ": " + paymentMethods, width))
                {
                    output.Add(new ReceiptElement.TextLine(line, TextAlign.Center, Bold: true, HeightMultiplier: 1, WidthMultiplier: 2));
                }
            }
        }
        else
        {
            // Collection receipts label the amount as collected. Every other kind that reaches
            // this branch uses the grand total label.
            var label = data.Kind == ReceiptKind.Collection ? s.CollectedAmount : s.GrandTotal;
            ReceiptRenderer.AppendKeyValue(output, label,
                ReceiptRenderer.FormatMoney(data.GrandTotal) + " TL", width,
                bold: true, heightMultiplier: heightMultiplier, widthMultiplier: widthMultiplier);
        }

        if (framed)
        {
            output.Add(new ReceiptElement.Rule('='));
        }
    }
}
