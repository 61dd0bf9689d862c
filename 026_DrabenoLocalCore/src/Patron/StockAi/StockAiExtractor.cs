using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Drabeno.LocalCore.Patron.StockAi;

/// <summary>
/// Phases 1+4: turns a free-form Turkish utterance into a structured
/// (productQuery, unit, quantity, cancel, availability, intent) tuple.
///
/// Layering (AI-first with safety net):
///   1. The AI provider returns a JSON tuple.
///   2. Any field the AI missed is supplemented by <see cref="DeterministicParse"/>.
///   3. If no AI key is configured at all the response still works — the
///      utterance is handled fully by the regex pipeline below.
///   4. The "intent" dimension (STOCK_IN / STOCK_OUT / CANCEL) classifies
///      the utterance so the device can drive the appropriate tool.
/// </summary>
public sealed class StockAiExtractor
{
    // classifier-friendly prompt. Strict JSON; no SQL anywhere in it.
    public const string SystemPrompt =
        """
        Sen DrabenoPOS Stok Asistanısın. Görevin kullanıcının Türkçe cümlesinden SADECE stok girişi
        niyetini ve alanlarını çıkarmak. Stok DEĞİŞTİRMEZSİN, hesap YAPMAZSIN, ürün/birim UYDURMAZSIN.

        Çıktını KESİNLİKLE yalnızca şu JSON ile ver, başka metin EKLEME:
        {"intent":"STOCK_IN|STOCK_OUT|CANCEL|OTHER","product":"<ürün adı ya da null>","quantity":<sayı ya da null>,"unit":"<adet|koli|kasa|paket|kg|lt|ml ya da null>"}

        Kurallar:
        - Kullanıcı AÇIKÇA söylemediyse alanı null bırak. Miktar yoksa quantity=null. Birim yoksa unit=null.
        - "koli"nin kaç adet olduğunu ASLA tahmin etme; birim adını olduğu gibi ver.
        - product alanına yalnızca ürün adını yaz (miktar/birim/fiil olmadan). Örn: "5 koli coca aldım" → product="coca".
        - Mal alışı/geldi/girdi → intent="STOCK_IN". Fire/zayi/bozuldu/kırıldı/attım/çöpe/imha → intent="STOCK_OUT".
        - İptal/vazgeçme ifadelerinde intent="CANCEL".
        - Stok işlemiyle ilgisiz cümlede intent="OTHER".
        - Türkçe düşün, yalnızca JSON döndür.
        """;

    private readonly IStockAiChatProvider _provider;
    private readonly ILogger<StockAiExtractor> _log;

    public StockAiExtractor(IStockAiChatProvider provider, ILogger<StockAiExtractor> log)
    {
        _provider = provider;
        _log = log;
    }

