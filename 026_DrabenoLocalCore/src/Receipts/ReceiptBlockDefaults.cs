/*
 * Builds the default receipt layout as a list of plain dictionaries, one per block, from a
 * document type and its stored settings. FromLegacy picks one of four layout routines by document
 * type and parses the JSON settings for it. Each routine sets the builder's bold flag first, then
 * appends blocks in printing order, with custom sections spliced in at their configured positions.
 * The private Builder numbers blocks b1, b2 and so on in append order, and it writes hidden flags,
 * conditions and styles only when they carry something. FamilyOf groups the same document types,
 * and ReceiptBlockValidator uses it to choose the allowed block types and variables.
 */
using System.Text.Json;
using Drabeno.DeviceSdk.Printing;
using Drabeno.DeviceSdk.Printing.Blocks;
using Drabeno.LocalCore.Printing;

namespace Drabeno.LocalCore.Receipts;

/// <summary>
/// The receipt editor works with layout blocks only. This turns the old fixed receipt settings into
/// an equivalent block list, so a merchant who never opens the designer gets exactly the printout they were
/// getting before.
/// </summary>
public static class ReceiptBlockDefaults
{
    /// <summary>
    /// Only the four named ticket types fall in the Kitchen family; every other string, including
    /// an unrecognised type, is treated as Sale.
    /// </summary>
    public static ReceiptBlockFamily FamilyOf(string documentType)
        => documentType is "HAZIRLAMA_FISI" or "BEKLET_FISI" or "KURYE_FISI" or "HESAP_FISI"
            ? ReceiptBlockFamily.Kitchen
            : ReceiptBlockFamily.Sale;

    /// <summary>
    /// Returns blocks in print order. A null configJson gives PreparationTicketConfig.Default for
    /// the preparation, parked and courier tickets, while the sale and HESAP_FISI paths pass the
    /// null on to ReceiptTemplateSettings.FromJson. Only the sale layout reads printerHeaderText.
    /// </summary>
    public static List<Dictionary<string, object?>> FromLegacy(
        string documentType, string? configJson, string? printerHeaderText, string? printerFooterText)
    {
        var b = new Builder();
        switch (documentType)
        {
            case "HAZIRLAMA_FISI":
            case "BEKLET_FISI":
                // Both types share the kitchen layout, but BEKLET_FISI parses with the
                // parked-ticket parser and sets parked, which drops the banner and adds a
                // parkedCode block.
                Kitchen(b, configJson is null
                    ? PreparationTicketConfig.Default
                    : documentType == "BEKLET_FISI" ? PrintQueueService.ParseParkedTicketConfig(configJson) : PrintQueueService.ParsePreparationConfig(configJson),
                    parked: documentType == "BEKLET_FISI");
                break;
            case "KURYE_FISI":
                Courier(b, configJson is null ? PreparationTicketConfig.Default : PrintQueueService.ParsePreparationConfig(configJson));
                break;
            case "HESAP_FISI":
                // HESAP_FISI reads its settings as a SATIS_FISI template and hands only the
                // printer footer, with no header, to InfoTicketConfig.
                Info(b, PrintQueueService.InfoTicketConfig(
                    ReceiptTemplateSettings.FromJson(configJson, "SATIS_FISI"), null, printerFooterText));
                break;
            default:
                // Any type not matched above, including IADE_FISI, takes the sale layout and
                // parses its settings under its own document type.
                Sale(b, documentType, ReceiptTemplateSettings.FromJson(configJson, documentType), printerHeaderText, printerFooterText);
                break;
        }

        return b.Blocks;
    }

