/*
 * Splits a Turkish order transcript into product segments and reads conversation-level flags from
 * it. Parse normalizes and tokenizes the text, gets the flags by phrase search over the normalized
 * string, then walks the tokens once and feeds a SegmentBuilder. Connectors, numbers after a
 * product, and add or remove words each commit the current builder and start a fresh one. A
 * builder with no name words yields no segment. TryParseAmount uses the same number and unit rules
 * to read only an amount.
 */
using System.Globalization;

namespace Drabeno.LocalCore.Ordering;

/// <summary>A sub-count of a segment's product with its own notes ("ikisi aci").</summary>
public sealed record ParsedSplit(decimal? Count, IReadOnlyList<string> Notes);

/// <summary>Conversation-level facts (not item-level).</summary>
public sealed record ParsedFlags(
    bool Reorder,
    bool UseSavedAddress,
    bool Pickup,
    int? PickupInMinutes,
    bool PickupTimeVague,
    bool CancelOrder);

/// <summary>
/// Everything a patron said, in one structure.
/// </summary>
public sealed record ParsedOrderText(
    string Normalized,
    IReadOnlyList<ParsedSegment> Segments,
    ParsedFlags Flags);

/// <summary>
/// Extracts order segments and conversation flags from a transcript.
/// All matching is whole-token against <see cref="TurkishText.Tokens"/>.
/// </summary>
public static class OrderTextParser
{
    // ── vocabulary ────────────────────────────────────────────────────────────

    private static readonly Dictionary<string, decimal> NumberWords = new(StringComparer.Ordinal)
    {
        ["bir"] = 1m, ["iki"] = 2m, ["uc"] = 3m, ["dort"] = 4m, ["bes"] = 5m,
        ["alti"] = 6m, ["yedi"] = 7m, ["sekiz"] = 8m, ["dokuz"] = 9m, ["on"] = 10m,
        ["yarim"] = 0.5m, ["ceyrek"] = 0.25m,
        ["tek"] = 1m, ["cift"] = 2m
    };

    /// <summary>Stem splits: "ikisi" means 2 of the product named earlier.</summary>
    private static readonly Dictionary<string, decimal> SplitWords = new(StringComparer.Ordinal)
    {
        ["biri"] = 1m, ["birisi"] = 1m, ["birini"] = 1m,
        ["ikisi"] = 2m, ["ikisini"] = 2m,
        ["ucu"] = 3m,   ["ucunu"] = 3m,
        ["dordu"] = 4m,
        ["besi"] = 5m,
        ["altisi"] = 6m,
        ["yedisi"] = 7m,
        ["sekizi"] = 8m,
        ["dokuzu"] = 9m,
        ["onu"] = 10m
    };

    /// <summary>
    /// Skipped outright by Parse. ParseFlags searches the normalized string rather than the tokens,
    /// so phrases such as "oraya gonder" are still found even though their words are dropped here.
    /// </summary>
    private static readonly HashSet<string> Fillers = new(StringComparer.Ordinal)
    {
        "tane", "adet", "porsiyon", "pors", "lutfen", "istiyorum", "istiyoruz",
        "gonder", "gonderin", "gonderir", "misiniz", "misin", "musunuz", "rica", "ederim",
        "olsun", "olur", "mu", "mi", "abi", "abla", "hocam", "kardes", "merhaba", "selam", "slm", "iyi", "aksamlar",
        "gunler", "bana", "bize", "icin", "getir", "getirin", "yolla", "yollayin",
        "siparis", "ver", "vermek", "alabilir", "miyim", "miyiz", "tl", "x",
        "evet", "tamam", "peki", "ok", "okey", "hayir"
    };

    /// <summary>"pilav ve ayran" — the conjunction must not fuse the two into
    /// one phantom product name.</summary>
    private static readonly HashSet<string> Connectors = new(StringComparer.Ordinal)
    {
        "ve", "ile", "de", "da", "bide", "birde", "arti"
    };