    /// <summary>
    /// Merges the model's answer with the deterministic parse. Intent is only ever STOCK_IN or
    /// STOCK_OUT unless the result is a cancel.
    /// </summary>
    public async Task<StockAiExtraction> ExtractAsync(string text, CancellationToken ct)
    {
        // ── Deterministic baseline (works with no AI key) ─────────────────
        // We compute it first so a cancel utterance short-circuits the model call
        // entirely, and so we always have a safety net to supplement the model.
        var deterministic = DeterministicParse(text);

        // A cancel phrase returns before the provider is called, so no model request is made.
        // AiAvailable here reports only whether a provider is enabled, not whether it answered.
        if (deterministic.Cancel)
        {
            return new StockAiExtraction(null, null, null, Cancel: true, AiAvailable: _provider.Enabled, Intent: "STOCK_IN");
        }

        // ── AI extraction (primary) ───────────────────────────────────────
        string? aiProduct = null;
        decimal? aiQty = null;
        string? aiUnit = null;
        string? aiIntent = null;
        var aiAvailable = false;

        if (_provider.Enabled)
        {
            string? raw = await _provider.CompleteJsonAsync(SystemPrompt, text, ct);
            if (raw is not null)
            {
                // Set as soon as any reply string arrives, even if it later fails to parse; a
                // failed parse leaves every AI field null, so all values fall back to the
                // deterministic result.
                aiAvailable = true;
                if (TryParseModel(raw, out aiIntent, out aiProduct, out aiQty, out aiUnit))
                {
                    if (string.Equals(aiIntent, "CANCEL", StringComparison.OrdinalIgnoreCase))
                        return new StockAiExtraction(null, null, null, Cancel: true, AiAvailable: true, Intent: "CANCEL");
                }
            }
        }

        // ── Supplement AI output with deterministic values where missing ───
        var unit = aiUnit ?? deterministic.Unit;
        // Both sources pass through the normalizer, so Unit is always a canonical name or null; an
        // AI unit the normalizer does not recognise becomes null rather than falling back.
        var unitCanon = TurkishUnitNormalizer.Normalize(unit)?.Canonical;

        // A null, empty or whitespace AI product falls back to the deterministic guess.
        var product = (aiProduct?.Trim()) switch
        {
            { Length: > 0 } p => p,
            _ => deterministic.ProductGuess
        };
        // Only null falls back; an AI quantity of 0 is kept as is.
        var qty = aiQty ?? deterministic.Quantity;  // only supplement when AI said null
        // Intent: STOCK_OUT if either the deterministic keywords or the model say so;
        // everything else is treated as STOCK_IN.
        var intent = deterministic.Intent == "STOCK_OUT" || string.Equals(aiIntent, "STOCK_OUT", StringComparison.OrdinalIgnoreCase)
            ? "STOCK_OUT"
            : "STOCK_IN";

        return new StockAiExtraction(
            ProductQuery: string.IsNullOrWhiteSpace(product) ? null : product,
            Quantity: qty,
            Unit: unitCanon,
            Cancel: false,
            AiAvailable: aiAvailable,
            Intent: intent);
    }

    // ---- AI response parsing ----

    private bool TryParseModel(string raw, out string? intent, out string? product, out decimal? quantity, out string? unit)
    {
        intent = null; product = null; quantity = null; unit = null;
        try
        {
            var json = ExtractJson(raw);
            if (json is null) return false;

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;

            if (root.TryGetProperty("intent", out var ie) && ie.ValueKind == JsonValueKind.String)
                intent = ie.GetString();
            if (root.TryGetProperty("product", out var pe) && pe.ValueKind == JsonValueKind.String)
                product = pe.GetString();
            if (root.TryGetProperty("unit", out var ue) && ue.ValueKind == JsonValueKind.String)
                unit = ue.GetString();
            if (root.TryGetProperty("quantity", out var qe))
            {
                // Quantity may arrive as a JSON number or as a string with a comma decimal: "2,5"
                // becomes "2.5", which parses to 2.5.
                if (qe.ValueKind == JsonValueKind.Number && qe.TryGetDecimal(out var dec)) quantity = dec;
                else if (qe.ValueKind == JsonValueKind.String
                    && decimal.TryParse(qe.GetString()?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var dec2))
                    quantity = dec2;
            }
            // True even when none of the four fields is present; absent fields stay null.
            return true;
        }
        catch (JsonException ex)
        {
            // Only JsonException is caught here; any other exception reaches the caller.
            _log.LogWarning(ex, "StockAi model returned invalid JSON");
            return false;
        }
    }

    private static string? ExtractJson(string raw)
    {
        // Takes everything from the first '{' to the last '}', so prose or code fences around the
        // object are tolerated. Example: "ok {\"a\":1} done" yields {"a":1}. Returns null when
        // there is no brace pair in that order.
        var start = raw.IndexOf('{');
        var end = raw.LastIndexOf('}');
        return start < 0 || end <= start ? null : raw[start..(end + 1)];
    }

    // ---- Deterministic baseline ----

