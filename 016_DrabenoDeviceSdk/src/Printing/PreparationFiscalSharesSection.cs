/*
 * Prints the money lines of a preparation ticket into the caller's element list. AppendAdjustments
 * adds one key-value line per positive adjustment. Append adds either numbered fiscal share lines,
 * each with an optional receipt-number line, then other payments and the remaining balance, or,
 * when there are no shares, only a paid/remaining pair. PreparationTicketRenderer calls
 * AppendAdjustments before the grand total and Append after it.
 */
using Drabeno.DeviceSdk.Printing;
using Drabeno.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Drabeno.DeviceSdk.Printing;

internal static class PreparationFiscalSharesSection
{
    internal static void AppendAdjustments(List<ReceiptElement> output, PreparationTicketData data, int width, ReceiptStrings s)
    {
        var adjustments = data.Adjustments;
        // A null or empty adjustment list adds nothing.
        if (adjustments is not { Count: > 0 })
            return;

        // Zero and negative amounts are skipped. The sign comes only from IsDeduction, which puts
        // "-" in front of the formatted amount.
        foreach (var adjustment in adjustments.Where(a => a.AmountMinor > 0L))
        {
            var amount = ReceiptRenderer.FormatMoney(new MoneyMinor(adjustment.AmountMinor));
            ReceiptRenderer.AppendKeyValue(
                output,
                s.AdjustmentLabel(adjustment.Type),
                adjustment.IsDeduction ? "-" + amount : amount,
                width);
        }
    }
    internal static void Append(List<ReceiptElement> output, PreparationTicketData data, int width, ReceiptStrings s)
    {
        var shares = data.FiscalShares;
        // Without shares, the paid and remaining lines print only when OtherPaidMinor is positive
        // and RemainingMinor has a value. Otherwise nothing is added, not even the closing '='
        // rule.
        if (shares is not { Count: > 0 })
        {
            if (data.OtherPaidMinor is > 0L && data.RemainingMinor is { } remaining)
            {
                ReceiptRenderer.AppendKeyValue(
                    output,
                    s.AccountPaid,
                    ReceiptRenderer.FormatMoney(new MoneyMinor(data.OtherPaidMinor!.Value)) + " TL",
                    width);
                ReceiptRenderer.AppendKeyValue(
                    output,
                    s.FiscalSharesRemaining,
                    ReceiptRenderer.FormatMoney(new MoneyMinor(remaining)) + " TL",
                    width,
                    true,
                    1,
                    1);
                output.Add(new ReceiptElement.Rule('='));
            }
            return;
        }

        foreach (var line in ReceiptRenderer.WrapText(s.FiscalSharesTitle, width))
            output.Add(new ReceiptElement.TextLine(line, TextAlign.Center, true));
        // Shares are numbered from 1. The label grows with the localized method and the paid time
        // when present, so "2." can become "2. <method> <time>".
        for (var index = 0; index < shares.Count; index++)
        {
            var share = shares[index];
            var prefix = $"{index + 1}.";
            if (!string.IsNullOrWhiteSpace(share.Method))
                prefix += " " + s.PaymentMethod(share.Method);
            if (share.PaidAt is { } paidAt)
                prefix += " " + ReceiptTime.Time(paidAt);
            ReceiptRenderer.AppendKeyValue(output, prefix, ReceiptRenderer.FormatMoney(new MoneyMinor(share.AmountMinor)), width);
            // The fiscal receipt number is trimmed and goes on its own left-aligned line, indented
            // by three spaces.
            if (!string.IsNullOrWhiteSpace(share.FiscalReceiptNo))
                output.Add(new ReceiptElement.TextLine($"   {s.FiscalReceiptNo}: {share.FiscalReceiptNo!.Trim()}", TextAlign.Left));
        }
        // Unlike the no-share branch, other payments print here without the " TL" suffix and
        // whether or not RemainingMinor is set.
        if (data.OtherPaidMinor is > 0L)
            ReceiptRenderer.AppendKeyValue(output, s.AccountOtherPayments, ReceiptRenderer.FormatMoney(new MoneyMinor(data.OtherPaidMinor!.Value)), width);
        if (data.RemainingMinor is { } left)
            ReceiptRenderer.AppendKeyValue(output, s.FiscalSharesRemaining, ReceiptRenderer.FormatMoney(new MoneyMinor(left)) + " TL", width, true, 1, 1);
        // Once the share list is non-empty, the closing '=' rule is always added.
        output.Add(new ReceiptElement.Rule('='));
    }
}