    /// <summary>Words that mark the preceding segment as a removal.</summary>
    private static readonly HashSet<string> RemoveWords = new(StringComparer.Ordinal)
    {
        "cikar", "cikarin", "sil", "silin", "kaldir", "iptal", "istemiyorum", "istemiyoruz", "vazgectim"
    };

    /// <summary>
    /// Like a remove word, an add word commits the words read so far, so it tags the product named
    /// before it.
    /// </summary>
    private static readonly HashSet<string> AddWords = new(StringComparer.Ordinal)
    {
        "ekle", "ekleyin", "ilave"
    };

    /// <summary>Words that introduce a note onto the following product token.</summary>
    private static readonly HashSet<string> NoteLead = new(StringComparer.Ordinal)
    {
        "bol", "az", "ekstra", "ayri", "duble", "sade", "cok"
    };

    /// <summary>Filler + intent vocabulary: consumed so it cannot pollute a name.</summary>
    private static readonly HashSet<string> IntentWords = new(StringComparer.Ordinal)
    {
        "gecen", "gecenki", "siparisin", "siparisim", "siparisi", "siparisimi",
        "aynisi", "aynisindan",
        "ayni", "her", "zamanki", "zamankinden", "zamankini", "sefer",
        "son", "adres", "adresi", "adresim", "adrese", "kayitli",
        "biliyorsun", "biliyorsunuz", "oraya", "eve",
        "gelip", "alacagim", "alacagiz", "gel", "al", "gelal", "alirim", "kendim",
        "geliyorum", "gelecegim", "gelirim", "almaya",
        "birazdan", "simdi", "hemen", "sonra", "yoldayim", "hazir", "hazirlayin",
        "dakika", "dk", "dakikaya", "dakikada", "dakikadan", "saat", "saate", "saatte",
        "et", "edin", "paket"
    };

    /// <summary>
    /// Only sets the unit, so "iki kilo" stays at quantity 2 in KG.
    /// </summary>
    private static readonly HashSet<string> KgWords = new(StringComparer.Ordinal)
    {
        "kilo", "kg", "kilogram"
    };

    /// <summary>
    /// Divides whatever quantity was read before it, so the number must come first: "250 gram"
    /// gives 250 / 1000 = 0.25 KG.
    /// </summary>
    private static readonly HashSet<string> GramWords = new(StringComparer.Ordinal)
    {
        "gr", "gram"
    };

    // ── entry points ──────────────────────────────────────────────────────────

