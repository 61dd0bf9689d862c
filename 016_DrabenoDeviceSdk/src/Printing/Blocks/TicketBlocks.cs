/*
 * Builds the element list for a preparation (order) ticket from configured blocks. Render makes
 * one render context holding the variables from VariablesFor, then hands each block to
 * ReceiptBlockEngine with a callback into RenderBlock, which sends each known block type to a
 * private Append helper. A single "round note" is attached next to an anchor block; if no anchor
 * block is reached, the note goes at the very top. The helpers share the Clean, Money, AddField
 * and AddIndented formatters, so user text is sanitized and made single-line in the same way
 * everywhere.
 */
using Drabeno.DeviceSdk.Printing;
using Drabeno.Primitives;

namespace Drabeno.DeviceSdk.Printing.Blocks;

/// <summary>Hazırlama (sipariş) fişi blokları.</summary>
public static class TicketBlocks
{
    public static List<ReceiptElement> Render(PreparationTicketData data, PreparationTicketConfig config,
                                              ReceiptPrinterProfile profile, int width, ReceiptStrings s, bool groupIdenticalItems)
    {
        // The context carries the width, strings and placeholder variables that every block
        // callback reads, plus the company and queue number.
        var context = new BlockRenderContext(profile, width, s, VariablesFor(data, config, s)) { Company = config.Company, QueueNo = data.QueueNo };

        IReadOnlyList<ReceiptBlock> blocks = config.Blocks;
        // The round note anchors to the items block only if one will actually render for this
        // context; otherwise it falls back to orderInfo, even when no orderInfo block is
        // configured.
        var anchor = blocks.Any(b => b.Type == "items" && ReceiptBlockEngine.WillRender(b, ReceiptBlockFamily.Ticket, context)) ? "items" : "orderInfo";
        // Captured by the callback so the note is emitted at most once, even when several blocks
        // share the anchor type.
        var roundNoteEmitted = false;

        var output = ReceiptBlockEngine.Render(blocks, ReceiptBlockFamily.Ticket, context, (block, ctx, elements) =>
        {
            var isAnchor = !roundNoteEmitted && block.Type == anchor;
            if (isAnchor) roundNoteEmitted = true;
            // For an items anchor the note goes before the item lines; for an orderInfo anchor it
            // goes after the order info.
            if (isAnchor && anchor == "items") PreparationTicketRenderer.AppendRoundNote(elements, data, ctx.Width, ctx.Strings);
            var emitted = RenderBlock(block, ctx, elements, data, groupIdenticalItems);
            if (isAnchor && anchor == "orderInfo") PreparationTicketRenderer.AppendRoundNote(elements, data, ctx.Width, ctx.Strings);
            return emitted;
        });

        // No block matched the anchor, for example when orderInfo was chosen but is not
        // configured, so the note is prepended to the whole output instead of being dropped.
        if (!roundNoteEmitted)
        {
            var note = new List<ReceiptElement>();
            PreparationTicketRenderer.AppendRoundNote(note, data, context.Width, s);
            output.InsertRange(0, note);
        }
        return output;
    }