    private static void Sale(Builder b, string documentType, ReceiptTemplateSettings s, string? printerHeader, string? printerFooter)
    {
        var lay = s.Layout;
        var companyVisibility = s.CompanyVisibility;
        // Every later Add call reads Bold, so it has to be set before the first block is appended.
        b.Bold = lay.BoldText;

        // Blocks switched off in settings are still appended with hidden set, so they stay in the
        // list instead of being left out.
        b.Add("logo", hidden: !lay.ShowLogo);
        b.Add("company", new Dictionary<string, object?>
        {
            ["showName"] = companyVisibility.ShowName, ["showAddress"] = companyVisibility.ShowAddress,
            ["showPhone"] = companyVisibility.ShowPhone, ["showTaxInfo"] = companyVisibility.ShowTaxInfo,
        }, hidden: !companyVisibility.ShowName && !companyVisibility.ShowAddress && !companyVisibility.ShowPhone && !companyVisibility.ShowTaxInfo);

        Sections(b, s.CustomSections, ReceiptSectionPosition.TopOfReceipt);

        // The rule and the title share one flag. With a null or empty Title, SATIS_FISI hides
        // both, while IADE_FISI keeps both visible with empty title text.
        var titleHidden = s.Title is not { Length: > 0 } && documentType != "IADE_FISI";
        b.Rule('=', hidden: titleHidden);
        b.Add("title", new Dictionary<string, object?> { ["text"] = s.Title ?? string.Empty }, hidden: titleHidden);

        if (Blank(printerHeader) is { } header)
            b.Text(header, "center");
        b.Add("queueNo");
        b.Rule('-');
        b.Add("reprintStamp");
        b.Add("meta", new Dictionary<string, object?>
        {
            ["showDocNo"] = true, ["showDateTime"] = lay.ShowDateTime,
            ["showTerminal"] = lay.ShowTerminal, ["showCashier"] = lay.ShowCashier, ["showBranch"] = lay.ShowBranch,
        });
        // With ShowCari on, the customer block has no condition; with it off, the block only
        // applies when satis.paketServis has a value.
        b.Add("customer", new Dictionary<string, object?>
        {
            ["emphasize"] = "auto", ["showPhone"] = true, ["showAddress"] = true,
            ["showBalance"] = s.ShowCariBakiye, ["showNote"] = s.ShowOrderNote,
        }, condition: s.ShowCari ? null : HasValue("satis.paketServis"));
        b.Rule('-', condition: Single("satis.paketServis", "EMPTY"));

        Sections(b, s.CustomSections, ReceiptSectionPosition.AfterReceiptInfo);

        b.Add("lines", new Dictionary<string, object?>
        {
            ["layout"] = "twoLine", ["showHeader"] = true, ["showUnit"] = lay.ShowLineUnit,
            ["showUnitPrice"] = lay.ShowUnitPrice, ["showVatRate"] = lay.ShowLineVatRate,
            ["showLineTotal"] = lay.ShowLineTotal, ["showBarcode"] = lay.ShowLineBarcode,
            ["showDiscount"] = lay.ShowLineDiscount, ["showNote"] = lay.ShowLineNote, ["boldName"] = false,
        });
        // The 0 survives into the condition because Single drops only a null value, and the
        // validator requires an integer for GREATER_THAN.
        b.Rule('-', condition: Single("satis.urunSayisi", "GREATER_THAN", 0));

        Sections(b, s.CustomSections, ReceiptSectionPosition.AfterItems);

        b.Add("totals", new Dictionary<string, object?>
        {
            ["showSubtotal"] = true, ["showDiscount"] = true, ["showProCari"] = true,
            ["vat"] = lay.ShowVatBreakdown ? "breakdown" : "total",
        });
        b.Add("grandTotal", new Dictionary<string, object?>
        {
            ["size"] = "2x2", ["framed"] = true, ["deliveryStyle"] = true,
        });
        b.Add("inWords", hidden: !lay.ShowTotalInWords);
        b.Add("payments", new Dictionary<string, object?> { ["separator"] = true });
        b.Add("fiscalNo");
        b.Add("proCari");

        Sections(b, s.CustomSections, ReceiptSectionPosition.BottomOfReceipt);

        // With FromTemplate, the template's FooterText is used as is. Otherwise the printer footer
        // wins when it has text: a printer footer of "  " falls back to FooterText, and " Bye "
        // becomes "Bye".
        var footer1 = s.FromTemplate ? s.FooterText : Blank(printerFooter) ?? s.FooterText;
        if (Blank(footer1) is { } f1)
            b.Text(f1, "center");
        if (Blank(s.FooterText2) is { } f2)
            b.Text(f2, "center");

        // Hidden when ShowQr is off or QrContent is null; the content falls back to an empty
        // string so the props value is never null.
        b.Add("qr", new Dictionary<string, object?>
        {
            ["content"] = s.QrContent ?? string.Empty, ["size"] = 6,
        }, hidden: !s.ShowQr || s.QrContent is null);
    }

    private static void Kitchen(Builder b, PreparationTicketConfig config, bool parked)
    {
        b.Bold = config.BoldText;

        b.Add("queueNo");
        b.Add("station", new Dictionary<string, object?> { ["text"] = config.Title ?? string.Empty });
        b.Add("customer", new Dictionary<string, object?>
        {
            ["emphasize"] = "auto", ["showPhone"] = true, ["showAddress"] = true, ["showNote"] = false,
        });
        b.Rule('=');
        b.Add("reprintStamp");
        // For parked tickets the banner is left out of the list entirely rather than marked
        // hidden.
        if (!parked)
            b.Add("banner");

        PrepSections(b, config, PrepSectionPosition.AboveOrderInfo);
        b.Add("orderInfo", new Dictionary<string, object?>
        {
            ["showDocNo"] = config.ShowFisNo, ["showDateTime"] = config.ShowTarihSaat,
            ["showTerminal"] = config.ShowKasa, ["showCashier"] = config.ShowKasiyer,
            ["showTable"] = config.ShowMasa, ["showOrderType"] = true, ["showPayment"] = true,
        });
        b.Rule('-');

        PrepSections(b, config, PrepSectionPosition.AboveItems);
        b.Add("items", new Dictionary<string, object?>
        {
            ["fontSize"] = FontSize(config.ProductFontSize), ["showNotes"] = config.ShowNotes,
            ["showModifiers"] = config.ShowModifiers, ["showPrices"] = true, ["spacing"] = true,
        });

        PrepSections(b, config, PrepSectionPosition.AboveOrderTotal);
        b.Add("totals", new Dictionary<string, object?> { ["showProCari"] = true, ["framed"] = true });
        if (parked)
            b.Add("parkedCode");
        // This rule before the sale note applies only when satis.not has a value.
        b.Rule('-', condition: HasValue("satis.not"));
        b.Add("saleNote");

        Footer(b, config);
    }

