using System.Data;
using Dapper;
using Drabeno.LocalCore.Data;

namespace Drabeno.LocalCore.Patron.StockAi;

/// <summary>
/// "Sucuk 150'lik" → ilgili ürün(ler). Tek tenant. DB tarafı (dialect foldlı) aday çekmeyi
/// en uzun ham token ile kaba LIKE'la yapar; yargı Türkçe-katlı + tam-kelime puanlama ile burada verilir.
/// </summary>
public sealed class StockProductMatcher
{
    private readonly IDbConnectionFactory _factory;
    private readonly SqlDialect _dialect;

    public StockProductMatcher(IDbConnectionFactory factory, SqlDialect dialect)
    {
        _factory = factory;
        _dialect = dialect;
    }

    /// <summary>Puanlamada bilgi taşımayan ek/ölçü/bağlaç kelimeleri.</summary>
    private static readonly HashSet<string> Noise = new(StringComparer.Ordinal)
    {
        "luk", "lik", "lik", "lu", "li",
        "ml", "gr", "adet", "tane", "ve", "ile", "bir",
    };

    /// <summary>
    /// Score is in (0, 1]. Rows scoring zero are dropped and never become candidates.
    /// </summary>
    public sealed record Candidate(
        string ProductId,
        string Name,
        string Unit,
        string? PrimaryBarcode,
        double Score);

    /// <summary>
    /// Tenant-scope aday ürünleri çeker ve puanlar. Birincil barkodu 6+ haneli bir sorgu token'ına
    /// birebir eşit olan ürün 1.0 alır.
    /// </summary>
    public async Task<IReadOnlyList<Candidate>> SearchAsync(string tenantId, string query, CancellationToken ct)
    {
        // Scoring uses the folded tokens. An empty or separator-only query returns nothing without
        // opening a connection.
        var tokens = Tokenize(query);
        if (tokens.Count == 0) return [];

        // DB araması için en uzun RAW token (apostroflu ek atılmış, lowercase).
        var rawLongest = LongestRawToken(query);
        if (rawLongest == null)
        {
            // Fallback: katlanmış tokenlerden en uzunu seç
            rawLongest = tokens.OrderByDescending(t => t.Length).First();
        }
        
        // Only the longest token filters in SQL, so a product that lacks it is never scored. The
        // term is folded here and the column through SearchFold. The barcode branch uses the
        // unfolded token.
        var like = "%" + SqlDialect.FoldSearchTerm(rawLongest) + "%";
        using var conn = _factory.Create();
        conn.Open();

        // The barcode subquery prefers is_primary, then the oldest row. A product found only
        // through another barcode is scored by name alone, since Score compares just this one.
        var rows = (await conn.QueryAsync<ProductRow>(new CommandDefinition(
            $@"SELECT p.id AS ProductId, p.name AS Name, p.unit AS Unit,
       (SELECT pb.barcode FROM product_barcodes pb
         WHERE pb.tenant_id=p.tenant_id AND pb.product_id=p.id AND pb.deleted_at IS NULL
         ORDER BY pb.is_primary DESC, pb.created_at LIMIT 1) AS PrimaryBarcode
  FROM products p
 WHERE p.tenant_id=@TenantId AND p.deleted_at IS NULL AND p.is_active
   AND ({_dialect.SearchFold("p.name")} LIKE @Like
        OR EXISTS (SELECT 1 FROM product_barcodes pb2
                    WHERE pb2.tenant_id=p.tenant_id AND pb2.product_id=p.id
                      AND pb2.deleted_at IS NULL AND pb2.barcode LIKE @Bare))
 LIMIT @Max",
            new { TenantId = tenantId, Like = like, Bare = "%" + rawLongest + "%", Max = MaxCandidateFetch },
            cancellationToken: ct))).AsList();

        var scored = new List<Candidate>(rows.Count);
        foreach (var row in rows)
        {
            var score = Score(tokens, row.Name, row.PrimaryBarcode);
            if (score > 0) scored.Add(new Candidate(row.ProductId, row.Name, row.Unit, row.PrimaryBarcode, score));
        }
        // Ties go to the shorter name, which has fewer words beyond the query. AutoSelect relies
        // on this descending order.
        return scored.OrderByDescending(c => c.Score).ThenBy(c => c.Name.Length).Take(MaxReturned).ToList();
    }

    private const int MaxCandidateFetch = 80;
    private const int MaxReturned = 6;

    /// <summary>
    /// Çok açık tek kazanan: ≥0.95 ve 2. adaydan ≥0.15 önde (VEYA tek aday). Aksi halde null.
    /// </summary>
    public static Candidate? AutoSelect(IReadOnlyList<Candidate> candidates)
    {
        if (candidates.Count == 0) return null;
        var best = candidates[0];
        // Expects candidates sorted by descending score, as SearchAsync returns them. Example: a
        // best of 1.0 is picked over a runner-up of 0.8 (gap 0.2), but not over 0.9.
        if (best.Score < 0.95) return null;
        if (candidates.Count == 1) return best;
        return best.Score - candidates[1].Score >= 0.15 ? best : null;
    }

