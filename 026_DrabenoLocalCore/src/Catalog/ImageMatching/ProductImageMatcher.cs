namespace Drabeno.LocalCore.Catalog.ImageMatching;

/// <summary>
/// Ürün adını görsel kataloğundaki adaylarla eşleştiren saf, yan etkisiz eşleştirici.
/// Sıra: birebir anahtar → alias → token kapsama → bulanık (Damerau-Levenshtein) eşleşme.
/// </summary>
public static class ProductImageMatcher
{
    /// <summary>
    /// Otomatik ürün görseli için en düşük güvenilirlik skoru.
    /// </summary>
    public const int MinimumConfidenceScore = 85;

    /// <summary>
    /// Fuzzy eşleşmeler için en iyi aday ile ikinci aday arasındaki minimum fark.
    /// </summary>
    public const int MinimumWinnerMargin = 5;

    /// <summary>
    /// Verilen ürün adı için katalogdaki en iyi görseli seçer. Güvenilir bir aday yoksa <c>null</c> döner.
    /// </summary>
    /// <param name="productName">Ürün adı olarak girilen serbest metin.</param>
    /// <param name="catalog">Kompakt anahtarları ve tokenları önceden hesaplanmış katalog adayları.</param>
    /// <param name="aliases">Kompakt anahtardan kanonik katalog anahtarına alias eşlemesi.</param>
    public static ProductImageMatchResult Match(
        string productName,
        IReadOnlyList<ProductImageMatchCandidate> catalog,
        IReadOnlyDictionary<string, string> aliases)
    {
        // A null result means "no match", here and on every return below, even though the return
        // type is not nullable. Callers must check for null.
        if (catalog.Count == 0)
        {
            return null!;
        }

        var inputCompact = ProductNameNormalizer.CompactKey(productName);
        var inputTokens = ProductNameNormalizer.SignificantTokens(productName);

        // Names made only of numbers, units or filler words reduce to an empty key, for example "1
        // kg taze". Such names never match.
        if (inputCompact.Length == 0)
        {
            return null!;
        }

        // 1. Tam eşleşme
        var exact = catalog.FirstOrDefault(c => string.Equals(c.CompactKey, inputCompact, StringComparison.Ordinal));
        if (exact is not null)
        {
            return new ProductImageMatchResult(exact, ProductImageMatchMethod.Exact, 100);
        }

        // 2. Alias eşleşmesi: kanonik anahtar katalogla birebir karşılaştırılır, fuzzy uygulanmaz.
        if (aliases.TryGetValue(inputCompact, out var canonicalKey))
        {
            // The alias target must itself be an exact catalog key. An alias that points to a
            // missing key falls through to the token stage.
            var aliasHit = catalog.FirstOrDefault(c => string.Equals(c.CompactKey, canonicalKey, StringComparison.Ordinal));
            if (aliasHit is not null)
            {
                return new ProductImageMatchResult(aliasHit, ProductImageMatchMethod.Alias, 98);
            }
        }

        // 3. Token eşleşmesi: giriş tokenları aday tokenlarının tamamını kapsıyor. En çok tokenlı aday
        // tek başına kazanıyorsa seçilir; eşitlik varsa bu aşama sonuç vermez.
        if (inputTokens.Count > 0)
        {
            var inputTokenSet = new HashSet<string>(inputTokens, StringComparer.Ordinal);

            // A candidate qualifies when every one of its tokens appears in the input. With input
            // {sut, tam, yagli}, both {sut} and {sut, yagli} qualify.
            var tokenCandidates = catalog
                .Where(c => c.Tokens.Count > 0 && c.Tokens.All(inputTokenSet.Contains))
                .ToList();

            if (tokenCandidates.Count > 0)
            {
                var mostSpecificCount = tokenCandidates.Max(c => c.Tokens.Count);
                var mostSpecific = tokenCandidates.Where(c => c.Tokens.Count == mostSpecificCount).ToList();
                // The candidate with the most tokens wins, so {sut, yagli} beats {sut}. It scores
                // 95 only when its tokens equal the input's, otherwise 90. A tie for most tokens
                // drops through to fuzzy matching.
                if (mostSpecific.Count == 1)
                {
                    var coversAllInput = mostSpecificCount == inputTokenSet.Count;
                    return new ProductImageMatchResult(mostSpecific[0], ProductImageMatchMethod.Token, coversAllInput ? 95 : 90);
                }
            }
        }

        // 4. Bulanık eşleşme yalnızca en az 5 karakterlik kompakt girdiler için; kısa girdilerde
        // harf farkı yakın ama alakasız adları öne çıkarır.
        if (inputCompact.Length < 5)
        {
            return null!;
        }

        var scored = new List<(ProductImageMatchCandidate Candidate, int Score)>();
        foreach (var candidate in catalog)
        {
            var distance = DamerauLevenshtein(inputCompact, candidate.CompactKey);
            var maxLength = Math.Max(inputCompact.Length, candidate.CompactKey.Length);

            // Inputs of 5–7 characters allow distance 1 and inputs of 8–12 allow distance 2.
            // Longer inputs are limited only by the ratio score reaching 85.
            if (!PassesLengthThreshold(inputCompact.Length, distance))
            {
                continue;
            }

            // maxLength is at least 5 here, so the division is never by zero.
            var ratio = 1.0 - (double)distance / maxLength;
            var score = ScoreFor(distance, ratio);
            if (score < MinimumConfidenceScore)
            {
                continue;
            }

            scored.Add((candidate, score));
        }

        if (scored.Count == 0)
        {
            return null!;
        }

        // Equal top scores are always rejected by the margin check, so the order the sort leaves
        // among equals does not change the result.
        scored.Sort((a, b) => b.Score.CompareTo(a.Score));

        var best = scored[0];
        if (scored.Count > 1)
        {
            var runnerUp = scored[1];
            // A gap of exactly 5 passes, for example 90 against 85. A gap of 0–4 returns no match.
            if (best.Score - runnerUp.Score < MinimumWinnerMargin)
            {
                return null!;
            }
        }

        return new ProductImageMatchResult(best.Candidate, ProductImageMatchMethod.Fuzzy, best.Score);
    }