    /// <summary>
    /// Opens with a bold left-aligned text holding the {istasyon.adi} token, then a double-height
    /// station block with empty text. Items use a fixed normal font without spacing, and the layout
    /// ends with orderTotal instead of totals.
    /// </summary>
    private static void Courier(Builder b, PreparationTicketConfig config)
    {
        b.Bold = config.BoldText;

        b.Text("{istasyon.adi}", "left", bold: true);
        b.Rule('=');
        // The style dictionary passed here also receives bold when the builder's Bold is on.
        b.Add("station", new Dictionary<string, object?> { ["text"] = string.Empty },
            style: new Dictionary<string, object?> { ["size"] = "1x2" });
        b.Add("orderInfo", new Dictionary<string, object?>
        {
            ["showDocNo"] = config.ShowFisNo, ["showDateTime"] = config.ShowTarihSaat,
            ["showTerminal"] = config.ShowKasa, ["showCashier"] = config.ShowKasiyer,
            ["showTable"] = false, ["showOrderType"] = false, ["showPayment"] = false,
        });
        b.Add("reprintStamp");
        b.Add("banner");

        PrepSections(b, config, PrepSectionPosition.AboveOrderInfo);
        b.Add("customer", new Dictionary<string, object?>
        {
            ["emphasize"] = "auto", ["showPhone"] = true, ["showAddress"] = true, ["showNote"] = true,
        });

        PrepSections(b, config, PrepSectionPosition.AboveItems);
        b.Add("items", new Dictionary<string, object?>
        {
            ["fontSize"] = "normal", ["showNotes"] = config.ShowNotes,
            ["showModifiers"] = config.ShowModifiers, ["showPrices"] = true, ["spacing"] = false,
        });

        PrepSections(b, config, PrepSectionPosition.AboveOrderTotal);
        b.Add("orderTotal");

        Footer(b, config);
    }

    private static void Info(Builder b, PreparationTicketConfig config)
    {
        b.Bold = config.BoldText;
        b.Add("logo", hidden: !config.ShowLogo);
        // A null CompanyVisibility falls back to ReceiptCompanyVisibility.All, and unlike in the
        // sale layout this company block is never marked hidden.
        var visibility = config.CompanyVisibility ?? ReceiptCompanyVisibility.All;
        b.Add("company", new Dictionary<string, object?>
        {
            ["showName"] = visibility.ShowName, ["showAddress"] = visibility.ShowAddress,
            ["showPhone"] = visibility.ShowPhone, ["showTaxInfo"] = visibility.ShowTaxInfo,
        });
        b.Rule('-');
        b.Add("queueNo");
        b.Add("station", new Dictionary<string, object?> { ["text"] = string.Empty });
        b.Add("customer", new Dictionary<string, object?>
        {
            ["emphasize"] = "auto", ["showPhone"] = true, ["showAddress"] = true, ["showNote"] = false,
        });
        b.Rule('=');
        b.Add("reprintStamp");

        PrepSections(b, config, PrepSectionPosition.AboveOrderInfo);
        b.Add("orderInfo", new Dictionary<string, object?>
        {
            ["showDocNo"] = true, ["showDateTime"] = config.ShowTarihSaat,
            ["showTerminal"] = config.ShowKasa, ["showCashier"] = config.ShowKasiyer,
            ["showTable"] = true, ["showOrderType"] = true, ["showPayment"] = true,
        });
        b.Rule('-');

        PrepSections(b, config, PrepSectionPosition.AboveItems);
        b.Add("items", new Dictionary<string, object?>
        {
            ["fontSize"] = "normal", ["showNotes"] = true, ["showModifiers"] = true,
            ["showPrices"] = true, ["spacing"] = true,
        });

        PrepSections(b, config, PrepSectionPosition.AboveOrderTotal);
        b.Add("totals", new Dictionary<string, object?> { ["showProCari"] = true, ["framed"] = true });

        b.Add("infoWarning");
        b.Rule('-', condition: HasValue("satis.not"));
        b.Add("saleNote");

        Footer(b, config);
    }