    public static ParsedOrderText Parse(string text)
    {
        // Flags come from the whole normalized string, independent of how the tokens are
        // segmented.
        var normalized = TurkishText.Normalize(text);
        var tokens = TurkishText.Tokens(normalized);
        var flags = ParseFlags(normalized, tokens);

        // Commit reassigns this captured variable, so each committed segment starts from fresh
        // quantity, unit, hint and split state.
        var builder = new SegmentBuilder();
        var segments = new List<ParsedSegment>();
        void Commit(OrderTextAction? forced = null)
        {
            // A commit that yields no segment still replaces the builder, so a quantity or notes
            // read without any name word are dropped.
            var seg = builder.Build(forced);
            if (seg is not null) segments.Add(seg);
            builder = new SegmentBuilder();
        }

        for (var i = 0; i < tokens.Length; i++)
        {
            var t = tokens[i];

            if (Connectors.Contains(t))
            {
                // A connector before any product is ignored, so a quantity read earlier carries on
                // to the next name.
                if (builder.HasProduct) Commit();
                continue;
            }

            if (RemoveWords.Contains(t))
            {
                // Commits with Remove even when the builder is empty. In that case Build returns
                // null and nothing is recorded: "pilav cikar" gives a Remove segment for pilav.
                Commit(OrderTextAction.Remove);
                continue;
            }
            if (AddWords.Contains(t))
            {
                Commit(OrderTextAction.Add);
                continue;
            }

            // "ama" opens a hint clause.
            if (t is "ama" or "fakat" or "yalniz")
            {
                // Stays set until the next commit, so every later name word of this segment goes
                // to hints instead.
                builder.InHint = true;
                continue;
            }

            // Checked only once a product exists. Before that, a stem such as "ikisi" fails
            // TryNumber too and becomes a plain word. A bare digit is never a split, so it falls
            // through to TryNumber.
            if (builder.HasProduct && TrySplit(t, out var split))
            {
                builder.StartSplit(split);
                continue;
            }

            // A number after a product starts a new segment.
            if (TryNumber(t, out var number))
            {
                // "iki bucuk" becomes 2.5, and the "bucuk" token is consumed.
                var nextIsBucuk = i + 1 < tokens.Length && tokens[i + 1] == "bucuk";
                if (nextIsBucuk)
                {
                    number += 0.5m;
                    i++;
                }
                // "pilav iki ayran" yields pilav with quantity 1, then ayran with quantity 2.
                if (builder.HasProduct) Commit();
                if (!builder.QuantityGiven)
                {
                    builder.Quantity = number;
                    builder.QuantityGiven = true;
                }
                else
                {
                    // Numbers before a product multiply. In "2 x 3 pilav" the "x" is a filler, so
                    // the quantity is 2 × 3 = 6.
                    builder.Quantity *= number;
                }
                continue;
            }

            if (KgWords.Contains(t))
            {
                builder.Unit = "KG";
                continue;
            }
            if (GramWords.Contains(t))
            {
                builder.Unit = "KG";
                builder.Quantity /= 1000m;
                continue;
            }

            // Skipped here so they cannot become part of a product name.
            if (Fillers.Contains(t) || IntentWords.Contains(t))
                continue;

            // A note lead takes the next token whatever it is, even a number or connector ("bol
            // sogan" becomes the note "bol sogan"). Before any product, "sade" and "duble" are a
            // note on their own so the next token can still name the product. As the last token
            // a lead has no partner and falls through to become a word.
            if (NoteLead.Contains(t) && i + 1 < tokens.Length)
            {
                // Only a leading "sade" or "duble" stands alone. Other leads still swallow the
                // next token, even before a product.
                if (!builder.HasProduct && t is "sade" or "duble")
                {
                    builder.AddNote(t);
                    continue;
                }
                // For example, "bol sogan" becomes a single note and "sogan" is not read as a
                // name.
                builder.AddNote($"{t} {tokens[i + 1]}");
                i++;
                continue;
            }

            // Words ending in "siz" or "suz", such as "sogansiz", become notes. Everything else
            // joins the name, or an open split.
            if (IsNoteWord(t))
                builder.AddNote(t);
            else
                builder.AddWord(t);
        }

        // Flushes the trailing segment with no forced action, so its action is the enum's default
        // value.
        Commit();
        return new ParsedOrderText(normalized, segments, flags);
    }

    /// <summary>The <c>quantity_amount</c> contract: "iki kilo" → 2 @ KG.
    /// Reads an amount out of a transcript that carries no product of its own.</summary>
    public static bool TryParseAmount(string text, out decimal quantity, out string? unit)
    {
        // Outputs are set first so a false return leaves 0 and null.
        quantity = 0m;
        unit = null;
        var tokens = TurkishText.Tokens(TurkishText.Normalize(text));
        decimal? q = null;
        for (var i = 0; i < tokens.Length; i++)
        {
            var t = tokens[i];
            if (TryNumber(t, out var n))
            {
                if (i + 1 < tokens.Length && tokens[i + 1] == "bucuk")
                {
                    n += 0.5m;
                    i++;
                }
                // Numbers multiply as in Parse. "iki bucuk kilo" gives 2.5 in KG, and "500 gram"
                // gives 0.5 in KG.
                q = (q ?? 1m) * n;
            }
            else if (KgWords.Contains(t)) unit = "KG";
            else if (GramWords.Contains(t)) { unit = "KG"; q = (q ?? 1m) / 1000m; }
        }
        // False without a number, as with "kilo" alone, even though unit may already be "KG". A
        // lone "gram" still yields 0.001.
        if (q is null or <= 0m) return false;
        quantity = q.Value;
        return true;
    }

    // ── helpers ───────────────────────────────────────────────────────────────

