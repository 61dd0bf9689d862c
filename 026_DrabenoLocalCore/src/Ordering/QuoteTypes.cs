using System;
using System.Security.Cryptography;

namespace Drabeno.LocalCore.Ordering;

/// <summary>One problem with a cart / quote.</summary>
public sealed record QuoteIssue(string Code, string Message, int? LineIndex = null, string? ProductId = null);

/// <summary>One picked modifier on an order line — the option's id, name and its (signed) price delta.</summary>
public sealed record QuoteModifier(string OptionId, string Name, long UnitPriceDelta);

/// <summary>One priced line of a quoted cart.</summary>
public sealed record QuoteLine(
    int Index,
    string ProductId,
    string ProductName,
    long Quantity,
    string Unit,
    long UnitPrice,
    long LineNet,
    long LineVat,
    long LineTotal,
    System.Collections.Generic.IReadOnlyList<QuoteModifier> Modifiers,
    string? Note,
    string? HappyHourRuleId);

/// <summary>The priced cart: items total, delivery fee, minimum order, grand total, issues and a
/// quote hash. Money values are integer minor units, so every value here is a long.</summary>
public sealed record CartQuote(
    System.Collections.Generic.IReadOnlyList<QuoteLine> Lines,
    long ItemsTotal,
    long DeliveryFee,
    long GrandTotal,
    long? MinOrderAmount,
    System.Collections.Generic.IReadOnlyList<QuoteIssue> Issues,
    string QuoteHash)
{
    /// <summary>True when there is something to order (at least one line) and no issues.</summary>
    public bool IsOrderable => Lines.Count > 0 && Issues.Count == 0;
}
