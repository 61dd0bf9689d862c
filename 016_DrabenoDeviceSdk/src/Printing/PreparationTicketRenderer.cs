/*
 * Builds a ReceiptDocument for a preparation ticket from PreparationTicketData and a printer
 * profile. When config.Blocks is set, TicketBlocks lays out the body and Render only adds the
 * platform header, branding, feed and cut. Otherwise Render appends elements in a fixed order:
 * platform and company headers, kitchen or courier header, stamps, custom sections, item lines,
 * info and money sections, barcodes, footers, branding, feed and cut. Courier tickets (IsCourier)
 * swap the document fields and sale note for a courier header, customer block and order total.
 * Free text passes through Sanitize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drabeno.DeviceSdk.Printing.Blocks;

namespace Drabeno.DeviceSdk.Printing;

public static class PreparationTicketRenderer
{
    /// <summary>
    /// A null config means PreparationTicketConfig.Default. groupIdenticalItems merges lines
    /// through GroupIdentical and switches quantities to the compact format.
    /// </summary>
    public static ReceiptDocument Render(
        PreparationTicketData data,
        ReceiptPrinterProfile profile,
        PreparationTicketConfig? config = null,
        bool groupIdenticalItems = false)
    {
        config ??= PreparationTicketConfig.Default;
        var s = ReceiptStrings.For(data.Locale);
        // This local function captures s and groupIdenticalItems, so the item line and its price
        // line use the same quantity format.
        string Quantity(PreparationTicketItem item) => groupIdenticalItems
            ? PreparationTicketItemGrouping.FormatCompactQuantity(item.Quantity, item.UnitName, s.Unit(item.UnitName))
            : PreparationTicketItemGrouping.FormatQuantity(item.Quantity, item.UnitName, s.Unit(item.UnitName));
        // width is the wrap width in characters. Double-width text wraps at half of it, with a
        // lower bound.
        var width = ReceiptLayoutMetrics.WrapWidth(profile);

        // Block path. The company is sanitized into a copy made with a with-expression, so the
        // caller's config is left unchanged. The platform header is built separately and inserted
        // at index 0 so it comes before the block output. This path returns without the
        // EmboldenAll step used at the end of Render.
        if (config.Blocks is not null)
        {
            var sanitized = config with
            {
                Company = config.Company is { } c ? SanitizeCompany(c) : config.Company,
            };
            var rendered = TicketBlocks.Render(data, sanitized, profile, width, s, groupIdenticalItems);
            var leading = new List<ReceiptElement>();
            AppendPlatformHeader(leading, data, width);
            rendered.InsertRange(0, leading);
            ReceiptBranding.Append(rendered, width);
            // The feed count is clamped to 0..20. A profile value of 35 feeds 20 lines, and -1
            // feeds none.
            rendered.Add(new ReceiptElement.Feed(Math.Clamp(profile.FeedLinesBeforeCut, 0, 20)));
            if (profile.CutType != CutType.None)
            {
                rendered.Add(new ReceiptElement.CutMark(profile.CutType));
            }

            return new ReceiptDocument(rendered);
        }
        var elements = new List<ReceiptElement>();
        var isCourier = data.IsCourier;

        AppendPlatformHeader(elements, data, width);

        // The company header needs config.Company. The logo also needs ShowLogo and a non-empty
        // LogoPng. A null CompanyVisibility means All.
        if (config.Company is { } company)
        {
            if (config.ShowLogo && profile.LogoPng is { Length: > 0 })
            {
                elements.Add(new ReceiptElement.LogoMark(profile.LogoPng, profile.LogoWidthDots));
            }

            ReceiptRenderer.AppendCompanyHeader(
                elements,
                SanitizeCompany(company),
                width,
                config.CompanyVisibility ?? ReceiptCompanyVisibility.All,
                s);
            elements.Add(new ReceiptElement.Rule('-'));
        }

        // Courier and kitchen tickets choose different headers here. Later branches pick up the
        // same IsCourier flag again.
        if (isCourier)
            AppendCourierHeader(elements, data, config, width, s);
        else
            AppendKitchenHeader(elements, data, config.Title, width, s);

        if (data.IsReprint)
        {
            elements.Add(new ReceiptElement.TextLine(s.ReprintStamp, TextAlign.Center, Bold: true, WidthMultiplier: 1, HeightMultiplier: 1));
            elements.Add(new ReceiptElement.Rule('='));
        }
        // The banner prints at 2x2, so it wraps at half width with a minimum of 10: width 48 gives
        // 24, and width 16 gives 10.
        if (!string.IsNullOrWhiteSpace(data.Banner))
        {
            foreach (var line in ReceiptRenderer.WrapText(Sanitize(data.Banner!), Math.Max(10, width / 2)))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, true, false, 2, 2));
            elements.Add(new ReceiptElement.Rule('='));
        }

        // AddSections runs for Header, BeforeLines, AfterLines and Footer. Each call prints only
        // the sections at that position, so each custom section appears once.
        AddSections(elements, config, PrepSectionPosition.Header, width);

        if (isCourier)
        {
            AppendCustomerBlock(elements, data, width, s);
        }
        else
        {
            // Kitchen-only fields. The Show* flags gate document number, date, terminal, cashier
            // and table. AddField skips blank values, so the payment line is dropped when
            // CollectionLabel returns null.
            if (config.ShowFisNo)
                elements.Add(new ReceiptElement.TextLine($"{s.DocumentNo}: {Sanitize(data.ReceiptNumber)}", TextAlign.Left, true));
            if (config.ShowTarihSaat)
                elements.Add(new ReceiptElement.TextLine($"{s.Date}: {ReceiptTime.DateTime(data.CreatedAt)}", TextAlign.Left));
            if (config.ShowKasa)
                AddField(elements, s.Terminal, data.TerminalName, width);
            if (config.ShowKasiyer)
                AddField(elements, s.Cashier, data.CashierName, width);
            if (config.ShowMasa)
                AddField(elements, s.Table, data.TableName, width);
            AddField(elements, s.Order, s.OrderType(data.OrderType), width);
            AddField(elements, s.Payment, CollectionLabel(data, s), width);
            elements.Add(new ReceiptElement.Rule('-'));
            // The round note follows the '-' rule that closes the fields, so it sits between two
            // rules.
            AppendRoundNote(elements, data, width, s);
        }

        AddSections(elements, config, PrepSectionPosition.BeforeLines, width);

        // The first value becomes the item line's WidthMultiplier and the second its
        // HeightMultiplier. Courier tickets always use (1,2). Otherwise Kucuk gives (1,1), Buyuk
        // gives (2,2), and any other size gives (1,2).
        var (qty, item) = isCourier ? (1, 2) : config.ProductFontSize switch
        {
            PrepFontSize.Kucuk => (1, 1),
            PrepFontSize.Buyuk => (2, 2),
            _ => (1, 2),
        };
        // Only a width multiplier of 2 halves the wrap width, with a minimum of 10. Height-only
        // scaling keeps the full width.
        var itemWidth = qty >= 2 ? Math.Max(10, width / 2) : width;
        foreach (var line in groupIdenticalItems
            ? PreparationTicketItemGrouping.GroupIdentical(data.Items)
            : data.Items)
        {
            foreach (var wrapped in ReceiptRenderer.WrapText($"{Quantity(line)} x {s.Upper(Sanitize(line.ProductName))}", itemWidth))
                elements.Add(new ReceiptElement.TextLine(wrapped, TextAlign.Left, true, WidthMultiplier: qty, HeightMultiplier: item));
            // Variant, note and modifier lines are indented with "  - " and wrap at normal width.
            // Notes and modifiers follow their Show flags.
            AddIndented(elements, line.VariantName, width);
            if (config.ShowNotes)
                AddIndented(elements, line.ItemNote, width);
            if (config.ShowModifiers)
                foreach (var modifier in line.Modifiers)
                    AddIndented(elements, modifier, width);
            // The price line needs both a unit price and a line total. It prints "   <quantity> x
            // <unit price>" with the line total on the right.
            if (line.UnitPriceMinor is { } unit && line.LineTotalMinor is { } total)
                ReceiptRenderer.AppendKeyValue(elements, $"   {Quantity(line)} x {Money(unit)}", Money(total), width, false, 1, 1);
            // Kitchen tickets get a one-line feed after each item; courier items run together.
            if (!isCourier)
                elements.Add(new ReceiptElement.Feed(1));
        }
        PreparationInfoSection.Append(elements, data, width, s);
        AddSections(elements, config, PrepSectionPosition.AfterLines, width);

        // The pro discount and the adjustments print only when a grand total exists, and they come
        // just before it.
        if (data.GrandTotalMinor is not null && data.ProCari is { DiscountAmount.Minor: > 0 } pro)
            ReceiptRenderer.AppendKeyValue(elements, pro.Label(s), $"-{Money(pro.DiscountAmount.Minor)}", width);
        if (data.GrandTotalMinor is not null)
            PreparationFiscalSharesSection.AppendAdjustments(elements, data, width, s);

        // The grand total prints at 2x2 between two '=' rules.
        if (data.GrandTotalMinor is { } grand)
        {
            elements.Add(new ReceiptElement.Rule('='));
            ReceiptRenderer.AppendKeyValue(elements, s.GrandTotal, $"{Money(grand)} TL", width, true, 2, 2);
            elements.Add(new ReceiptElement.Rule('='));
        }

        // Fiscal shares are called whether or not there is a grand total; the section decides on
        // its own whether to print anything.
        PreparationFiscalSharesSection.Append(elements, data, width, s);

        if (!string.IsNullOrWhiteSpace(data.ParkedCode))
            AppendParkedCode(elements, data.ParkedCode!, profile, width, s);

        // The info-only notice is two messages printed at 2x2, each wrapped at half width,
        // followed by an '=' rule.
        if (data.IsInfoOnly)
        {
            foreach (var line in ReceiptRenderer.WrapText(s.InfoOnly, width / 2))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, true, WidthMultiplier: 2, HeightMultiplier: 2));
            foreach (var line in ReceiptRenderer.WrapText(s.CheckNotClosed, width / 2))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, true, WidthMultiplier: 2, HeightMultiplier: 2));
            elements.Add(new ReceiptElement.Rule('='));
        }

        // Courier tickets already printed the sale note in the customer block, so here they get
        // the order total instead. Kitchen tickets print the sale note under a '-' rule.
        if (isCourier)
        {
            AppendOrderTotal(elements, data, width, s);
        }
        else if (!string.IsNullOrWhiteSpace(data.SaleNote))
        {
            elements.Add(new ReceiptElement.Rule('-'));
            foreach (var line in ReceiptRenderer.WrapText($"{s.NoteUpper}: {Sanitize(data.SaleNote!)}", width))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, true));
        }

        AddSections(elements, config, PrepSectionPosition.Footer, width);
        // Footer texts pass through LocalizeDefault first and are then sanitized.
        if (!string.IsNullOrWhiteSpace(config.FooterText))
            foreach (var line in ReceiptRenderer.WrapText(Sanitize(s.LocalizeDefault(config.FooterText!)), width))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center));
        if (!string.IsNullOrWhiteSpace(config.FooterText2))
            foreach (var line in ReceiptRenderer.WrapText(Sanitize(s.LocalizeDefault(config.FooterText2!)), width))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center));

        AppendReturnBarcode(elements, data, profile, width, s);

        ReceiptBranding.Append(elements, width);
        elements.Add(new ReceiptElement.Feed(Math.Clamp(profile.FeedLinesBeforeCut, 0, 20)));
        if (profile.CutType != CutType.None)
            elements.Add(new ReceiptElement.CutMark(profile.CutType));
        // With BoldText, EmboldenAll is applied to the whole finished list, including the headers.
        return new ReceiptDocument(config.BoldText ? ReceiptRenderer.EmboldenAll(elements) : elements);
    }
    /// <summary>
    /// Skipped for courier tickets or a blank note. The note lines print at double height and are
    /// followed by a '-' rule.
    /// </summary>
    internal static void AppendRoundNote(List<ReceiptElement> elements, PreparationTicketData data, int width, ReceiptStrings s)
    {
        if (data.IsCourier || string.IsNullOrWhiteSpace(data.RoundNote)) return;
        foreach (var line in ReceiptRenderer.WrapText(s.RoundNoteUpper + ": " + Sanitize(data.RoundNote!), width))
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, true, HeightMultiplier: 2));
        elements.Add(new ReceiptElement.Rule('-'));
    }
    /// <summary>
    /// Name is always sanitized. Blank optional fields become null instead of empty strings.
    /// </summary>
    private static ReceiptCompanyInfo SanitizeCompany(ReceiptCompanyInfo company)
        => company with
        {
            Name = Sanitize(company.Name),
            LegalTitle = SanitizeOptional(company.LegalTitle),
            Address = SanitizeOptional(company.Address),
            Phone = SanitizeOptional(company.Phone),
            TaxOffice = SanitizeOptional(company.TaxOffice),
            TaxNumber = SanitizeOptional(company.TaxNumber),
            Website = SanitizeOptional(company.Website),
            SocialMedia = SanitizeOptional(company.SocialMedia),
        };

    private static void AppendParkedCode(List<ReceiptElement> elements, string code, ReceiptPrinterProfile profile, int width, ReceiptStrings s)
        => AppendCode128(elements, code, profile, width, s.ParkedScanHint);
    /// <summary>
    /// The return barcode is trimmed before encoding. Nothing is added when it is blank.
    /// </summary>
    internal static void AppendReturnBarcode(List<ReceiptElement> elements, PreparationTicketData data, ReceiptPrinterProfile profile, int width, ReceiptStrings s)
    {
        if (string.IsNullOrWhiteSpace(data.ReturnBarcode)) return;
        AppendCode128(elements, data.ReturnBarcode.Trim(), profile, width, s.ReturnScanHint);
    }
    /// <summary>
    /// Kağıt genişliğine göre modül genişliği (2–3 nokta) hesaplanan Code128 ve altında ipucu satırı.
    /// </summary>
    internal static void AppendCode128(List<ReceiptElement> elements, string code, ReceiptPrinterProfile profile, int width, string hint)
    {
        // Module width comes from the paper width. A 20-character code has (20+2)*11+13+20 = 275
        // modules; on 384 dots, 384/275 = 1 is clamped up to 2. A 6-character code has 121
        // modules; on 576 dots, 576/121 = 4 is clamped down to 3.
        var modules = Code128ModuleCount(code.Length);
        var dots = Math.Clamp(ReceiptLayoutMetrics.PaperWidthDots(profile) / System.Math.Max(1, modules), 2, 3);
        // The block is a feed line, the barcode at height 80, the wrapped centered hint and a
        // closing '=' rule.
        elements.Add(new ReceiptElement.Feed(1));
        elements.Add(new ReceiptElement.BarcodeMark(BarcodeSymbology.Code128, code, 80, dots));
        foreach (var line in ReceiptRenderer.WrapText(hint, width))
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center));
        elements.Add(new ReceiptElement.Rule('='));
    }
    /// <summary>Code128-B modül sayısı: start + veri + check (11'er) + stop (13) + quiet zone (2×10).</summary>
    internal static int Code128ModuleCount(int characters) => (characters + 2) * 11 + 13 + 2 * 10;

    /// <summary>
    /// Adds nothing unless PlatformCode is non-blank. The trimmed code selects the logo (drawn at
    /// width 128 when present) and the 2x2 platform name. Then come the "#" order code, the order
    /// info and a closing '=' rule. Both Render paths put this first.
    /// </summary>
    private static void AppendPlatformHeader(List<ReceiptElement> elements, PreparationTicketData data, int width)
    {
        if (string.IsNullOrWhiteSpace(data.PlatformCode)) return;
        var code = data.PlatformCode!.Trim();
        var logo = PlatformBranding.LogoPng(code);
        if (logo is { Length: > 0 })
            elements.Add(new ReceiptElement.LogoMark(logo, 128));
        foreach (var line in ReceiptRenderer.WrapText(Sanitize(PlatformBranding.Name(code)), Math.Max(10, width / 2)))
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, true, false, 2, 2));
        if (!string.IsNullOrWhiteSpace(data.PlatformOrderCode))
            elements.Add(new ReceiptElement.TextLine($"#{Sanitize(data.PlatformOrderCode!.Trim())}", TextAlign.Center, true, false, 1, 2));
        AppendPlatformOrderInfo(elements, data, width);
        elements.Add(new ReceiptElement.Rule('='));
    }
    /// <summary>
    /// Platform siparis ozeti: teslim kodu, planli siparis etiketi, odeme satiri ve kurye notu.
    /// </summary>
    private static void AppendPlatformOrderInfo(List<ReceiptElement> elements, PreparationTicketData data, int width)
    {
        // The strings are looked up again from data.Locale rather than passed in, so they match
        // the ones Render chose.
        var s = ReceiptStrings.For(data.Locale);
        var bigWidth = Math.Max(10, width / 2);
        void Big(string text)
        {
            foreach (var line in ReceiptRenderer.WrapText(text, bigWidth))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, true, false, 2, 2));
        }
        if (!string.IsNullOrWhiteSpace(data.PlatformPickupCode))
            Big($"{s.PickupCode}: {Sanitize(data.PlatformPickupCode!)}");
        if (!string.IsNullOrWhiteSpace(data.PlatformScheduledLabel))
            Big($"{s.ScheduledOrder} - {Sanitize(data.PlatformScheduledLabel!)}");
        // PlatformPayment must match one of the three literals exactly; null or any other value
        // prints no payment line. Cash on delivery adds the amount when DeliveryAmountMinor is
        // set.
        var payment = data.PlatformPayment switch
        {
            "PLATFORM_PREPAID" => s.PaidOnline,
            "CASH_ON_DELIVERY" => data.DeliveryAmountMinor is { } amount
                ? $"{s.CashOnDelivery} - {Money(amount)} TL"
                : s.CashOnDelivery,
            "CARD_ON_DELIVERY" => s.CardOnDelivery,
            _ => null,
        };
        if (payment is not null)
            Big(payment);
        if (!string.IsNullOrWhiteSpace(data.CourierNote))
            foreach (var line in ReceiptRenderer.WrapText($"{s.CourierNote}: {Sanitize(data.CourierNote!)}", width))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, true, false, 1, 2));
    }

    /// <summary>
    /// Mutfak fisi bas blogu: sira no, yazici/mutfak basligi ve musteri satiri (2x).
    /// </summary>
    private static void AppendKitchenHeader(List<ReceiptElement> elements, PreparationTicketData data, string? title, int width, ReceiptStrings s)
    {
        // The queue number block comes first when QueueNo is set. The title falls back to
        // PrinterName when the configured title is blank. Half width here has a minimum of 8.
        if (data.QueueNo is { } queue)
            ReceiptRenderer.AppendQueueNoBlock(elements, queue, width, s.QueueNo);
        var half = Math.Max(8, width / 2);
        foreach (var line in ReceiptRenderer.WrapText(Sanitize(string.IsNullOrWhiteSpace(title) ? data.PrinterName : title!), half))
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, true, false, 2, 2));
        if (!string.IsNullOrWhiteSpace(data.CustomerName))
            foreach (var line in ReceiptRenderer.WrapText($"{s.Customer}: {Sanitize(data.CustomerName!)}", half))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, true, false, 2, 2));
        elements.Add(new ReceiptElement.Rule('='));
    }

    private static void AppendCourierHeader(List<ReceiptElement> elements, PreparationTicketData data, PreparationTicketConfig config, int width, ReceiptStrings s)
    {
        elements.Add(new ReceiptElement.TextLine(Sanitize(data.PrinterName), TextAlign.Left, true));
        elements.Add(new ReceiptElement.Rule('='));
        // With ShowFisNo, the sanitized receipt number follows the pickup or package label on the
        // same double-height line.
        var kind = data.IsPickupOrder
            ? s.PickupOrder
            : s.PackageOrder;
        foreach (var line in ReceiptRenderer.WrapText(config.ShowFisNo
                     ? $"{kind}  No: {Sanitize(data.ReceiptNumber)}"
                     : kind, width))
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, true, WidthMultiplier: 1, HeightMultiplier: 2));

        // Time and terminal share one key-value line when both are present; otherwise whichever
        // exists gets its own line.
        var timeText = config.ShowTarihSaat ? ReceiptTime.DateTime(data.CreatedAt) : null;
        var terminalText = config.ShowKasa && !string.IsNullOrWhiteSpace(data.TerminalName) ? $"{s.Terminal}: {Sanitize(data.TerminalName!)}" : null;
        if (timeText is not null && terminalText is not null)
            ReceiptRenderer.AppendKeyValue(elements, timeText, terminalText, width, false, 1, 1);
        else if (timeText is not null)
            elements.Add(new ReceiptElement.TextLine(timeText, TextAlign.Left));
        else if (terminalText is not null)
            elements.Add(new ReceiptElement.TextLine(terminalText, TextAlign.Left));
        if (config.ShowKasiyer)
            AddField(elements, s.Cashier, data.CashierName, width);
    }
    /// <summary>
    /// The block is framed by '=' rules even when every field is blank. Name and phone print at 2x2
    /// and half width; the address prints at full width and double height.
    /// </summary>
    private static void AppendCustomerBlock(List<ReceiptElement> elements, PreparationTicketData data, int width, ReceiptStrings s)
    {
        var half = Math.Max(10, width / 2);
        elements.Add(new ReceiptElement.Rule('='));
        if (!string.IsNullOrWhiteSpace(data.CustomerName))
            foreach (var line in ReceiptRenderer.WrapText(s.Upper(Sanitize(data.CustomerName!)), half))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, true, false, 2, 2));
        if (!string.IsNullOrWhiteSpace(data.DeliveryPhone))
            foreach (var line in ReceiptRenderer.WrapText(Sanitize(data.DeliveryPhone!), half))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, true, false, 2, 2));
        if (!string.IsNullOrWhiteSpace(data.DeliveryAddress))
            foreach (var line in ReceiptRenderer.WrapText(Sanitize(data.DeliveryAddress!), width))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, false, false, 1, 2));
        if (!string.IsNullOrWhiteSpace(data.SaleNote))
            foreach (var line in ReceiptRenderer.WrapText($"{s.NoteUpper}: {Sanitize(data.SaleNote!)}", width))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left, true));
        elements.Add(new ReceiptElement.Rule('='));
    }
    /// <summary>
    /// The order total needs DeliveryAmountMinor. The upper-cased payment line is added only when
    /// CollectionLabel returns a value.
    /// </summary>
    private static void AppendOrderTotal(List<ReceiptElement> elements, PreparationTicketData data, int width, ReceiptStrings s)
    {
        if (data.DeliveryAmountMinor is not { } amount)
            return;

        elements.Add(new ReceiptElement.Rule('='));
        elements.Add(new ReceiptElement.TextLine(s.OrderTotal, TextAlign.Center, true));
        foreach (var line in ReceiptRenderer.WrapText($"{Money(amount)} TL", Math.Max(10, width / 2)))
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, true, false, 2, 2));
        var collection = CollectionLabel(data, s);
        if (collection is not null)
            foreach (var line in ReceiptRenderer.WrapText($"{s.PaymentUpper}: {s.Upper(Sanitize(collection!))}", width))
                elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, true, false, 1, 2));
        elements.Add(new ReceiptElement.Rule('='));
    }

    /// <summary>
    /// This always uses the Turkish strings, whatever the data locale.
    /// </summary>
    public static string OrderTypeLabel(string? orderType) => ReceiptStrings.Turkish.OrderType(orderType);
    /// <summary>
    /// The label is trimmed before the localized lookup. A blank label gives null, which callers
    /// treat as no payment line.
    /// </summary>
    private static string? CollectionLabel(PreparationTicketData data, ReceiptStrings s)
        => !string.IsNullOrWhiteSpace(data.CollectionMethodLabel)
            ? s.CollectionMethod(data.CollectionMethodLabel!.Trim())
            : null;
    private static string Money(long minor) => ReceiptRenderer.FormatMoney(new Drabeno.Primitives.MoneyMinor(minor));
    private static void AddField(List<ReceiptElement> elements, string label, string? value, int width)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        foreach (var line in ReceiptRenderer.WrapText($"{label}: {Sanitize(value!)}", width))
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left));
    }
    private static void AddIndented(List<ReceiptElement> elements, string? value, int width)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        foreach (var line in ReceiptRenderer.WrapText($"  - {Sanitize(value!)}", width))
            elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left));
    }
    /// <summary>
    /// Each matching section prints its title centered, then each non-blank body line split on
    /// '\n'. It always ends with a one-line feed, even when it printed no text.
    /// </summary>
    private static void AddSections(List<ReceiptElement> elements, PreparationTicketConfig config, PrepSectionPosition position, int width)
    {
        foreach (var section in config.CustomSections)
        {
            if (section.Position != position) continue;
            if (!string.IsNullOrWhiteSpace(section.Title))
                foreach (var line in ReceiptRenderer.WrapText(Sanitize(section.Title!), width))
                    elements.Add(new ReceiptElement.TextLine(line, TextAlign.Center, true));
            foreach (var raw in section.Body.Split('\n'))
                if (!string.IsNullOrWhiteSpace(raw))
                    foreach (var line in ReceiptRenderer.WrapText(Sanitize(raw), width))
                        elements.Add(new ReceiptElement.TextLine(line, TextAlign.Left));
            elements.Add(new ReceiptElement.Feed(1));
        }
    }
    /// <summary>
    /// Control characters other than '\n' and '\t' become spaces, then the result is trimmed.
    /// "A\rB\n" becomes "A B". Inner newlines stay for WrapText to handle.
    /// </summary>
    private static string Sanitize(string value)
    {
        var characters = value.ToCharArray();
        for (var index = 0; index < characters.Length; index++)
            if (char.IsControl(characters[index]) && characters[index] is not '\n' and not '\t') characters[index] = ' ';
        return new string(characters).Trim();
    }
    /// <summary>
    /// Null or whitespace input gives null; anything else is sanitized.
    /// </summary>
    internal static string? SanitizeOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : Sanitize(value);
}
