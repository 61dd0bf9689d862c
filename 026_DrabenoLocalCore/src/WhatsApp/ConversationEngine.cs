/*
 * Runs the WhatsApp ordering bot for one branch: each inbound message is recorded once, then read
 * against a persistent cart draft and a saved pending question, and answered with either the next
 * question or an order summary. HandleInboundAsync does this inside one serializable transaction.
 * ProcessTextAsync, HandleAnswerAsync and AdvanceAsync update an in-memory Turn, and PersistAsync
 * writes that Turn back and turns it into a single outbound reply. The pending question is stored
 * as JSON on the conversation row, so the next message can be read as its answer. Only after that
 * transaction commits does a confirmed draft go to SubmitAsync. SubmitAsync re-prices and claims
 * the draft, passes it to the online marketplace ingest, and records the outcome in a final
 * transaction.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Cari;
using Drabeno.LocalCore.Customers;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.Online;
using Drabeno.LocalCore.Ordering;
using Drabeno.Sync.Contracts;

namespace Drabeno.LocalCore.WhatsApp;

/// <summary>
/// WhatsApp müşteri hattı. Botun kurduğu sepet kalıcı bir taslaktır; onaylanınca
/// teslim gerçek bir online siparişe dönüşür ve onun üzerinden işlenir.
///
/// Gelen mesaj akışı (<see cref="HandleInboundAsync"/>): yinelenen mesaj (WaMessageId) kapısı →
/// konuşma/taslak → anlama (OrderTextInterpreter) → sepet birleştirme → sıradaki eksik alan
/// sorusu → özet → onay. Onay anında taslak yeniden fiyatlanır (CartQuote): hash değiştiyse
/// özet yeniden gönderilir.
/// </summary>
public sealed partial class ConversationEngine
{
    /// <summary>
    /// Connections are created per call and not held. HandleInboundAsync and SubmitAsync each open
    /// their own, so no database transaction spans both the conversation turn and the order ingest.
    /// </summary>
    private readonly IDbConnectionFactory factory;
    private readonly SqlDialect dialect;
    private readonly TimeProvider clock;
    private readonly WhatsAppStore store;
    private readonly CartQuoteService quotes;
    private readonly OnlineMarketplaceService online;
    private readonly ILogger<ConversationEngine> log;

    public ConversationEngine(
        IDbConnectionFactory factory,
        SqlDialect dialect,
        TimeProvider clock,
        WhatsAppStore store,
        CartQuoteService quotes,
        OnlineMarketplaceService online,
        ILogger<ConversationEngine> log)
    {
        this.factory = factory;
        this.dialect = dialect;
        this.clock = clock;
        this.store = store;
        this.quotes = quotes;
        this.online = online;
        this.log = log;
    }

    /// <summary>
    /// Turkish formatting for amounts and quantities in customer texts, with a comma as the decimal
    /// separator and a dot for thousands. For example, 123456 minor units prints as 1.234,56 TL.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Web defaults give camelCase, case-insensitive JSON. It is used both for the pending question
    /// saved on the conversation row and for the order payload handed to ingest.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// These are matched whole-token against normalized text, so the entries are written without
    /// Turkish letters. "1" doubles as the first numbered option in yes/no prompts such as the
    /// stale question and the order summary.
    /// </summary>
    private static readonly HashSet<string> Yes = new(StringComparer.Ordinal)
    { "1", "evet", "e", "tamam", "olur", "onay", "onayla", "onayliyorum", "dogru",
      "aynen", "ok", "okey", "tamamdir", "evt" };

    /// <summary>
    /// Counterpart of Yes. "2" lines up with the second numbered option in the stale-message,
    /// saved-address and summary prompts.
    /// </summary>
    private static readonly HashSet<string> No = new(StringComparer.Ordinal)
    { "2", "hayir", "h", "yok", "degistir", "degil", "yanlis", "farkli", "baska" };

    /// <summary>
    /// Normalized phrases that hand the chat to staff. ProcessTextAsync matches them on word
    /// boundaries, so a phrase must appear as whole words; for example, "canli destek" matches
    /// inside "canli destek istiyorum".
    /// </summary>
    private static readonly string[] StaffPhrases =
    [
        "personel", "yetkili", "canli destek", "insan", "temsilci", "operator", "biriyle gorus"
    ];

    /// <summary>Tek mesajdan işlenecek azami metin uzunluğu.</summary>
    public const int MaxTextLength = 1000;

    /// <summary>
    /// Shared by the no-saved-address case and by a "different address" answer, so both lead to the
    /// same ADDRESS_TEXT question.
    /// </summary>
    private const string AskAddressText = "Teslimat adresinizi yazar mısınız? (mahalle, sokak, bina ve daire no)";

    /// <summary>
    /// Handles one inbound message and returns what the bot said. The third result flag is true
    /// when the bot stays silent: a duplicate, a staff-sent message, or the bot being off or
    /// paused. Replies holds the texts that were also queued as outbound messages. A confirmed
    /// order is submitted only after the main transaction has committed.
    /// </summary>
    public async Task<InboundResult> HandleInboundAsync(AuthenticatedScope scope, InboundMessage msg, CancellationToken ct)
    {
        var now = clock.GetUtcNow();
        // Text longer than MaxTextLength is cut to its first 1000 characters, so a 1500-character
        // message keeps characters 0 to 999. Null text stays null and is answered below as an
        // unprocessable message.
        var text = msg.Text?.Length > MaxTextLength ? msg.Text[..MaxTextLength] : msg.Text;
        var phone = PhoneNormalization.Normalize(msg.Phone);

        Turn turn;
        using (var conn = factory.Create())
        {
            conn.Open();
            // Serializable isolation makes the read-modify-write of the conversation, pending
            // question and draft behave as if messages for a chat were handled one at a time. Any
            // exception rolls the whole turn back and is rethrown.
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                var conv = await store.GetOrCreateConversationAsync(
                    conn, tx, scope.TenantId, scope.BranchId, msg.ChatKey, phone, msg.DisplayName, now, ct);

                // Messages typed on the business phone itself (FromMe) are stored as STAFF_PHONE
                // and never reach the bot logic.
                var direction = msg.FromMe ? "STAFF_PHONE" : "CUSTOMER";
                // Recording the message is the duplicate gate. A false result is reported as a
                // silent duplicate: the method commits and returns without touching the draft or
                // producing replies.
                var inserted = await store.InsertInboundAsync(
                    conn, tx, conv, msg.WaMessageId, direction, msg.Kind, text, now, ct);
                if (!inserted)
                {
                    tx.Commit();
                    return new InboundResult(conv.Id, Duplicate: true, true, [], null, null);
                }

                var settings = await store.GetSettingsAsync(conn, tx, scope.TenantId, scope.BranchId, ct);

                if (msg.FromMe)
                {
                    // İşletmeci konuşunca bot bekler; yarım kalan adım sıfırlanır.
                    conv.BotPausedUntil = now.AddMinutes(Math.Max(1, settings.StaffPauseMinutes)).ToString("O");
                    // Clearing the pending question and resetting the confirmation means the
                    // customer's next message after the pause is not read as an answer to an old
                    // bot prompt.
                    conv.PausedByUserId = null;
                    conv.PendingJson = null;
                    await store.UpdateConversationAsync(conn, tx, conv, now, ct);
                    await store.ResetConfirmationAsync(conn, tx, conv.Id, now, ct);
                    tx.Commit();
                    return new InboundResult(conv.Id, false, true, [], null, null);
                }

                // Set before the silence checks, so the last customer contact is saved even when
                // the bot does not answer.
                conv.LastInboundAt = now.ToString("O");

                // When the bot is switched off or paused by staff, only the conversation row is
                // saved. No draft is loaded and no reply is queued.
                if (!settings.BotEnabled || IsPaused(conv, now))
                {
                    await store.UpdateConversationAsync(conn, tx, conv, now, ct);
                    tx.Commit();
                    return new InboundResult(conv.Id, false, true, [], null, null);
                }

                // Bot çalışıyor ama sipariş alamıyor (mola ya da online hattı kapalı):
                // müşteriye bildirilir.
                if (settings.IsOrderingPaused(now) || await ChannelDisabledAsync(conn, tx, scope, ct))
                {
                    // No draft is loaded or created on this path, so a cart in progress is left
                    // untouched while ordering is closed.
                    await store.UpdateConversationAsync(conn, tx, conv, now, ct);
                    const string closedText = "Şu an WhatsApp üzerinden sipariş alamıyoruz. " +
                        "Lütfen daha sonra tekrar deneyin ya da restoranı arayın.";
                    await store.EnqueueOutboundAsync(
                        conn, tx, scope.TenantId, conv.Id, "BOT", closedText, null, now, ct);
                    tx.Commit();
                    return new InboundResult(conv.Id, false, false, [closedText], null, null);
                }

                // An active draft whose last update is older than the TTL is closed as EXPIRED
                // together with its pending question, and a fresh empty draft is started. The
                // customer gets no separate notice of the expiry.
                var draft = await store.GetActiveDraftAsync(conn, tx, conv.Id, ct);
                if (draft is not null && IsExpired(draft, settings, now))
                {
                    draft.Status = "EXPIRED";
                    await store.SaveDraftAsync(conn, tx, draft, now, ct);
                    conv.PendingJson = null;
                    draft = null;
                }
                draft ??= await store.CreateDraftAsync(conn, tx, conv, now, ct);

                // Turn carries all per-message state. The pending question is rebuilt from the
                // JSON that the previous turn saved on the conversation.
                turn = new Turn
                {
                    Conversation = conv,
                    Draft = draft,
                    Settings = settings,
                    Scope = scope,
                    Pending = string.IsNullOrWhiteSpace(conv.PendingJson)
                        ? null
                        : JsonSerializer.Deserialize<Pending>(conv.PendingJson, Json),
                };

                // Non-text or blank messages get a fixed reply. The pending question is kept as
                // loaded, so the customer can still answer it in text afterwards.
                if (msg.Kind != "text" || string.IsNullOrWhiteSpace(text))
                {
                    turn.Replies.Add(msg.Kind is "voice" or "audio"
                        ? "Sesli mesajları şu an işleyemiyoruz. Siparişinizi yazarak iletir misiniz?"
                        : "Bu mesaj türünü işleyemiyoruz. Siparişinizi yazarak iletir misiniz?");
                }
                else if (msg.SentAt is { } sentAt &&
                    now - sentAt > TimeSpan.FromMinutes(Math.Max(1, settings.StaleMessageMinutes)))
                {
                    // Geç işlenen mesaj: siparişin hâlâ geçerli olup olmadığı sorulur.
                    Ask(turn, new Pending { Type = "STALE", StaleText = text },
                        "Mesajınıza geç dönüyoruz, özür dileriz. Bu sipariş hâlâ geçerli mi?\n1) Evet, devam\n2) Hayır");
                }
                else
                {
                    await ProcessTextAsync(conn, tx, turn, text, now, ct);
                }

                // Persisting inside the same transaction makes the draft, the next pending
                // question and the outbound reply commit together or not at all.
                await PersistAsync(conn, tx, turn, now, ct);
                tx.Commit();
            }
            catch
            {
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }

        // Submission runs after commit on new connections, so an ingest failure cannot roll back
        // the recorded turn. Submit is set only by a yes to the CONFIRM question.
        string? submittedOrderId = null;
        if (turn.Submit)
            submittedOrderId = await SubmitAsync(turn, now, ct);

        // Replies holds the single joined message built by PersistAsync. When a submission ran,
        // SubmitAsync's reply is added after it.
        return new InboundResult(
            turn.Conversation.Id,
            Duplicate: false,
            BotSilent: false,
            Replies: turn.Replies,
            DraftId: turn.Draft.Id,
            OnlineOrderId: submittedOrderId);
    }

    /// <summary>Online hattı kapatılmışsa true; bağlantı kaydı yoksa hat devrede sayılır.</summary>
    private static async Task<bool> ChannelDisabledAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, CancellationToken ct)
    {
        // A missing row gives null and counts as enabled; only an explicit 0 disables the channel.
        // So null gives false, 1 gives false and 0 gives true.
        var enabled = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            "SELECT is_enabled FROM online_marketplace_connections WHERE tenant_id=@TenantId AND branch_id=@BranchId AND provider_code=@Code AND deleted_at IS NULL",
            new { scope.TenantId, scope.BranchId, Code = "whatsapp" }, tx, cancellationToken: ct));
        return enabled == 0;
    }

    /// <summary>
    /// A missing or unparsable pause time counts as not paused. Times without an offset are read as
    /// UTC.
    /// </summary>
    private static bool IsPaused(WhatsAppConversationRow c, DateTimeOffset now)
        => DateTimeOffset.TryParse(c.BotPausedUntil, CultureInfo.InvariantCulture,
               DateTimeStyles.AssumeUniversal, out var until) && until > now;

    /// <summary>
    /// The TTL has a floor of five minutes, so DraftTtlMinutes 2 still keeps a draft for 5 minutes
    /// after its last update. An unparsable UpdatedAt never expires the draft.
    /// </summary>
    private static bool IsExpired(WhatsAppDraftRow d, WhatsAppSettings s, DateTimeOffset now)
        => DateTimeOffset.TryParse(d.UpdatedAt, CultureInfo.InvariantCulture,
               DateTimeStyles.AssumeUniversal, out var updated) &&
           now - updated > TimeSpan.FromMinutes(Math.Max(5, s.DraftTtlMinutes));

    /// <summary>
    /// Writes the turn back. The pending question is serialized, and a null clears it. The
    /// conversation and draft are then saved, and all notices and replies become one outbound
    /// message.
    /// </summary>
    private async Task PersistAsync(
        IDbConnection conn, IDbTransaction tx, Turn turn, DateTimeOffset now, CancellationToken ct)
    {
        turn.Conversation.PendingJson = turn.Pending is null ? null : JsonSerializer.Serialize(turn.Pending, Json);
        await store.UpdateConversationAsync(conn, tx, turn.Conversation, now, ct);
        await store.SaveDraftAsync(conn, tx, turn.Draft, now, ct);

        // Notices come first, then replies, with blanks dropped, joined by a blank line. For
        // example, a removal notice plus a payment question becomes one message. Replies is
        // replaced by that body so the caller returns exactly what was queued; with nothing to
        // say, nothing is queued.
        var replies = turn.Notices.Concat(turn.Replies).Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
        turn.Replies.Clear();
        if (replies.Count > 0)
        {
            var body = string.Join("\n\n", replies);
            turn.Replies.Add(body);
            await store.EnqueueOutboundAsync(
                conn, tx, turn.Scope.TenantId, turn.Conversation.Id, "BOT", body, null, now, ct);
        }
    }

    /// <summary>
    /// Reads free text in priority order: staff request, cancel, cart display, answer to the
    /// pending question, then product parsing. Each early branch returns before the catalog is
    /// loaded.
    /// </summary>
    private async Task ProcessTextAsync(
        IDbConnection conn, IDbTransaction tx, Turn turn, string text, DateTimeOffset now, CancellationToken ct)
    {
        var norm = TurkishText.Normalize(text);
        // Kelime sınırlı arama için.
        var padded = " " + norm + " ";
        // Padding with spaces lets the first and last words match. A message of just "yetkili"
        // becomes " yetkili " and matches, while a longer word such as "yetkililer" does not.
        if (StaffPhrases.Any(p => padded.Contains(" " + p + " ", StringComparison.Ordinal)))
        {
            // A staff handoff flags the conversation and pauses the bot the same way a staff
            // message would. The draft is kept as it is.
            turn.Conversation.NeedsStaff = 1;
            turn.Conversation.BotPausedUntil = now.AddMinutes(Math.Max(1, turn.Settings.StaffPauseMinutes)).ToString("O");
            turn.Pending = null;
            turn.Replies.Add("Sizi bir yetkilimize aktarıyorum, kısa süre içinde buradan dönüş yapılacak.");
            return;
        }

        // Cancellation matches only when the whole normalized message is one of these phrases.
        // Longer texts that mention "iptal" fall through to the interpreter.
        if (norm is "iptal" or "iptal et" or "iptal edin" or "vazgec" or "vazgectim"
            or "siparisi iptal et" or "siparisimi iptal et" or "siparisi iptal edin"
            or "siparisimi iptal edin" or "sepeti iptal et" or "hepsini iptal et")
        {
            turn.Draft.Status = "CANCELLED";
            turn.Pending = null;
            turn.Replies.Add("Sepetiniz iptal edildi. Yeni sipariş için ürünleri yazmanız yeterli.");
            return;
        }

        // Asking for the cart drops any pending question and reruns AdvanceAsync, which shows
        // either the summary or the next missing question.
        if (norm is "sepet" or "ozet" or "sepetim")
        {
            turn.Pending = null;
            await AdvanceAsync(conn, tx, turn, now, ct);
            return;
        }

        // previous is kept even when HandleAnswerAsync does not accept the text, so the
        // unclear-answer check and Carry below can still use it.
        var previous = turn.Pending;
        if (previous is not null && await HandleAnswerAsync(conn, tx, turn, previous, text, norm, now, ct))
            return;

        // The matchable catalog is loaded per message, inside the turn's transaction.
        var matchables = await OrderingCatalog.LoadMatchablesAsync(
            conn, tx, turn.Scope.TenantId, turn.Scope.BranchId, ct);
        var matcher = new ProductMatcher(matchables);
        var interpretation = OrderTextInterpreter.Interpret(text, matcher);
        turn.Flags = interpretation.Flags;

        // Bir soruya cevap beklenirken hiçbir ürünle eşleşmeyen ve niyet taşımayan metin
        // cevap sayılır: soru aynen tekrar sorulur.
        if (previous is not null && previous.Prompt is not null && previous.Type != "CONFIRM" &&
            interpretation.Lines.All(l => l.Status == ProductMatchStatus.NotFound) && !HasIntent(interpretation.Flags))
        {
            turn.Pending = previous;
            turn.Replies.Add("Anlayamadım, lütfen seçeneklerden birinin numarasını yazın.\n\n" + previous.Prompt);
            return;
        }

        // Carry runs before turn.Pending is reset, so lines from an unanswered product question
        // are not lost when the customer types something else.
        var carried = Carry(turn, previous);
        turn.Pending = null;

        // The welcome is sent only when nothing was parsed, no intent was found and the cart is
        // empty. With items already in the cart, the flow continues to AdvanceAsync.
        if (interpretation.Lines.Count == 0 && !HasIntent(interpretation.Flags) && turn.Draft.Lines.Count == 0)
        {
            turn.Pending = null;
            turn.Replies.Add(Welcome(turn.Settings));
            return;
        }

        // ApplyInterpretation edits the draft lines and may set a QUEUE of unresolved lines.
        // ApplyFlags then applies pickup wishes to the draft.
        ApplyInterpretation(turn, interpretation);
        ApplyFlags(turn, interpretation.Flags);

        // Önceki sorudan taşınan satırlar yeni muğlak satırların önüne eklenir.
        var queue = carried.Concat(turn.Pending?.Queue ?? []).ToList();
        // For example, carried [A] and new unresolved [B, C] give the queue [A, B, C], which
        // AdvanceAsync asks about one line at a time.
        turn.Pending = queue.Count > 0 ? new Pending { Type = "QUEUE", Queue = queue } : null;

        await AdvanceAsync(conn, tx, turn, now, ct);
    }

    /// <summary>
    /// Returns unresolved lines from the previous question so they can be queued again. An
    /// unanswered CHOOSE_PRODUCT puts its line back ahead of its queue. An unanswered WEIGHT adds
    /// the product with quantity 1000 and WeightGiven false, and the next quote judges that line
    /// again. Other question types carry nothing; their draft fields stay unset, so AdvanceAsync
    /// asks again.
    /// </summary>
    private static List<PendingLine> Carry(Turn turn, Pending? previous)
    {
        if (previous is null)
            return new List<PendingLine>();

        switch (previous.Type)
        {
            case "CHOOSE_PRODUCT":
                return (previous.Line is null
                    ? new List<PendingLine>()
                    : new List<PendingLine> { previous.Line })
                    .Concat(previous.Queue).ToList();

            case "QUEUE":
                return previous.Queue.ToList();

            // A WEIGHT state without a ProductId falls through to the empty list.
            case "WEIGHT" when previous.Line?.ProductId is { } productId:
                turn.Draft.Lines = turn.Draft.Lines.Concat(new[]
                {
                    new DraftLine(productId, previous.Line.ProductName ?? previous.Line.Phrase,
                        1000L, false, previous.Line.Notes),
                }).ToList();
                return previous.Queue.ToList();
        }

        return new List<PendingLine>();
    }

    /// <summary>
    /// A blank WelcomeText falls back to the built-in greeting with order examples.
    /// </summary>
    private static string Welcome(WhatsAppSettings s)
        => string.IsNullOrWhiteSpace(s.WelcomeText)
            ? "Merhaba! Siparişinizi buraya yazabilirsiniz. Örnek: \"2 adana 1 ayran\" ya da \"4 lahmacun ikisi soğansız\".\nYetkiliyle görüşmek için \"yetkili\" yazın."
            : s.WelcomeText;

    // --- Anlama sonucunu taslağa / sıraya uygula ---------------------------

    private static void ApplyInterpretation(Turn turn, OrderTextInterpretation r)
    {
        // lines is the draft's own list, so removals and additions act on it directly. Removals
        // delete every line with the matched product. Matched products are appended as new lines
        // even when the same product is already in the cart.
        var lines = turn.Draft.Lines;
        var ambiguous = new List<PendingLine>();

        foreach (var l in r.Lines)
        {
            // A removal that matched no product is only reported; it is never queued as a
            // question.
            if (l.Action == OrderTextAction.Remove)
            {
                if (l.Status == ProductMatchStatus.Matched)
                {
                    var removed = lines.RemoveAll(x => x.ProductId == l.Product.ProductId);
                    turn.Notices.Add(removed > 0
                        ? $"{l.Product.Name} sepetten çıkarıldı."
                        : $"Sepetinizde {l.Product.Name} yok.");
                }
                else
                {
                    turn.Notices.Add($"\"{l.Phrase}\" sepetinizde bulunamadı.");
                }
                continue;
            }

            if (l.Status == ProductMatchStatus.Matched)
            {
                lines.Add(new DraftLine(l.Product.ProductId, l.Product.Name, l.Quantity, l.WeightGiven, l.Notes.ToList()));
                continue;
            }

            // Both ambiguous and not-found lines are queued. A line with no candidates is later
            // reported by AdvanceAsync as not on the menu, without a question.
            ambiguous.Add(new PendingLine
            {
                Phrase = l.Phrase,
                Quantity = l.Quantity,
                WeightGiven = l.WeightGiven,
                Notes = l.Notes.ToList(),
                Candidates = l.Candidates.Select(c => new Option(c.ProductId, c.Name)).ToList(),
            });
        }

        // Interpreter warnings become notices, which PersistAsync places before the reply text.
        foreach (var warning in r.Warnings)
            turn.Notices.Add(warning);

        turn.Draft.Lines = lines;

        // This overwrites turn.Pending; ProcessTextAsync has already taken the previous queue
        // through Carry.
        if (ambiguous.Count > 0)
            turn.Pending = new Pending { Type = "QUEUE", Queue = ambiguous };
    }

    private static void ApplyFlags(Turn turn, ParsedFlags f)
    {
        // A pickup wish applies only when pickup is allowed and no fulfillment was chosen yet.
        // Otherwise the flag is ignored and AdvanceAsync decides.
        if (f.Pickup && turn.Settings.AllowPickup && turn.Draft.Fulfillment is null)
        {
            turn.Draft.Fulfillment = "PICKUP";
            turn.Draft.PickupMinutes = f.PickupInMinutes is { } m ? m : null;
        }
        // A parsed pickup time updates PickupMinutes whenever the draft is already PICKUP, so a
        // later message can change 15 minutes to 20.
        if (f.PickupInMinutes is { } minutes && turn.Draft.Fulfillment == "PICKUP")
            turn.Draft.PickupMinutes = minutes;
    }

    // --- Cevap bekleniyorken gelen kısa yanıt ------------------------------

    /// <summary>True ise mesaj cevap olarak işlendi (soru tekrar sorulacak ya da akış ilerleyecek).</summary>
    private async Task<bool> HandleAnswerAsync(
        IDbConnection conn, IDbTransaction tx, Turn turn, Pending p, string text, string norm,
        DateTimeOffset now, CancellationToken ct)
    {
        var draft = turn.Draft;

        switch (p.Type)
        {
            case "STALE":
                // Pending is cleared first, so replaying the stored text cannot reopen the STALE
                // question.
                turn.Pending = null;
                if (IsYes(norm))
                {
                    // The parked message is replayed as if it had just arrived, so it can still
                    // hit the staff, cancel and product paths.
                    await ProcessTextAsync(conn, tx, turn, p.StaleText ?? string.Empty, now, ct);
                    return true;
                }
                if (IsNo(norm))
                {
                    turn.Replies.Add("Tamam. Yeni siparişinizi yazabilirsiniz.");
                    return true;
                }
                // Returning false leaves the STALE question as previous in ProcessTextAsync, where
                // an unrecognized reply is either asked again or read as new order text.
                return false;

            case "CHOOSE_PRODUCT":
                var picked = Choice(norm, p.Options);
                if (picked is null)
                    return false;
                var option = p.Options[picked.Value];
                // The last option, keyed "-", means none of these. The line is dropped and the
                // remaining queue continues.
                if (option.Key != "-")
                    draft.Lines = draft.Lines.Concat(new[]
                    {
                        new DraftLine(option.Key, option.Label, p.Line!.Quantity, p.Line.WeightGiven, p.Line.Notes),
                    }).ToList();
                turn.Pending = p.Queue.Count > 0 ? new Pending { Type = "QUEUE", Queue = p.Queue } : null;
                await AdvanceAsync(conn, tx, turn, now, ct);
                return true;

            case "WEIGHT":
                if (!OrderTextParser.TryParseAmount(text, out var amount, out var unit))
                    return false;
                var pl = p.Line!;
                // Amounts are stored in thousandths, so 0.5 becomes 500 and 0.75 becomes 750,
                // rounding midpoints away from zero. The line counts as weight-given when the unit
                // is KG or the amount is under 20; a bare 2 therefore gives 2000 with WeightGiven
                // true.
                var qty = (long)Math.Round(amount * 1000m, MidpointRounding.AwayFromZero);
                draft.Lines = draft.Lines.Concat(new[]
                {
                    new DraftLine(pl.ProductId!, pl.ProductName ?? pl.Phrase, qty, unit == "KG" || amount < 20, pl.Notes),
                }).ToList();
                turn.Pending = p.Queue.Count > 0 ? new Pending { Type = "QUEUE", Queue = p.Queue } : null;
                await AdvanceAsync(conn, tx, turn, now, ct);
                return true;

            case "FULFILLMENT":
                // Delivery keywords are tested first, on substrings of the normalized text. A text
                // hitting both lists, such as "paket gelsin" (which contains "gel"), picks
                // DELIVERY.
                if (norm is "1" || norm.Contains("paket", StringComparison.Ordinal) ||
                    norm.Contains("eve", StringComparison.Ordinal) || norm.Contains("teslim", StringComparison.Ordinal) ||
                    norm.Contains("adrese", StringComparison.Ordinal))
                    draft.Fulfillment = "DELIVERY";
                else if (norm is "2" || norm.Contains("gel", StringComparison.Ordinal) ||
                         norm.Contains("alacag", StringComparison.Ordinal) || norm.Contains("gelip", StringComparison.Ordinal))
                    draft.Fulfillment = "PICKUP";
                else
                    return false;
                turn.Pending = null;
                await AdvanceAsync(conn, tx, turn, now, ct);
                return true;

            case "ZONE":
                var zoneChoice = Choice(norm, p.Options);
                if (zoneChoice is null)
                    return false;
                // The option key is the zone id read from restaurant_delivery_zones in
                // AdvanceAsync.
                draft.DeliveryZoneId = p.Options[zoneChoice.Value].Key;
                turn.Pending = null;
                await AdvanceAsync(conn, tx, turn, now, ct);
                return true;

            case "ADDRESS_CONFIRM":
                if (IsYes(norm))
                {
                    // A yes takes the offered saved address as the confirmed delivery address.
                    draft.AddressText = p.Address;
                    draft.AddressConfirmed = 1;
                }
                else if (IsNo(norm))
                {
                    Ask(turn, new Pending { Type = "ADDRESS_TEXT" }, AskAddressText);
                    return true;
                }
                else
                {
                    return false;
                }
                turn.Pending = null;
                await AdvanceAsync(conn, tx, turn, now, ct);
                return true;

            case "ADDRESS_TEXT":
                // A short answer keeps the ADDRESS_TEXT question pending, because turn.Pending is
                // left as it was. Accepted addresses are trimmed and cut to 300 characters.
                if (text.Trim().Length < 10)
                {
                    turn.Replies.Add("Adres çok kısa görünüyor. Mahalle, sokak, bina ve daire numarasını yazar mısınız?");
                    return true;
                }
                draft.AddressText = text.Trim().Length > 300 ? text.Trim()[..300] : text.Trim();
                draft.AddressConfirmed = 1;
                turn.Pending = null;
                await AdvanceAsync(conn, tx, turn, now, ct);
                return true;

            case "PAYMENT":
                // Numbers and option names go through Choice first. The nakit and kart/kredi
                // keywords are only a fallback, and only for methods that were actually offered.
                var payChoice = Choice(norm, p.Options);
                if (payChoice is null &&
                    norm.Contains("nakit", StringComparison.Ordinal) &&
                    p.Options.Any(o => o.Key == "CASH"))
                    payChoice = p.Options.FindIndex(o => o.Key == "CASH");
                if (payChoice is null &&
                    (norm.Contains("kart", StringComparison.Ordinal) || norm.Contains("kredi", StringComparison.Ordinal)) &&
                    p.Options.Any(o => o.Key == "CARD"))
                    payChoice = p.Options.FindIndex(o => o.Key == "CARD");
                if (payChoice is null)
                    return false;
                draft.PaymentMethod = p.Options[payChoice.Value].Key;
                turn.Pending = null;
                await AdvanceAsync(conn, tx, turn, now, ct);
                return true;

            case "CONFIRM":
                // A yes produces no reply in this turn; SubmitAsync sends the outcome after the
                // turn commits.
                if (IsYes(norm))
                {
                    turn.Pending = null;
                    turn.Submit = true;
                    return true;
                }
                if (IsNo(norm))
                {
                    // A no returns the draft to BUILDING and waits for edits. The summary comes
                    // back once the next change runs AdvanceAsync.
                    draft.Status = "BUILDING";
                    turn.Pending = null;
                    turn.Replies.Add("Ne değiştirmek istersiniz? Ürün ekleyebilir (\"1 ayran ekle\"), çıkarabilir (\"ayranı çıkar\") ya da \"iptal\" yazabilirsiniz.");
                    return true;
                }
                // Any other text also reopens the draft and is then read as order text. For
                // example, "1 ayran ekle" adds to the cart and leads to a new summary.
                draft.Status = "BUILDING";
                return false;

            case "PHONE":
                // Only a normalized 10-character number is accepted. An invalid one keeps the
                // PHONE question pending and gets an error reply.
                var phone = PhoneNormalization.Normalize(text);
                if (phone is null || phone.Length != 10)
                {
                    turn.Replies.Add("Telefon numarası geçersiz görünüyor. 10 haneli numaranızı yazar mısınız? (örn. 0532 123 45 67)");
                    return true;
                }
                turn.Conversation.PhoneNormalized = phone;
                turn.Pending = null;
                await AdvanceAsync(conn, tx, turn, now, ct);
                return true;

            case "QUEUE":
                // A bare queue is not a question, so the text goes to the interpreter and Carry
                // keeps the queue.
                return false;
        }

        return false;
    }

    /// <summary>Soruyu sorar ve metnini bekleyen duruma kaydeder; anlaşılmayan cevapta
    /// aynen tekrar gösterilir.</summary>
    private static void Ask(Turn turn, Pending pending, string prompt)
    {
        pending.Prompt = prompt;
        turn.Pending = pending;
        turn.Replies.Add(prompt);
    }

    /// <summary>Evet/Hayır kısa yanıtını ayırır. Sözlük tabanlı ve kasıtlı olarak "e" gibi
    /// tek harfleri de tanıyor — müşteri "e" yazıp cevabın işlenmemesini yaşamasın.</summary>
    private static bool IsYes(string norm) => AllIn(norm, Yes);

    private static bool IsNo(string norm) => AllIn(norm, No);

    /// <summary>
    /// Filler words are dropped, then one to three tokens must all be in the set. "evet lutfen"
    /// counts as yes. "lutfen" alone leaves zero tokens and is neither. "evet ama ayran ekle" is
    /// not yes.
    /// </summary>
    private static bool AllIn(string norm, HashSet<string> words)
    {
        var tokens = TurkishText.Tokens(norm).Where(t => t is not ("lutfen" or "tesekkurler" or "sagol" or "abi" or "hocam")).ToArray();
        return tokens.Length is > 0 and <= 3 && tokens.All(words.Contains);
    }

    /// <summary>Sayı, sıra sözcüğü ya da seçenek adıyla seçim.</summary>
    private static int? Choice(string norm, IReadOnlyList<Option> options)
    {
        var tokens = TurkishText.Tokens(norm);
        // A single numeric token within range selects by position, ignoring a trailing ")", "." or
        // "-". So "2)" gives index 1, while "7" with six options falls through to the other
        // checks.
        if (tokens.Length == 1 && int.TryParse(tokens[0].TrimEnd(')', '.', '-'), out var number) &&
            number >= 1 && number <= options.Count)
            return number - 1;

        // An ordinal word is only recognized when it is the whole normalized text.
        var ordinal = norm switch
        {
            "birinci" or "ilk" or "ilki" => 1,
            "ikinci" or "ikincisi" => 2,
            "ucuncu" => 3,
            "dorduncu" => 4,
            "besinci" => 5,
            _ => 0,
        };
        if (ordinal is >= 1 && ordinal <= options.Count)
            return ordinal - 1;

        // Name matching needs exactly one hit: an exact label, or, for input of three or more
        // characters, a label containing it. Two hits or none return null, so the question is
        // repeated.
        var byName = options
            .Select((o, i) => (i, name: TurkishText.Normalize(o.Label)))
            .Where(x => x.name == norm || (norm.Length >= 3 && x.name.Contains(norm, StringComparison.Ordinal)))
            .ToList();
        return byName.Count == 1 ? byName[0].i : null;
    }

    // --- Sıradaki adım -----------------------------------------------------

    /// <summary>Sepet ve taslak durumuna göre: bekleyen ürün soruları → teslim türü →
    /// bölge → telefon → adres → ödeme → fiyat/özet/onay. Her çağrı tek soru ya da nihai özet üretir.</summary>
    private async Task AdvanceAsync(IDbConnection conn, IDbTransaction tx, Turn turn, DateTimeOffset now, CancellationToken ct)
    {
        var draft = turn.Draft;
        var settings = turn.Settings;
        var pending = turn.Pending;

        // Unresolved product lines come first, one per call. The rest of the queue rides along
        // inside the CHOOSE_PRODUCT state.
        if (pending is { Type: "QUEUE" } && pending.Queue.Count > 0)
        {
            var line = pending.Queue[0];
            var rest = pending.Queue.Skip(1).ToList();
            // A line without candidates is reported and skipped by recursing, so several unknown
            // lines produce several notices in one reply.
            if (line.Candidates.Count == 0)
            {
                turn.Notices.Add($"\"{line.Phrase}\" menümüzde bulunamadı.");
                turn.Pending = rest.Count > 0 ? new Pending { Type = "QUEUE", Queue = rest } : null;
                await AdvanceAsync(conn, tx, turn, now, ct);
                return;
            }

            // At most five candidates plus a final "Hiçbiri" option keyed "-", numbered 1 to 6 at
            // most.
            var options = line.Candidates.Take(5).Append(new Option("-", "Hiçbiri")).ToList();
            Ask(turn, new Pending { Type = "CHOOSE_PRODUCT", Line = line, Options = options, Queue = rest },
                $"\"{line.Phrase}\" için hangisini istersiniz?\n{Numbered(options)}");
            return;
        }

        turn.Pending = null;

        // An empty cart reaches this point when the queue emptied without adding anything, or when
        // the customer only asked for the cart.
        if (draft.Lines.Count == 0)
        {
            // Sepet boşken tekrar sipariş isteği gelirse son gönderilen taslağın satırları alınır.
            if (turn.Flags?.Reorder == true)
            {
                var previous = await store.GetLastSubmittedDraftAsync(conn, tx, turn.Conversation.Id, ct);
                if (previous is { Lines.Count: > 0 })
                {
                    // The lines of the last submitted draft are copied as they are and then
                    // re-quoted below, so removed or repriced products surface as issues.
                    draft.Lines = previous.Lines;
                    turn.Notices.Add("Son siparişinizi sepete ekledim.");
                }
                else
                {
                    turn.Replies.Add("Kayıtlı önceki bir siparişinizi bulamadım. Ürünleri yazar mısınız?");
                    return;
                }
            }
            else
            {
                // When notices already explain the empty cart, such as a removal, a short prompt
                // replaces the welcome text.
                turn.Replies.Add(turn.Notices.Count > 0 ? "Başka bir ürün yazabilirsiniz." : Welcome(settings));
                return;
            }
        }

        // The first quote has no delivery zone and is used only for per-line issues. Issues
        // without a line index are left for the final quote.
        var quote = await quotes.QuoteAsync(conn, tx, turn.Scope, ToRequests(draft.Lines), null, ct);
        var dropped = new HashSet<int>();
        PendingLine? weighted = null;
        // Only the first WEIGHT_REQUIRED line is asked about per call; later ones stay in the cart
        // and come up again on the next quote. Each other line issue drops that line once and
        // shows its message. Lines are removed after the loop so that indexes keep pointing at the
        // quoted lines.
        foreach (var issue in quote.Issues.Where(i => i.LineIndex.HasValue))
        {
            var index = issue.LineIndex!.Value;
            if (issue.Code == "WEIGHT_REQUIRED")
            {
                if (weighted is null)
                {
                    weighted = new PendingLine
                    {
                        ProductId = draft.Lines[index].ProductId,
                        ProductName = draft.Lines[index].Name,
                        Phrase = draft.Lines[index].Name,
                        Notes = draft.Lines[index].Notes,
                    };
                    dropped.Add(index);
                }
            }
            else if (dropped.Add(index))
            { turn.Notices.Add(issue.Message); }
        }
        if (dropped.Count > 0)
            draft.Lines = draft.Lines.Where((_, i) => !dropped.Contains(i)).ToList();

        if (weighted is not null)
        {
            Ask(turn, new Pending { Type = "WEIGHT", Line = weighted },
                $"{weighted.ProductName} kilo ile satılıyor. Ne kadar istersiniz? (örn. \"yarım kilo\", \"1 kilo\", \"750 gr\")");
            return;
        }

        if (draft.Lines.Count == 0)
        {
            turn.Replies.Add("Başka bir ürün yazabilirsiniz.");
            return;
        }

        // Fulfillment is set silently when exactly one mode is allowed; otherwise the customer is
        // asked.
        if (draft.Fulfillment is null)
        {
            if (settings.AllowDelivery && !settings.AllowPickup)
                draft.Fulfillment = "DELIVERY";
            else if (!settings.AllowDelivery && settings.AllowPickup)
                draft.Fulfillment = "PICKUP";
            else
            {
                Ask(turn, new Pending { Type = "FULFILLMENT" },
                    "Siparişinizi nasıl alacaksınız?\n1) Paket servis (adrese teslim)\n2) Gel-al");
                return;
            }
        }

        if (draft.Fulfillment == "DELIVERY")
        {
            // With exactly one active zone it is chosen silently. With none, the zone stays null
            // and the flow continues. With more, the first nine in sort order are offered.
            if (draft.DeliveryZoneId is null)
            {
                var zoneCommand = new CommandDefinition(
                    "SELECT id, name FROM restaurant_delivery_zones WHERE tenant_id=@TenantId AND branch_id=@BranchId AND deleted_at IS NULL AND " + dialect.BoolAsInt("is_active") + "=1 ORDER BY sort_order, name",
                    new { turn.Scope.TenantId, turn.Scope.BranchId }, tx, cancellationToken: ct);
                var zones = (await conn.QueryAsync<ZoneRow>(zoneCommand)).ToList();
                if (zones.Count == 1)
                    draft.DeliveryZoneId = zones[0].id;
                else if (zones.Count > 1)
                {
                    var options = zones.Take(9).Select(z => new Option(z.id, z.name)).ToList();
                    Ask(turn, new Pending { Type = "ZONE", Options = options },
                        "Hangi bölgedesiniz?\n" + Numbered(options));
                    return;
                }
            }

            // A phone number is required only for delivery, and it is also the key for the
            // saved-address lookup below.
            if (turn.Conversation.PhoneNormalized is null)
            {
                Ask(turn, new Pending { Type = "PHONE" },
                    "Kuryenin size ulaşabilmesi için telefon numaranızı yazar mısınız? (örn. 0532 123 45 67)");
                return;
            }

            if (draft.AddressConfirmed == 0)
            {
                var saved = await SavedAddressAsync(conn, tx, turn, ct);
                // A parsed request to use the saved address skips the confirmation question.
                if (saved is not null && turn.Flags?.UseSavedAddress == true)
                {
                    draft.AddressText = saved;
                    draft.AddressConfirmed = 1;
                }
                else if (saved is not null)
                {
                    var addressPrompt = "Kayıtlı adresiniz:\n" + saved + "\n\n1) Bu adrese gönder\n2) Farklı adres";
                    Ask(turn, new Pending { Type = "ADDRESS_CONFIRM", Address = saved }, addressPrompt);
                    return;
                }
                else
                {
                    Ask(turn, new Pending { Type = "ADDRESS_TEXT" }, AskAddressText);
                    return;
                }
            }
        }

        // A single allowed method is chosen silently. With none allowed, the draft defaults to
        // CASH.
        if (draft.PaymentMethod is null)
        {
            var available = new List<Option>();
            if (settings.AllowCash)
                available.Add(new Option("CASH", "Kapıda nakit"));
            if (settings.AllowCard)
                available.Add(new Option("CARD", "Kapıda kredi kartı"));
            if (available.Count == 1)
                draft.PaymentMethod = available[0].Key;
            else if (available.Count > 1)
            {
                Ask(turn, new Pending { Type = "PAYMENT", Options = available },
                    "Ödemeyi nasıl yapacaksınız?\n" + Numbered(available));
                return;
            }
            else
            {
                draft.PaymentMethod = "CASH";
            }
        }

        // Son fiyat — müşterinin gördüğü rakam taslağın altındaki gerçek rakam olmalı.
        var fresh = await quotes.QuoteAsync(
            conn, tx, turn.Scope, ToRequests(draft.Lines), draft.Fulfillment == "DELIVERY" ? draft.DeliveryZoneId : null, ct);
        var blocking = fresh.Issues.Where(i => !i.LineIndex.HasValue).ToList();
        // Clearing the zone and recursing runs the zone lookup again, and the notice appears
        // before the new question.
        if (blocking.Any(i => i.Code == "DELIVERY_ZONE_INVALID"))
        {
            // Bölge geçersizse bölge yeniden sorulur.
            draft.DeliveryZoneId = null;
            turn.Notices.Add("Seçilen bölgeye şu an teslimat yapılmıyor.");
            await AdvanceAsync(conn, tx, turn, now, ct);
            return;
        }
        // Any remaining issue blocks confirmation. The draft stays editable and no pending
        // question is set.
        if (fresh.Issues.Count > 0)
        {
            draft.Status = "BUILDING";
            turn.Replies.Add(string.Join("\n", fresh.Issues.Select(i => i.Message)) +
                "\nSepete ürün ekleyebilir ya da \"iptal\" yazabilirsiniz.");
            return;
        }

        // The stored hash and total are what SubmitAsync compares against a new quote before it
        // creates the order.
        draft.Status = "AWAITING_CONFIRM";
        draft.QuoteHash = fresh.QuoteHash;
        draft.QuoteTotal = fresh.GrandTotal;
        Ask(turn, new Pending { Type = "CONFIRM" }, Summary(fresh, draft));
    }

    /// <summary>
    /// Picks one address for the conversation's phone within the tenant. The default comes first,
    /// then addresses used before over never-used ones, then the newest use, then the newest
    /// update. Without a phone, no query runs.
    /// </summary>
    private async Task<string?> SavedAddressAsync(IDbConnection conn, IDbTransaction tx, Turn turn, CancellationToken ct)
        => turn.Conversation.PhoneNormalized is null
            ? null
            : await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT a.address FROM customer_addresses a\r\n  JOIN customers c ON c.id = a.customer_id AND c.tenant_id = a.tenant_id\r\n WHERE c.tenant_id=@TenantId AND c.phone_normalized=@Phone AND a.deleted_at IS NULL\r\n ORDER BY " + dialect.BoolAsInt("a.is_default") + " DESC, CASE WHEN a.last_used_at IS NULL THEN 1 ELSE 0 END, a.last_used_at DESC, a.updated_at DESC LIMIT 1",
                new { turn.Scope.TenantId, Phone = turn.Conversation.PhoneNormalized }, tx, cancellationToken: ct));

    // --- Özet --------------------------------------------------------------

    private static List<QuoteLineRequest> ToRequests(IEnumerable<DraftLine> lines)
        => lines.Select(l => new QuoteLineRequest(l.ProductId, l.Quantity, l.WeightGiven, null, l.Notes)).ToList();

    /// <summary>
    /// Options are numbered from 1 in list order, so the number n shown maps to index n-1 in
    /// Choice.
    /// </summary>
    private static string Numbered(IReadOnlyList<Option> options)
        => string.Join("\n", options.Select((o, i) => $"{i + 1}) {o.Label}"));

    /// <summary>
    /// Amounts are in minor units, so 12345 prints as "123,45 TL".
    /// </summary>
    internal static string Money(long minor)
        => string.Format(Tr, "{0:N2} TL", minor / 100m);

    /// <summary>
    /// Quantities are in thousandths. 1500 for a measured unit prints as "1,5 kg", and 2000 for a
    /// piece product prints as "2".
    /// </summary>
    private static string Qty(QuoteLine l)
        => QrSelfOrderLimits.IsMeasuredUnit(l.Unit)
            ? string.Format(Tr, "{0:0.###} kg", l.Quantity / 1000m)
            : string.Format(Tr, "{0:0.###}", l.Quantity / 1000m);

    /// <summary>
    /// The summary is built from the quote's lines rather than the draft's, so the modifiers, notes
    /// and prices shown are the priced ones. The delivery fee appears only when positive, and any
    /// payment method other than CARD is shown as cash.
    /// </summary>
    private static string Summary(CartQuote q, WhatsAppDraftRow d)
    {
        var sb = new StringBuilder("🧾 Sipariş özetiniz:\n");
        foreach (var l in q.Lines)
        {
            var mods = l.Modifiers.Select(m => m.Name).Concat(l.Note is null ? [] : new[] { l.Note }).ToList();
            sb.Append("• ").Append(Qty(l)).Append(" × ").Append(l.ProductName)
              .Append(mods.Count > 0 ? " (" + string.Join(", ", mods) + ")" : string.Empty)
              .Append(" — ").Append(Money(l.LineTotal)).Append('\n');
        }
        if (q.DeliveryFee > 0)
            sb.Append("• Teslimat ücreti — ").Append(Money(q.DeliveryFee)).Append('\n');
        sb.Append("Toplam: ").Append(Money(q.GrandTotal)).Append('\n');
        sb.Append(d.Fulfillment == "PICKUP"
            ? "Teslim: Gel-al" + (d.PickupMinutes is > 0 ? $" (~{d.PickupMinutes} dk)" : string.Empty) + "\n"
            : "Teslim: Paket servis — " + d.AddressText + "\n");
        sb.Append("Ödeme: ").Append(d.PaymentMethod == "CARD" ? "Kapıda kredi kartı" : "Kapıda nakit").Append("\n\n");
        sb.Append("Onaylıyorsanız 1 (EVET), değiştirmek için 2 yazın.");
        return sb.ToString();
    }

    // --- Onay → machine-owned online sipariş -------------------------------

    private async Task<string?> SubmitAsync(Turn turn, DateTimeOffset now, CancellationToken ct)
    {
        var scope = turn.Scope;
        WhatsAppOrderPayload payload;

        using (var conn = factory.Create())
        {
            conn.Open();
            using var tx = conn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                var draft = await store.GetDraftAsync(conn, tx, turn.Draft.Id, ct);
                // The draft is read again because the turn's copy may be stale. If it is no longer
                // awaiting confirmation, as with a second "evet" after submission, the stored
                // order id is returned and nothing is sent.
                if (draft is null || draft.Status != "AWAITING_CONFIRM" || draft.QuoteHash is null)
                {
                    tx.Commit();
                    return draft?.OnlineOrderId;
                }

                // Son fiyat + hash: özet gösterildikten sonra fiyat/stok değiştiyse
                // güncel özet yeniden onaya sunulur.
                var quote = await quotes.QuoteAsync(
                    conn, tx, scope, ToRequests(draft.Lines),
                    draft.Fulfillment == "DELIVERY" ? draft.DeliveryZoneId : null, ct);
                // A changed hash or an unorderable quote reopens the draft and sends a fresh
                // summary in this same transaction; the customer must confirm again.
                if (!quote.IsOrderable || quote.QuoteHash != draft.QuoteHash)
                {
                    // Swapping in the reloaded row makes AdvanceAsync and PersistAsync work on the
                    // current draft, not on the one read by the earlier transaction.
                    turn.Draft = draft;
                    turn.Notices.Add("Sepetinizde fiyat ya da stok değişikliği oldu; lütfen güncel özeti kontrol edin.");
                    turn.Pending = null;
                    draft.Status = "BUILDING";
                    await AdvanceAsync(conn, tx, turn, now, ct);
                    await PersistAsync(conn, tx, turn, now, ct);
                    tx.Commit();
                    return null;
                }

                // Eş zamanlı iki onaydan yalnız biri taslağı sahiplenir.
                var claimed = await store.ClaimForSubmitAsync(conn, tx, draft.Id, draft.QuoteHash, now, ct);
                // A false claim ends the call quietly with no reply and no order id.
                if (!claimed)
                {
                    tx.Commit();
                    return null;
                }

                var conv = turn.Conversation;
                // The zone name is resolved once and used both for the customer address record and
                // for the payload's DeliveryRegion.
                var zoneName = draft.DeliveryZoneId is null
                    ? null
                    : await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                        "SELECT name FROM restaurant_delivery_zones WHERE id=@Id AND tenant_id=@TenantId",
                        new { Id = draft.DeliveryZoneId, scope.TenantId }, tx, cancellationToken: ct));

                // Customer and address records are resolved only when a phone is known. A pickup
                // order without a phone is still submitted.
                if (conv.PhoneNormalized is not null)
                {
                    var customerId = await CustomerResolver.ResolveOrCreateByPhoneAsync(
                        conn, tx, scope.TenantId, conv.PhoneNormalized, conv.DisplayName,
                        "ONLINE_ORDER", now, ct);
                    if (customerId is not null)
                    {
                        conv.CustomerId = customerId;
                        if (draft.Fulfillment == "DELIVERY" && draft.AddressText is not null)
                            await CustomerResolver.ResolveAddressAsync(
                                conn, tx, scope.TenantId, customerId, draft.AddressText, zoneName,
                                conv.PhoneNormalized, now, ct);
                    }
                }

                // This makes sure a whatsapp connection exists and that each product and option id
                // in the payload has a mapping to itself before ingest runs.
                await EnsureChannelAsync(conn, tx, scope, quote, now, ct);

                // The payload is built from the fresh quote, with all amounts in minor units. Any
                // fulfillment other than PICKUP is sent as DELIVERY, and a missing payment method
                // is sent as CASH.
                payload = new WhatsAppOrderPayload
                {
                    DraftId = draft.Id,
                    OrderType = draft.Fulfillment == "PICKUP"
                        ? "PICKUP"
                        : "DELIVERY",
                    CustomerName = conv.DisplayName,
                    CustomerPhone = conv.PhoneNormalized,
                    DeliveryAddress = draft.AddressText,
                    DeliveryRegion = zoneName,
                    PaymentMethod = draft.PaymentMethod ?? "CASH",
                    DeliveryFeeMinor = quote.DeliveryFee,
                    TotalMinor = quote.GrandTotal,
                    CustomerNote = draft.Fulfillment == "PICKUP" && draft.PickupMinutes is > 0
                        ? $"Gel-al: ~{draft.PickupMinutes} dk"
                        : null,
                    Items = quote.Lines.Select(l => new WhatsAppOrderItem
                    {
                        ProductId = l.ProductId,
                        Name = l.ProductName,
                        Quantity = l.Quantity,
                        UnitPriceMinor = l.UnitPrice,
                        TotalPriceMinor = l.LineTotal,
                        Note = l.Note,
                        Modifiers = l.Modifiers.Select(m => new WhatsAppOrderModifier
                        {
                            OptionId = m.OptionId,
                            Name = m.Name,
                            UnitPriceMinor = m.UnitPriceDelta,
                        }).ToList(),
                    }).ToList(),
                };

                // Saves the resolved CustomerId on the conversation as part of the claim
                // transaction.
                await store.UpdateConversationAsync(conn, tx, conv, now, ct);
                tx.Commit();
            }
            catch
            {
                TransactionRetry.SafeRollback(tx);
                throw;
            }
        }

        // Taslak kaydı commit edildi; ingest kendi transaction'larını açar.
        IngestResult? ingest = null;
        // Ingest errors other than cancellation are logged and swallowed. The null result then
        // falls through to the lookup below.
        try
        {
            ingest = await online.IngestAsync(
                scope, "whatsapp", JsonSerializer.Serialize(payload, Json),
                "PROVIDER", ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.LogError(ex, "WhatsApp siparişi online hattına alınırken hata. taslak={DraftId}", turn.Draft.Id);
        }

        using (var conn = factory.Create())
        {
            conn.Open();
            using var tx = conn.BeginTransaction();
            var draft = await store.GetDraftAsync(conn, tx, turn.Draft.Id, ct) ?? turn.Draft;
            // The order id comes from ingest when it reports Created or Duplicate with an id.
            // Otherwise the order table is searched with the draft id as provider order id, so an
            // order already stored under this draft is still recognized.
            var orderId = ingest?.Outcome is IngestOutcome.Created or IngestOutcome.Duplicate && ingest.OrderId is not null
                ? ingest.OrderId
                : await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT id FROM online_marketplace_orders WHERE tenant_id=@TenantId AND provider_code=@Code AND provider_order_id=@DraftId",
                    new { scope.TenantId, Code = "whatsapp", DraftId = draft.Id }, tx, cancellationToken: ct));

            string reply;
            string key;
            if (orderId is not null)
            {
                draft.Status = "SUBMITTED";
                draft.OnlineOrderId = orderId;
                await store.SaveDraftAsync(conn, tx, draft, now, ct);
                // The customer sees the last six characters of the draft id as the order number.
                reply = "🧾 Siparişiniz alındı (no: " + draft.Id[^6..] + "). Restoran onayladığında buradan haber vereceğiz.";
                // The success key is fixed per draft.
                key = $"wa-submit-{draft.Id}-ok";
            }
            else
            {
                log.LogWarning("WhatsApp siparişi online hattına alınamadı: {Outcome} {Message}", ingest?.Outcome, ingest?.Message);
                // On failure the draft is set to AWAITING_CONFIRM with a CONFIRM pending question,
                // and the chat is flagged for staff. A later yes therefore goes through
                // SubmitAsync again.
                draft.Status = "AWAITING_CONFIRM";
                await store.SaveDraftAsync(conn, tx, draft, now, ct);
                turn.Conversation.NeedsStaff = 1;
                turn.Conversation.PendingJson = JsonSerializer.Serialize(new Pending { Type = "CONFIRM" }, Json);
                await store.UpdateConversationAsync(conn, tx, turn.Conversation, now, ct);
                reply = "Siparişinizi şu an sisteme alamadık; bir yetkilimiz kısa süre içinde buradan dönüş yapacak.";
                // The failure key includes the current ticks, so each failed attempt gets its own
                // key.
                key = $"wa-submit-{draft.Id}-fail-{now.UtcTicks}";
            }

            await store.EnqueueOutboundAsync(
                conn, tx, scope.TenantId, turn.Conversation.Id, "BOT", reply, key, now, ct);
            tx.Commit();
            turn.Replies.Add(reply);
            return orderId;
        }
    }

    /// <summary>
    /// Ensures the branch has a whatsapp connection and that each distinct product and modifier
    /// option in the quote has an identity mapping, meaning the provider id equals the local id. ON
    /// CONFLICT DO NOTHING leaves existing rows unchanged.
    /// </summary>
    private static async Task EnsureChannelAsync(
        IDbConnection conn, IDbTransaction tx, AuthenticatedScope scope, CartQuote quote,
        DateTimeOffset now, CancellationToken ct)
    {
        // A null autoAccept inserts a connection with auto_accept 0 when none exists and never
        // updates an existing one.
        await EnsureConnectionAsync(conn, tx, scope.TenantId, scope.BranchId, null, now, ct);

        foreach (var productId in quote.Lines.Select(l => l.ProductId).Distinct(StringComparer.Ordinal))
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO online_marketplace_product_mappings (id, tenant_id, provider_code, provider_item_id, product_id, confidence, created_at, updated_at)\r\nVALUES (@Id, @TenantId, @Code, @ProductId, @ProductId, 'MANUAL', @Now, @Now)\r\nON CONFLICT (tenant_id, provider_code, provider_item_id) DO NOTHING",
                new { Id = Ulid.NewUlid(now).ToString(), scope.TenantId, Code = "whatsapp", ProductId = productId, Now = now }, tx,
                cancellationToken: ct));

        foreach (var optionId in quote.Lines.SelectMany(l => l.Modifiers).Select(m => m.OptionId).Distinct(StringComparer.Ordinal))
            await conn.ExecuteAsync(new CommandDefinition(
                "INSERT INTO online_marketplace_modifier_mappings (id, tenant_id, provider_code, provider_modifier_id, modifier_option_id, created_at, updated_at)\r\nVALUES (@Id, @TenantId, @Code, @OptionId, @OptionId, @Now, @Now)\r\nON CONFLICT (tenant_id, provider_code, provider_modifier_id) DO NOTHING",
                new { Id = Ulid.NewUlid(now).ToString(), scope.TenantId, Code = "whatsapp", OptionId = optionId, Now = now }, tx,
                cancellationToken: ct));
    }

    /// <summary>
    /// Inserts an enabled DIRECT whatsapp connection for the branch when none exists; autoAccept
    /// true stores 1, while false or null stores 0. Only a non-null autoAccept also overwrites the
    /// flag on an existing row, so passing null leaves it alone.
    /// </summary>
    public static async Task EnsureConnectionAsync(
        IDbConnection conn, IDbTransaction tx, string tenantId, string branchId,
        bool? autoAccept, DateTimeOffset now, CancellationToken ct)
    {
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO online_marketplace_connections (id, tenant_id, branch_id, provider_code, display_name, integration_mode, is_enabled, auto_accept, created_at, updated_at)\r\nVALUES (@Id, @TenantId, @BranchId, @Code, 'WhatsApp', 'DIRECT', 1, @Auto, @Now, @Now)\r\nON CONFLICT (branch_id, provider_code) DO NOTHING",
            new { Id = Ulid.NewUlid(now).ToString(), TenantId = tenantId, BranchId = branchId,
                Code = "whatsapp", Auto = autoAccept == true ? 1 : 0, Now = now }, tx, cancellationToken: ct));

        if (autoAccept.HasValue)
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE online_marketplace_connections SET auto_accept=@Auto, updated_at=@Now WHERE branch_id=@BranchId AND provider_code=@Code",
                new { Auto = autoAccept.Value ? 1 : 0, Now = now, BranchId = branchId, Code = "whatsapp" }, tx,
                cancellationToken: ct));
    }

    /// <summary>
    /// Question state kept as JSON on the conversation between messages. Options are in the
    /// numbered order shown to the customer. Queue holds product lines still to be asked, StaleText
    /// the parked late message and Address the saved address offered for confirmation.
    /// </summary>
    private sealed class Pending
    {
        /// <summary>
        /// Values set in this class are STALE, CHOOSE_PRODUCT, WEIGHT, FULFILLMENT, ZONE,
        /// ADDRESS_CONFIRM, ADDRESS_TEXT, PAYMENT, CONFIRM, PHONE and QUEUE.
        /// </summary>
        public string Type { get; set; } = string.Empty;
        public List<Option> Options { get; set; } = [];
        /// <summary>
        /// The product line a CHOOSE_PRODUCT or WEIGHT question is about.
        /// </summary>
        public PendingLine? Line { get; set; }
        public List<PendingLine> Queue { get; set; } = [];
        public string? StaleText { get; set; }
        public string? Address { get; set; }

        /// <summary>Müşteriye gösterilen soru metni; anlaşılmayan cevapta aynen tekrar gösterilir.</summary>
        public string? Prompt { get; set; }
    }

    /// <summary>Numaralı bir seçenek: anahtar ve gösterilen etiket.</summary>
    private sealed record Option(string Key, string Label);

    /// <summary>Henüz sepete eklenmemiş, müşteriye sorulacak ürün satırı.</summary>
    private sealed class PendingLine
    {
        public string Phrase { get; set; } = string.Empty;
        /// <summary>
        /// Copied unchanged into the DraftLine once the product is chosen.
        /// </summary>
        public long Quantity { get; set; }
        public bool WeightGiven { get; set; }
        /// <summary>
        /// Set only for WEIGHT questions, where the product is already known and only the amount is
        /// missing.
        /// </summary>
        public string? ProductId { get; set; }
        public string? ProductName { get; set; }
        public List<string> Notes { get; set; } = [];
        public List<Option> Candidates { get; set; } = [];
    }

    /// <summary>
    /// In-memory state of one message. Draft is settable because SubmitAsync swaps in the reloaded
    /// row, and Notices are placed before Replies in the outgoing message.
    /// </summary>
    private sealed class Turn
    {
        public required WhatsAppConversationRow Conversation { get; init; }
        public required WhatsAppDraftRow Draft { get; set; }
        public required WhatsAppSettings Settings { get; init; }
        public required AuthenticatedScope Scope { get; init; }
        public Pending? Pending { get; set; }
        public bool Submit { get; set; }
        /// <summary>Son mesajdan okunan bayraklar. Bkz. <see cref="OrderTextInterpretation"/>.</summary>
        public ParsedFlags? Flags { get; set; }
        public List<string> Replies { get; } = [];
        public List<string> Notices { get; } = [];
    }

    /// <summary>
    /// Lowercase member names match the selected column names, which Dapper maps by name.
    /// </summary>
    private sealed record ZoneRow(string id, string name);

    /// <summary>Metin ürün dışında bir niyet taşıyorsa (tekrar sipariş, kayıtlı adres, gel-al, iptal) true.</summary>
    private static bool HasIntent(ParsedFlags flags) =>
        flags.Reorder || flags.UseSavedAddress || flags.Pickup || flags.PickupInMinutes is not null || flags.CancelOrder;
}
