namespace Drabeno.LocalCore.Ordering;

/// <summary>
/// Ham metinden parse edilen bir parça: ürüne eşlenmeden önceki, sınıflandırılmış hâli
/// (işlem, miktar, birim, ürün ve ipucu terimleri, notlar, ayrıntılar).
/// </summary>
public sealed record ParsedSegment(
    OrderTextAction Action,
    decimal Quantity,
    bool QuantityGiven,
    string? Unit,
    IReadOnlyList<string> ProductTokens,
    IReadOnlyList<string> HintTokens,
    IReadOnlyList<string> Notes,
    IReadOnlyList<ParsedSplit> Splits);
