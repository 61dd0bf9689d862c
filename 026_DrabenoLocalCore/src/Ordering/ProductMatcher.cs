namespace Drabeno.LocalCore.Ordering;

/// <summary>Eşleştirme yüzeyi: ürünün id'si, adı, kısa adı ve takma adları.</summary>
public sealed record MatchableProduct(
    string ProductId,
    string Name,
    string? ShortName,
    IReadOnlyList<string> Aliases);

/// <summary>Eşleştirme adayı: ürün id'si, adı ve skoru.</summary>
public sealed record ProductCandidate(string ProductId, string Name, double Score);