    private static bool PassesLengthThreshold(int inputLength, int distance)
    {
        return inputLength switch
        {
            <= 4 => false,
            <= 7 => distance <= 1,
            <= 12 => distance <= 2,
            _ => true
        };
    }

    /// <summary>
    /// Distances 1 and 2 get fixed scores whatever the length. From distance 3 the score comes from
    /// the ratio. Distance 3 with a longest key of 20 gives 0.85, so 85, which just passes.
    /// </summary>
    private static int ScoreFor(int distance, double ratio)
    {
        return distance switch
        {
            0 => 100,
            1 => 90,
            2 => 85,
            _ => (int)Math.Round(ratio * 100, MidpointRounding.AwayFromZero)
        };
    }

    /// <summary>
    /// Optimal-string-alignment varyantı: ekleme, silme, değiştirme ve komşu iki karakterin
    /// yer değiştirmesi birer adım sayılır.
    /// </summary>
    private static int DamerauLevenshtein(string a, string b)
    {
        var n = a.Length;
        var m = b.Length;

        var grid = new int[n + 1, m + 1];

        for (var i = 0; i <= n; i++)
        {
            grid[i, 0] = i;
        }

        for (var j = 0; j <= m; j++)
        {
            grid[0, j] = j;
        }

        for (var i = 1; i <= n; i++)
        {
            for (var j = 1; j <= m; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;

                grid[i, j] = Math.Min(
                    Math.Min(grid[i - 1, j] + 1, grid[i, j - 1] + 1),
                    grid[i - 1, j - 1] + cost);

                // Swapping two neighbouring characters counts as one step, so "stu" against "sut"
                // gives 1 instead of 2.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                {
                    grid[i, j] = Math.Min(grid[i, j], grid[i - 2, j - 2] + cost);
                }
            }
        }

        return grid[n, m];
    }
}