    /// <summary>
    /// Bottom-of-ticket custom sections come before the two footer lines; each footer line is
    /// trimmed and skipped when blank.
    /// </summary>
    private static void Footer(Builder b, PreparationTicketConfig config)
    {
        PrepSections(b, config, PrepSectionPosition.BottomOfTicket);
        if (Blank(config.FooterText) is { } f1)
            b.Text(f1, "center");
        if (Blank(config.FooterText2) is { } f2)
            b.Text(f2, "center");
    }

    /// <summary>
    /// Any value other than Small or Large maps to "normal".
    /// </summary>
    private static string FontSize(PrepFontSize size) => size switch
    {
        PrepFontSize.Small => "kucuk",
        PrepFontSize.Large => "buyuk",
        _ => "normal",
    };

    /// <summary>
    /// Keeps the stored order, so several sections at one position print in the order they appear
    /// in the list.
    /// </summary>
    private static void Sections(Builder b, IReadOnlyList<ReceiptCustomSection> sections, ReceiptSectionPosition position)
    {
        foreach (var section in sections.Where(s => s.Position == position))
            Section(b, section.Title, section.Body);
    }

    private static void PrepSections(Builder b, PreparationTicketConfig config, PrepSectionPosition position)
    {
        foreach (var section in config.CustomSections.Where(s => s.Position == position))
            Section(b, section.Title, section.Body);
    }

    /// <summary>
    /// Example: title " Notes " with body "a\n\n  \nb" gives a bold centred "Notes" and a left text
    /// "a\nb". Whitespace-only lines are dropped, but kept lines are not trimmed. A one-line spacer
    /// follows every section, even when both title and body are blank.
    /// </summary>
    private static void Section(Builder b, string title, string body)
    {
        if (Blank(title) is { } heading)
            b.Text(heading, "center", bold: true);
        var lines = string.Join('\n', body.Split('\n').Where(line => !string.IsNullOrWhiteSpace(line)));
        if (lines.Length > 0)
            b.Text(lines, "left");
        b.Add("spacer", new Dictionary<string, object?> { ["lines"] = 1 });
    }

    private static Dictionary<string, object?> HasValue(string field) => Single(field, "HAS_VALUE");

    /// <summary>
    /// The value key is written only for a non-null value, so HAS_VALUE and EMPTY conditions carry
    /// none.
    /// </summary>
    private static Dictionary<string, object?> Single(string field, string op, object? value = null)
    {
        var condition = new Dictionary<string, object?> { ["kind"] = "single", ["field"] = field, ["operator"] = op };
        if (value is not null)
            condition["value"] = value;
        return condition;
    }

    /// <summary>
    /// Null or whitespace gives null and anything else is trimmed, so callers can test and take the
    /// cleaned text in one `is { } x` pattern.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private sealed class Builder
    {
        public bool Bold { get; set; }
        public List<Dictionary<string, object?>> Blocks { get; } = new();

        /// <summary>
        /// Bold is stamped on every block except rules and blank spacing, since emboldening them only makes
        /// them heavier.
        /// </summary>
        public void Add(string type, Dictionary<string, object?>? props = null, bool hidden = false,
            Dictionary<string, object?>? condition = null, Dictionary<string, object?>? style = null)
        {
            // Ids come from the current count; because blocks are only ever appended, the ids stay
            // unique and short, as the validator requires.
            var block = new Dictionary<string, object?> { ["id"] = $"b{Blocks.Count + 1}", ["type"] = type };
            if (hidden)
                block["hidden"] = true;
            // A style dictionary passed by the caller is the one that gets bold written into it.
            style ??= new Dictionary<string, object?>();
            if (Bold && type is not ("rule" or "spacer"))
                style["bold"] = true;
            // An empty style and a false hidden are left out of the block, but props is always
            // written, as an empty dictionary when none is given.
            if (style.Count > 0)
                block["style"] = style;
            if (condition is not null)
                block["condition"] = condition;
            block["props"] = props ?? new Dictionary<string, object?>();
            Blocks.Add(block);
        }

        public void Rule(char character, bool hidden = false, Dictionary<string, object?>? condition = null)
            => Add("rule", new Dictionary<string, object?> { ["char"] = character.ToString() }, hidden, condition);

        /// <summary>
        /// Text blocks always carry an align style, and with bold false the block still turns bold
        /// when the builder's Bold is on.
        /// </summary>
        public void Text(string text, string align, bool bold = false)
            => Add("text", new Dictionary<string, object?> { ["text"] = text },
                style: bold
                    ? new Dictionary<string, object?> { ["align"] = align, ["bold"] = true }
                    : new Dictionary<string, object?> { ["align"] = align });
    }
}
