namespace Drabeno.LocalCore.Ordering;

/// <summary>Request to quote a basket: product + qty (+ optional weight, modifier options, notes).</summary>
public sealed record QuoteLineRequest(string ProductId, long Quantity, bool WeightGiven = false,
    IReadOnlyList<string>? ModifierOptionIds = null, IReadOnlyList<string>? NoteTerms = null);
