/*
 * Prints an info block with one line per item: quantity, upper-cased product name and station in
 * parentheses. The block is framed by '-' rules and has a centered bold title. Nothing is added
 * when InfoItems is null or empty. Cancelled items get the cancel marker appended and print in
 * bold.
 */
using Drabeno.DeviceSdk.Printing;
using System.Collections.Generic;

namespace Drabeno.DeviceSdk.Printing;

internal static class PreparationInfoSection
{
    internal static void Append(List<ReceiptElement> output, PreparationTicketData data, int width, ReceiptStrings s)
    {
        var items = data.InfoItems;
        if (items is not { Count: > 0 })
            return;

        output.Add(new ReceiptElement.Rule('-'));
        foreach (var line in ReceiptRenderer.WrapText(s.InfoSectionTitle, width))
            output.Add(new ReceiptElement.TextLine(line, TextAlign.Center, true));
        foreach (var item in items)
        {
            // A blank station name falls back to the localized no-preparation text instead of
            // being cleaned.
            var station = string.IsNullOrWhiteSpace(item.StationName) ? s.InfoNoPreparation : s.Upper(Clean(item.StationName));
            var text = $"{PreparationTicketItemGrouping.FormatQuantity(item.Quantity, item.UnitName, s.Unit(item.UnitName))} x {s.Upper(Clean(item.ProductName))} ({station})";
            if (item.IsCancelled)
                text += $" {s.CancelPrefix}";
            foreach (var line in ReceiptRenderer.WrapText(text, width))
                output.Add(new ReceiptElement.TextLine(line, TextAlign.Left, item.IsCancelled));
        }

        output.Add(new ReceiptElement.Rule('-'));
    }
    /// <summary>
    /// Tabs become spaces before SanitizeUserText and newlines become spaces after it, then the
    /// result is trimmed, so each name stays on one line.
    /// </summary>
    private static string Clean(string value)
        => ReceiptRenderer.SanitizeUserText(value.Replace('\t', ' ')).Replace('\n', ' ').Trim();
}