    // Cancel detection: if the utterance means "vazgeçtim" we want zero stock action.
    private static readonly System.Text.RegularExpressions.Regex CancelWords = new(
        @"\b(iptal|vazge[cç]tim|vazge[cç]|bo[sş]ver|bo[sş] ver|yapma|istemiyorum|dur)\b",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    // stock-OUT keywords. When present, the result is classified
    // STOCK_OUT even if a STOCK_IN keyword also appears.
    private static readonly System.Text.RegularExpressions.Regex OutWords = new(
        @"\b(fire|zayi|zayii|zayil|bozuldu|bozuk|k[ıi]r[ıi]ld[ıi]|d[öo]k[üu]ld[üu]|att[ıi]m|[cç][öo]pe|imha|[cç][üu]r[üu]d[üu]|son kullanma|skt|miad[ıi])\b",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    private static readonly System.Text.RegularExpressions.Regex FirstNumber = new(
        @"(\d+(?:[.,]\d+)?)", System.Text.RegularExpressions.RegexOptions.Compiled);

    private static readonly System.Text.RegularExpressions.Regex Tokenizer = new(
        @"[\p{L}\p{Nd}][\p{L}\p{Nd}'’.]*", System.Text.RegularExpressions.RegexOptions.Compiled);

    // Words that look like a product head but are actually acquisition verbs,
    // units or grammar noise. The token-out step uses this to compute a clean
    // leftover product string.
    private static readonly HashSet<string> VerbNoise = new(StringComparer.OrdinalIgnoreCase)
    {
        "aldım", "aldim", "geldi", "girdi", "gir", "ekle", "eklendi",
        "stok", "stoğa", "stoga", "depoya", "depo",
        "adet", "koli", "kasa", "paket", "kg", "lt", "ml",
        "ve", "fire", "zayi", "zayii", "bozuldu", "bozuk", "kırıldı", "kirildi",
        "döküldü", "dokuldu", "attım", "attim", "çöpe", "cope", "imha", "çürüdü",
        "curudu", "oldu", "çıktı", "cikti"
    };

    /// <summary>
    /// Regex-only parse used when no model is available and as the fallback for missing model
    /// fields. Blank input yields no fields, no cancel and the default STOCK_IN intent.
    /// </summary>
    public static DeterministicResult DeterministicParse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new(null, null, null, false);

        // Cancel is checked before anything else, so a cancel word discards any quantity, unit or
        // product in the same sentence.
        if (CancelWords.IsMatch(text))
            return new(null, null, null, true, "CANCEL");

        // classify the intent up front so unit/qty/product extraction
        // still runs but the result carries the correct STOCK_IN / STOCK_OUT.
        var intent = OutWords.IsMatch(text) ? "STOCK_OUT" : "STOCK_IN";

        decimal? qty = null;
        // Only the first number counts. Example: "3 koli 24 adet" gives 3, and "1,5 kg" gives 1.5.
        var m = FirstNumber.Match(text);
        if (m.Success && decimal.TryParse(m.Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var q))
            qty = q;

        string? unit = null;
        var tokens = new List<string>();
        foreach (System.Text.RegularExpressions.Match tm in Tokenizer.Matches(text))
        {
            var raw = tm.Value;
            var unitToken = TurkishUnitNormalizer.Normalize(raw);
            // The first recognised unit token wins. A digit-only token can set a pack unit but
            // never a non-pack unit.
            if (unitToken is not null && unit is null && unitToken.IsPack) unit = unitToken.Canonical;
            else if (unitToken is not null && unit is null && !unitToken.IsPack && !raw.All(char.IsDigit)) unit = unitToken.Canonical;
            tokens.Add(raw);
        }

        // Drops pure numbers such as "5" or "1.5", unit words and verb noise. Example: "5 koli
        // coca aldım" leaves only "coca" as the product guess.
        var productTokens = tokens
            .Where(w => !FirstNumber.IsMatch(w) || !w.All(c => char.IsDigit(c) || c == ',' || c == '.'))
            .Where(w => TurkishUnitNormalizer.Normalize(w) is null)
            .Where(w => !VerbNoise.Contains(w))
            .ToList();

        var product = productTokens.Count > 0
            ? string.Join(' ', productTokens).Trim()
            : null;

        return new(qty, unit, product, false, intent);
    }

    public sealed record StockAiExtraction(string? ProductQuery, decimal? Quantity, string? Unit, bool Cancel, bool AiAvailable, string Intent = "STOCK_IN");

    public sealed record DeterministicResult(decimal? Quantity, string? Unit, string? ProductGuess, bool Cancel, string Intent = "STOCK_IN");
}