    /// <summary>
    /// Builds the placeholder set that custom block text is filled from, such as the station
    /// block's "text" prop via context.Variables.Apply.
    /// </summary>
    public static ReceiptVariables VariablesFor(PreparationTicketData data, PreparationTicketConfig config, ReceiptStrings s)
    {
        var company = config.Company;
        // The sale total prefers the grand total and falls back to the delivery amount: with
        // GrandTotalMinor null and DeliveryAmountMinor 12500, "satis.toplam" is set from 12500.
        long? amount = data.GrandTotalMinor ?? data.DeliveryAmountMinor;
        return new ReceiptVariables()
            .Set("firma.adi", company?.Name).Set("firma.adres", company?.Address).Set("firma.telefon", company?.Phone)
            .Set("firma.vergiDairesi", company?.TaxOffice).Set("firma.vergiNo", company?.TaxNumber)
            .Set("kasa.adi", data.TerminalName).Set("kasiyer.adi", data.CashierName).Set("belge.no", data.ReceiptNumber)
            .Set("belge.tarih", ReceiptTime.Date(data.CreatedAt)).Set("belge.saat", ReceiptTime.Time(data.CreatedAt))
            .SetFlag("belge.tekrarBaski", data.IsReprint)
            .Set("istasyon.adi", data.PrinterName).Set("masa.adi", data.TableName)
            .Set("siparis.tipi", s.OrderType(data.OrderType)).Set("musteri.adi", data.CustomerName)
            .Set("musteri.telefon", data.DeliveryPhone).Set("musteri.adres", data.DeliveryAddress).Set("satis.not", data.SaleNote)
            .SetMoney("satis.toplam", amount).Set("satis.urunSayisi", data.Items.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), data.Items.Count)
            .Set("satis.odemeTipi", CollectionLabel(data, s))
            .Set("satis.siraNo", data.QueueNo?.ToString(System.Globalization.CultureInfo.InvariantCulture), data.QueueNo is { } q ? q : null)
            .SetFlag("satis.paketServis", data.IsCourier).Set("bekletme.kodu", data.ParkedCode);
    }

    /// <summary>
    /// Returns true for every type handled here, even when nothing was appended because data was
    /// missing; it returns false only for unlisted types.
    /// </summary>
    private static bool RenderBlock(ReceiptBlock block, BlockRenderContext context, List<ReceiptElement> output, PreparationTicketData data, bool groupIdenticalItems)
    {
        var s = context.Strings; var width = context.Width; var p = block.Props;
        switch (block.Type)
        {
            case "station":
                {
                    var custom = p.Text("text", string.Empty).Trim();
                    // Non-blank custom text wins and has its placeholders applied; otherwise
                    // courier orders show the pickup or package label and other orders show the
                    // printer name.
                    var text = custom.Length > 0 ? context.Variables.Apply(s.LocalizeDefault(custom)) : data.IsCourier ? data.IsPickupOrder ? s.PickupOrder : s.PackageOrder : data.PrinterName;
                    ReceiptBlockEngine.AppendStyled(output, text, block.Style, width, TextAlign.Left, true, 2, 2);
                    return true;
                }
            case "reprintStamp":
                if (data.IsReprint) { output.Add(new ReceiptElement.TextLine(s.ReprintStamp, TextAlign.Center, true, false, 1, 1)); output.Add(new ReceiptElement.Rule('=')); }
                return true;
            case "banner":
                if (!string.IsNullOrWhiteSpace(data.Banner))
                {
                    // Double-width text fits half the columns, with a floor of 10: width 32 wraps
                    // at 16, width 16 wraps at 10.
                    foreach (var chunk in ReceiptRenderer.WrapText(Clean(data.Banner), Math.Max(10, width / 2))) output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Center, true, false, 2, 2));
                    output.Add(new ReceiptElement.Rule('='));
                }
                return true;
            case "orderInfo": AppendOrderInfo(output, data, p, width, s); return true;
            case "customer": AppendCustomer(output, data, p, width, s); return true;
            case "items":
                AppendItems(output, data, p, width, s, groupIdenticalItems); PreparationInfoSection.Append(output, data, width, s); return true;
            case "totals":
                // The grand-total block appears only when a grand total exists, but the fiscal
                // shares section below is appended in every case.
                if (data.GrandTotalMinor is { } shareTotal)
                {
                    // A discount line appears only for a positive minor amount with the prop
                    // enabled, and is shown with a leading minus.
                    if (p.Bool("showProCari", true) && data.ProCari is { DiscountAmount.Minor: > 0 } cari)
                        ReceiptRenderer.AppendKeyValue(output, cari.Label(s), "-" + Money(cari.DiscountAmount.Minor), width);
                    PreparationFiscalSharesSection.AppendAdjustments(output, data, width, s);
                    var framed = p.Bool("framed", true);
                    if (framed) output.Add(new ReceiptElement.Rule('='));
                    ReceiptRenderer.AppendKeyValue(output, s.GrandTotal, Money(shareTotal) + " TL", width, true, 2, 2);
                    if (framed) output.Add(new ReceiptElement.Rule('='));
                }
                PreparationFiscalSharesSection.Append(output, data, width, s);
                return true;
            case "orderTotal":
                // Skipped entirely when no delivery amount is set, so no frame rules are printed
                // either.
                if (data.DeliveryAmountMinor is { } orderTotal)
                {
                    output.Add(new ReceiptElement.Rule('='));
                    output.Add(new ReceiptElement.TextLine(s.OrderTotal, TextAlign.Center, true, false, 1, 1));
                    foreach (var chunk in ReceiptRenderer.WrapText(Money(orderTotal) + " TL", Math.Max(10, width / 2))) output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Center, true, false, 2, 2));
                    if (CollectionLabel(data, s) is { } collection)
                        foreach (var chunk in ReceiptRenderer.WrapText(s.PaymentUpper + ": " + s.Upper(Clean(collection)), width)) output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Center, true, false, 1, 2));
                    output.Add(new ReceiptElement.Rule('='));
                }
                return true;
            case "saleNote":
                if (!string.IsNullOrWhiteSpace(data.SaleNote)) ReceiptBlockEngine.AppendStyled(output, s.NoteUpper + ": " + Clean(data.SaleNote), block.Style, width, TextAlign.Left, true);
                return true;
            case "parkedCode":
                if (!string.IsNullOrWhiteSpace(data.ParkedCode)) PreparationTicketRenderer.AppendCode128(output, data.ParkedCode, context.Profile, width, s.ParkedScanHint);
                // The return barcode is appended whether or not a parked code was printed.
                PreparationTicketRenderer.AppendReturnBarcode(output, data, context.Profile, width, s);
                return true;
            case "infoWarning":
                if (data.IsInfoOnly)
                {
                    // Wrapped at half width because these lines are printed double width.
                    foreach (var chunk in ReceiptRenderer.WrapText(s.InfoOnly, width / 2)) output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Center, true, false, 2, 2));
                    foreach (var chunk in ReceiptRenderer.WrapText(s.CheckNotClosed, width / 2)) output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Center, true, false, 2, 2));
                    output.Add(new ReceiptElement.Rule('='));
                }
                return true;
            default: return false;
        }
    }

    private static void AppendOrderInfo(List<ReceiptElement> output, PreparationTicketData data, ReceiptBlockProps props, int width, ReceiptStrings s)
    {
        if (props.Bool("showDocNo", true)) output.Add(new ReceiptElement.TextLine(s.DocumentNo + ": " + Clean(data.ReceiptNumber), TextAlign.Left, true, false, 1, 1));
        if (props.Bool("showDateTime", true)) output.Add(new ReceiptElement.TextLine(s.Date + ": " + ReceiptTime.DateTime(data.CreatedAt), TextAlign.Left, false, false, 1, 1));
        if (props.Bool("showTerminal", true)) AddField(output, s.Terminal, data.TerminalName, width);
        if (props.Bool("showCashier", true)) AddField(output, s.Cashier, data.CashierName, width);
        if (props.Bool("showTable", true)) AddField(output, s.Table, data.TableName, width);
        if (props.Bool("showOrderType", true)) AddField(output, s.Order, s.OrderType(data.OrderType), width);
        if (props.Bool("showPayment", true)) AddField(output, s.Payment, CollectionLabel(data, s), width);
    }

    private static void AppendCustomer(List<ReceiptElement> output, PreparationTicketData data, ReceiptBlockProps props, int width, ReceiptStrings s)
    {
        var phone = props.Bool("showPhone", true) ? data.DeliveryPhone : null;
        var address = props.Bool("showAddress", true) ? data.DeliveryAddress : null;
        // The note defaults to shown only for courier orders unless the prop says otherwise.
        var note = props.Bool("showNote", data.IsCourier) ? data.SaleNote : null;
        // With no name, phone, address or note to show, nothing is emitted, not even the frame
        // rules.
        if (string.IsNullOrWhiteSpace(data.CustomerName) && string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(address) && string.IsNullOrWhiteSpace(note)) return;
        // "always" and "never" force the style; any other value, including the default "auto",
        // emphasizes courier orders only.
        var emphasized = props.Text("emphasize", "auto") switch { "always" => true, "never" => false, _ => data.IsCourier };
        var nameWidth = Math.Max(10, width / 2);
        if (!emphasized)
        {
            if (!string.IsNullOrWhiteSpace(data.CustomerName)) foreach (var chunk in ReceiptRenderer.WrapText(s.Customer + ": " + Clean(data.CustomerName), nameWidth)) output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Left, true, false, 2, 2));
            AddField(output, s.Phone, phone, width);
            AddField(output, s.Address, address, width);
            if (!string.IsNullOrWhiteSpace(note)) foreach (var chunk in ReceiptRenderer.WrapText(s.NoteUpper + ": " + Clean(note), width)) output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Left, true));
            return;
        }
        output.Add(new ReceiptElement.Rule('='));
        if (!string.IsNullOrWhiteSpace(data.CustomerName)) foreach (var chunk in ReceiptRenderer.WrapText(s.Upper(Clean(data.CustomerName)), nameWidth)) output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Left, true, false, 2, 2));
        if (!string.IsNullOrWhiteSpace(phone)) foreach (var chunk in ReceiptRenderer.WrapText(Clean(phone), nameWidth)) output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Left, true, false, 2, 2));
        if (!string.IsNullOrWhiteSpace(address)) foreach (var chunk in ReceiptRenderer.WrapText(Clean(address), width)) output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Left, false, false, 1, 2));
        if (!string.IsNullOrWhiteSpace(note)) foreach (var chunk in ReceiptRenderer.WrapText(s.NoteUpper + ": " + Clean(note), width)) output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Left, true));
        output.Add(new ReceiptElement.Rule('='));
    }

    private static void AppendItems(List<ReceiptElement> output, PreparationTicketData data, ReceiptBlockProps props, int width, ReceiptStrings s, bool groupIdenticalItems)
    {
        string Quantity(PreparationTicketItem item) => groupIdenticalItems ? PreparationTicketItemGrouping.FormatCompactQuantity(item.Quantity, item.UnitName, s.Unit(item.UnitName)) : PreparationTicketItemGrouping.FormatQuantity(item.Quantity, item.UnitName, s.Unit(item.UnitName));
        // "kucuk" gives (1, 1), "buyuk" gives (2, 2), and every other value, including the default
        // "normal", gives (1, 2).
        var (doubleHeight, doubleWidth) = props.Text("fontSize", "normal") switch { "kucuk" => (1, 1), "buyuk" => (2, 2), _ => (1, 2) };
        // Item names wrap at half width only when the height is doubled, which happens only for
        // "buyuk".
        var nameWidth = doubleHeight >= 2 ? Math.Max(10, width / 2) : width;
        var notes = props.Bool("showNotes", true);
        var modifiers = props.Bool("showModifiers", true);
        var prices = props.Bool("showPrices", true);
        var spacing = props.Bool("spacing", !data.IsCourier);
        // When grouping, identical items are merged first, and Quantity then uses the compact
        // format for the merged lines.
        var items = groupIdenticalItems ? PreparationTicketItemGrouping.GroupIdentical(data.Items) : data.Items;
        foreach (var item in items)
        {
            foreach (var chunk in ReceiptRenderer.WrapText(Quantity(item) + " x " + s.Upper(Clean(item.ProductName)), nameWidth))
                output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Left, true, false, doubleHeight, doubleWidth));
            AddIndented(output, item.VariantName, width);
            if (notes) AddIndented(output, item.ItemNote, width);
            if (modifiers) foreach (var modifier in item.Modifiers) AddIndented(output, modifier, width);
            // The price line needs both a unit price and a line total; if either is missing, only
            // the name and details are printed.
            if (prices && item.UnitPriceMinor is { } unitMinor && item.LineTotalMinor is { } lineMinor)
                ReceiptRenderer.AppendKeyValue(output, "   " + Quantity(item) + " x " + Money(unitMinor), Money(lineMinor), width);
            if (spacing) output.Add(new ReceiptElement.Feed(1));
        }
    }

    /// <summary>
    /// A blank label gives null, so AddField and the orderTotal block skip the payment line;
    /// otherwise the trimmed label is mapped through the strings.
    /// </summary>
    private static string? CollectionLabel(PreparationTicketData data, ReceiptStrings s) => string.IsNullOrWhiteSpace(data.CollectionMethodLabel) ? null : s.CollectionMethod(data.CollectionMethodLabel.Trim());
    private static string Money(long minor) => ReceiptRenderer.FormatMoney(new MoneyMinor(minor));
    private static void AddField(List<ReceiptElement> output, string label, string? value, int width)
    {
        // Blank values print nothing, not even the label.
        if (string.IsNullOrWhiteSpace(value)) return;
        foreach (var chunk in ReceiptRenderer.WrapText(label + ": " + Clean(value), width)) output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Left, false));
    }
    private static void AddIndented(List<ReceiptElement> output, string? value, int width)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        foreach (var chunk in ReceiptRenderer.WrapText("  - " + Clean(value), width)) output.Add(new ReceiptElement.TextLine(chunk, TextAlign.Left, false));
    }
    /// <summary>
    /// Tabs become spaces before sanitizing and newlines become spaces after it, so each value
    /// stays one logical line before wrapping.
    /// </summary>
    private static string Clean(string value) => ReceiptRenderer.SanitizeUserText(value.Replace('\t', ' ')).Replace('\n', ' ').Trim();
}