    /// <summary>
    /// Puan: barkod birebir eşleşmesi → 1.0; yoksa anlamlı sorgu kelimelerinin ürün adında geçme oranı
    /// + tam kelime eşleşmeleri için küçük bir bonus (en fazla 1.0).
    /// </summary>
    private static double Score(IReadOnlyList<string> queryTokens, string name, string? barcode)
    {
        var productText = Fold(name);
        var productTokens = Tokenize(name);

        // 6+ haneli token birincil barkoda birebir eşitse kesin eşleşme.
        foreach (var qt in queryTokens)
        {
            // Only tokens of six or more characters can hit a barcode, so a pack size such as 150
            // never does.
            if (qt.Length >= 6 && barcode != null && barcode == qt) return 1.0;
        }

        // Anlamlı kelimeler: ≥2 harf ve noise değil; hiç kalmazsa tümü.
        var informative = queryTokens.Where(t => t.Length >= 2 && !Noise.Contains(t)).ToList();
        // Falls back to all tokens so that a query made only of noise words, such as "ml", can
        // still score.
        if (informative.Count == 0) informative = queryTokens.ToList();

        int wordMatched = 0, wordWhole = 0;
        foreach (var t in informative)
        {
            // This is a substring test on the folded name, so "150" also matches "1500". Only a
            // whole-token hit earns the bonus.
            if (!productText.Contains(t)) continue;
            wordMatched++;
            if (productTokens.Contains(t)) wordWhole++;
        }

        if (wordMatched == 0) return 0;

        var coverage = (double)wordMatched / informative.Count;
        var bonus = 0.05 * ((double)wordWhole / informative.Count);
        // Example: with two informative tokens and one found as a whole word, the score is 0.5 +
        // 0.05 × 0.5 = 0.525. With full coverage the 1.0 cap absorbs the bonus, so every full
        // match ties at 1.0.
        return Math.Min(1.0, coverage + bonus);
    }

    /// <summary>Foldlı sözcüklere parçala; "150lik" gibi parçalardan yalnız sayı kısmını al.</summary>
    public static List<string> Tokenize(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return [];
        // Apostrophe suffixes are removed before folding. After folding, any character outside
        // a-z0-9, including letters that do not fold to ASCII, acts as a separator.
        var folded = Fold(ApostropheSuffix.Replace(input, " "));
        var parts = NonAlnum.Split(folded);
        var tokens = new List<string>();
        foreach (var part in parts)
        {
            if (string.IsNullOrEmpty(part)) continue;
            var dp = DigitPrefix.Match(part);
            // Only digits followed by letters are trimmed ("150lik" → "150"). "lik150" stays
            // whole.
            var p = dp.Success ? dp.Groups[1].Value : part;
            if (p.Length >= 1) tokens.Add(p);
        }
        return tokens;
    }

    /// <summary>
    /// Raw query'den en uzun harf/rakam token'ını bul, katlamadan, lowercase.
    /// Örneğin "sucuk 150'lik" içinden "sucuk" bulur. Hiç token yoksa null döner.
    /// </summary>
    private static string? LongestRawToken(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return null;
        
        // Apostroflu ekleri kaldır ("150'lik" → "150 ")
        var cleaned = ApostropheSuffix.Replace(query, " ");
        // Lowercased but not folded, so Turkish letters survive here. The search term is folded
        // later by FoldSearchTerm.
        cleaned = cleaned.ToLowerInvariant();
        
        var parts = NonLetterDigit.Split(cleaned);
        string? best = null;
        
        foreach (var part in parts)
        {
            if (string.IsNullOrEmpty(part)) continue;
            // Digits followed by letters keep only the digits ("150lik" → "150"), as in Tokenize.
            var dp = System.Text.RegularExpressions.Regex.Match(part, @"^(\d+)\p{L}+$");
            var p = dp.Success ? dp.Groups[1].Value : part;
            // Strictly longer only, so among equal lengths the earliest token wins.
            if (best == null || p.Length > best.Length)
                best = p;
        }
        
        return best;
    }

    /// <summary>
    /// Lowercase + TR katlı: ç→c, ğ→g, ı→i, İ→i, ö→o, ş→s, ü→u; kalan birleşik aksan işaretleri atılır.
    /// </summary>
    public static string Fold(string input)
    {
        var s = new System.Text.StringBuilder(input.Length);
        foreach (var ch in input)
        {
            // Turkish letters are mapped explicitly because invariant lowercasing leaves "ı"
            // unchanged and does not turn "ç" or "ş" into ASCII.
            var c = ch switch
            {
                'I' or 'İ' or 'ı' => 'i',
                'Ş' or 'ş' => 's',
                'Ğ' or 'ğ' => 'g',
                'Ç' or 'ç' => 'c',
                'Ö' or 'ö' => 'o',
                'Ü' or 'ü' => 'u',
                var v => char.ToLowerInvariant(v),
            };
            s.Append(c);
        }
        // Combining diakritikleri (örn decomposed e + acute) at
        var formD = s.ToString().Normalize(System.Text.NormalizationForm.FormD);
        var clean = new System.Text.StringBuilder(formD.Length);
        foreach (var c in formD)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                clean.Append(c);
            }
        }
        return clean.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    private static readonly System.Text.RegularExpressions.Regex NonAlnum =
        new(@"[^a-z0-9]+", System.Text.RegularExpressions.RegexOptions.Compiled);

    // Apostrofla bitişik ekler ("150'lik", "kasa'lık").
    private static readonly System.Text.RegularExpressions.Regex ApostropheSuffix =
        new(@"['’][\p{L}]*", System.Text.RegularExpressions.RegexOptions.Compiled);

    // "150lik" → "150"
    private static readonly System.Text.RegularExpressions.Regex DigitPrefix =
        new(@"^(\d+)[a-z]+$", System.Text.RegularExpressions.RegexOptions.Compiled);

    // Harf/rakam dışı ayraçlar
    private static readonly System.Text.RegularExpressions.Regex NonLetterDigit =
        new(@"[^\p{L}\p{Nd}]+", System.Text.RegularExpressions.RegexOptions.Compiled);

    private sealed record ProductRow(string ProductId, string Name, string Unit, string? PrimaryBarcode);
}
