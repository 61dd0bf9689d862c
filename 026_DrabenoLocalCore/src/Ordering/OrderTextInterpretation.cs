/*
 * Holds the full interpretation of raw order text, plus two derived views: the lines ready to
 * quote, and whether the user must be asked again.
 */
namespace Drabeno.LocalCore.Ordering;

/// <summary>
/// Ham sipariş metninin tam yorumu: normalleşmiş metin, yorumlanan satırlar, bayraklar ve uyarılar.
/// </summary>
public sealed record OrderTextInterpretation(
    string Normalized,
    IReadOnlyList<InterpretedLine> Lines,
    ParsedFlags Flags,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Only lines that are both matched and have the Add action count, so matched lines with any
    /// other action are left out.
    /// </summary>
    public IEnumerable<InterpretedLine> Resolved => Lines.Where(l => l.Status is ProductMatchStatus.Matched && l.Action is OrderTextAction.Add);
    /// <summary>
    /// This is true when any line is unmatched, whatever its action, or when any warning exists.
    /// </summary>
    public bool NeedsClarification => Lines.Any(l => l.Status is not ProductMatchStatus.Matched) || Warnings.Count > 0;
}

public sealed record InterpretedLine(
    int Index,
    OrderTextAction Action,
    ProductMatchStatus Status,
    string Phrase,
    ProductCandidate Product,
    IReadOnlyList<ProductCandidate> Candidates,
    long Quantity,
    bool QuantityGiven,
    bool WeightGiven,
    IReadOnlyList<string> Notes);