    internal static bool IsNoteWord(string t)
        => t.Length >= 5 && (t.EndsWith("siz", StringComparison.Ordinal) || t.EndsWith("suz", StringComparison.Ordinal));

    /// <summary>
    /// A null count with a true result means "all of them". The builder then merges that split's
    /// notes into the segment's own notes.
    /// </summary>
    private static bool TrySplit(string t, out decimal? count)
    {
        count = null;
        if (t is "hepsi" or "hepsini") return true;
        if (SplitWords.TryGetValue(t, out var n)) { count = n; return true; }

        // Digit + stem: "2si", "3su", "1i".
        var digits = new string(t.TakeWhile(char.IsDigit).ToArray());
        // Needs at least one digit and some stem after it. "2si" gives 2, while a bare "2" is left
        // to TryNumber.
        if (digits.Length > 0 && digits.Length < t.Length)
        {
            var stem = t[digits.Length..];
            if (stem is "si" or "i" or "u" or "su" or "ni" or "sini")
            {
                count = decimal.Parse(digits, CultureInfo.InvariantCulture);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Accepts only a listed number word or a positive number of at most six digit-or-dot
    /// characters.
    /// </summary>
    private static bool TryNumber(string t, out decimal value)
    {
        if (NumberWords.TryGetValue(t, out value)) return true;

        // Digits with a stray 'x' ("x2", "2x") or a "li" suffix ("2li").
        var core = t.TrimStart('x');
        // "x2" and "2x" both reduce to "2".
        if (core.EndsWith('x')) core = core[..^1];
        // "2li" reduces to "2". The digit check keeps a word that merely ends in "li" from being
        // stripped.
        if (core.EndsWith("li", StringComparison.Ordinal) && core.Length > 2 && char.IsDigit(core[0]))
            core = core[..^2];
        // "1.5" parses as 1.5 under the invariant culture. "0" is rejected by the positive check,
        // and "1.2.3" fails TryParse.
        if (core.Length is > 0 and <= 6 && core.All(ch => char.IsDigit(ch) || ch == '.')
            && decimal.TryParse(core, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)
            && value > 0m)
            return true;

        value = 0;
        return false;
    }

    private static ParsedFlags ParseFlags(string norm, string[] tokens)
    {
        bool Has(params string[] phrases)
        {
            // Padding with spaces means a phrase matches only on space-delimited word boundaries,
            // including at the very start or end.
            var padded = $" {norm} ";
            return phrases.Any(p => padded.Contains($" {p} ", StringComparison.Ordinal));
        }

        var reorder = Has(
            "aynisi", "aynisindan", "ayni siparis", "her zamanki", "her zamankinden", "her zamankini",
            "gecen sefer", "gecen siparis", "gecen siparisin", "gecenki", "son siparis", "son siparisim");

        var useSavedAddress = Has(
            "adresi biliyorsun", "adresi biliyorsunuz", "adresim kayitli", "kayitli adres", "kayitli adrese",
            "ayni adres", "ayni adrese", "oraya gonder", "oraya gonderin", "eve gonder", "her zamanki adres");

        var pickup = Has(
            "gelip alacagim", "gelip alacagiz", "gel al", "gelal", "gelip alirim", "kendim alirim",
            "geliyorum", "gelecegim", "almaya gelecegim", "paket alacagim", "hazir olsun", "hazirlayin");

        // "iptal" and "vazgectim" also act as remove words in Parse, so one utterance can both tag
        // a segment as a removal and set this flag.
        var cancel = Has("siparisi iptal", "siparisimi iptal", "iptal edin", "iptal et", "vazgectim");

        // "N dakika" / "1 saat" / "yarim saat". The time-vague flag only arms
        // when there is NO minute count, and only with pickup/arrival vocabulary.
        int? minutes = null;
        // Looks at each adjacent token pair and stops at the first match.
        for (var i = 0; i + 1 < tokens.Length; i++)
        {
            var t = tokens[i + 1];
            if (t is "dakika" or "dk" or "dakikaya" or "dakikada" or "dakikadan")
            {
                // Only digit counts from 1 to 240 are accepted, so "on dakika" sets no minutes
                // because "on" is not an integer string.
                if (int.TryParse(tokens[i], out var n) && n > 0 && n <= 240)
                {
                    minutes = n;
                    break;
                }
            }
            // "yarim saat" gives 30 minutes.
            if (tokens[i] == "yarim" && t is "saat" or "saate" or "saatte")
            {
                minutes = 30;
                break;
            }
            // Only one hour is recognized, so "iki saat" leaves minutes null.
            if ((tokens[i] == "bir" || tokens[i] == "1") && t is "saat" or "saate" or "saatte")
            {
                minutes = 60;
                break;
            }
        }

        // Marked vague only when no minute count was found and pickup wording is present.
        var pickupTimeVague = false;
        if (minutes is null)
            pickupTimeVague = Has("birazdan", "simdi", "hemen", "az sonra", "yoldayim") && pickup;

        // "geliyorum" and "gelecegim" already set pickup, so the minutes clause only adds
        // "gelirim": "10 dakikaya gelirim" counts as pickup.
        return new ParsedFlags(reorder, useSavedAddress, pickup || minutes is not null && Has("gelirim", "gelecegim", "geliyorum"), minutes, pickupTimeVague, cancel);
    }

    // ── accumulator ───────────────────────────────────────────────────────────

    private sealed class SegmentBuilder
    {
        /// <summary>
        /// Name words, hint words, notes, and closed splits of the segment being built.
        /// </summary>
        private readonly List<string> _words = [];
        private readonly List<string> _hints = [];
        private readonly List<string> _notes = [];
        private readonly List<ParsedSplit> _splits = [];

        /// <summary>
        /// Stays 1 when no number is given. QuantityGiven tells the two cases apart and decides
        /// whether a later number replaces or multiplies it.
        /// </summary>
        public decimal Quantity = 1m;
        public bool QuantityGiven;
        public string? Unit;

        // open split
        private decimal? _splitCount;
        /// <summary>
        /// A non-null list marks an open split. While it is open, AddWord and AddNote send
        /// everything into it: "pilav ikisi aci" gives a split of 2 with the note "aci".
        /// </summary>
        private List<string>? _splitNotes;
        private bool _splitAll;
        public bool InHint;

        public bool HasProduct => _words.Count > 0;

        public void AddWord(string w)
        {
            if (_splitNotes is not null) { _splitNotes.Add(w); return; }
            (InHint ? _hints : _words).Add(w);
        }

        public void AddNote(string n)
        {
            if (_splitNotes is not null) { _splitNotes.Add(n); return; }
            _notes.Add(n);
        }

        public void StartSplit(decimal? count)
        {
            // Starting a new split closes the previous one, so "ikisi aci biri tatli" yields two
            // separate splits.
            CloseSplit();
            _splitCount = count;
            _splitAll = count is null;
            _splitNotes = [];
        }

        private void CloseSplit()
        {
            if (_splitNotes is null) return;
            // A split with no notes is discarded.
            if (_splitNotes.Count > 0)
            {
                // Notes under "hepsi" apply to the whole segment, so they fold into the segment's
                // notes.
                if (_splitAll) _notes.AddRange(_splitNotes);
                else _splits.Add(new ParsedSplit(_splitCount, _splitNotes.ToList()));
            }
            _splitNotes = null;
        }

        public ParsedSegment? Build(OrderTextAction? forced)
        {
            // Closes any open split so its notes are kept.
            CloseSplit();
            // Null when no name or hint words were read, even if notes or a quantity were.
            if (_words.Count == 0 && _hints.Count == 0) return null;

            // A hint-only segment uses its hints as the name.
            var vocab = _words.Count > 0 ? _words : _hints;
            // For a hint-only segment the hints become the name, and the hint list is empty.
            var hints = _words.Count > 0 ? _hints : new List<string>();
            return new ParsedSegment(
                forced.GetValueOrDefault(),
                Quantity,
                QuantityGiven,
                Unit,
                vocab.ToList(),
                hints.ToList(),
                _notes.ToList(),
                _splits.ToList());
        }
    }
}
