/*
 * Runs a slot-filling dialogue that turns a patron's free text or explicit picks into a previewed
 * stock movement, then commits it for one tenant. Each public entry point loads or creates a
 * conversation keyed by tenant and id, fills one or more slots, and calls AdvanceAsync.
 * AdvanceAsync checks product, unit, pack multiplier, quantity and preview in that order, and
 * stops at the first missing slot with a turn naming the state it waits in. Each slot setter
 * clears the preview token and cancels stored previews before advancing, so ConfirmAsync needs a
 * preview built after the last slot change. Conversations and per-tenant rate windows live in
 * in-memory concurrent dictionaries.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Domain;

namespace Drabeno.LocalCore.Patron.StockAi;

/// <summary>
/// The deterministic multi-turn brain of AI mode. Slots accumulate across
/// turns; each message resolves as much as it can and advances the state. No action is ever
/// ready without an explicit prior preview.
/// </summary>
public sealed class StockAiConversationService
{
    /// <summary>
    /// Idle lifetime of a conversation. PurgeExpired drops conversations whose LastActivity is
    /// older than this, but only when a sweep actually runs.
    /// </summary>
    static readonly TimeSpan Ttl = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Mutable slot bag for one dialogue. A null slot means the value is not yet known, and
    /// AdvanceAsync turns the first such slot into a question.
    /// </summary>
    private sealed class Conversation
    {
        public string ConversationId = "";
        /// <summary>
        /// Set only from the first message's intent. Later messages never change it.
        /// </summary>
        public string MovementKind = "STOCK_IN"; // STOCK_IN | STOCK_OUT
        /// <summary>
        /// Free-text product search, taken from messages only while ProductId is still null.
        /// </summary>
        public string? ProductQuery;
        public string? ProductId;
        public string? ProductName;
        public string? BaseUnit;
        /// <summary>
        /// Canonical code from TurkishUnitNormalizer, or the raw code upper-cased when the
        /// normalizer does not recognise it.
        /// </summary>
        public string? InputUnit;
        /// <summary>
        /// Held in StockPreviewService.Scale form. It is cleared whenever the unit changes or a
        /// different product is selected, so it never outlives the product and unit it was resolved
        /// for.
        /// </summary>
        public long? PackMultiplierScaled;
        public long? InputQuantityScaled;
        /// <summary>
        /// Non-null only after BuildPreviewTurnAsync succeeds. ConfirmAsync commits exactly this
        /// token.
        /// </summary>
        public string? PreviewToken;
        /// <summary>
        /// Text of the first message, kept for variant resolution and the audit record.
        /// </summary>
        public string? OriginalText;
        public string? PatronUserId;
        /// <summary>
        /// Refreshed on every GetOrCreate. It is the only input to expiry.
        /// </summary>
        public DateTimeOffset LastActivity;
    }

    /// <summary>
    /// Fixed one-minute counting window per tenant. AllowRate locks on the instance to update both
    /// fields together.
    /// </summary>
    private sealed class RateWindow
    {
        public DateTimeOffset WindowStart;
        public int Count;
    }

    /// <summary>
    /// Keys combine tenant and conversation id, so the same id used by two tenants maps to two
    /// separate conversations.
    /// </summary>
    private readonly ConcurrentDictionary<string, Conversation> _conversations =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Keyed by tenant id alone, so every user of a tenant shares one message budget.
    /// </summary>
    private readonly ConcurrentDictionary<string, RateWindow> _rate = new(StringComparer.Ordinal);

    private readonly StockAiExtractor _extractor;
    private readonly StockProductMatcher _matcher;
    private readonly PackUnitResolver _packUnits;
    private readonly StockPreviewService _preview;
    private readonly IPatronAuditService _audit;
    private readonly StockAiOptions _options;
    private readonly TimeProvider _clock;
    private readonly ILogger<StockAiConversationService> _log;

    public StockAiConversationService(
        StockAiExtractor extractor,
        StockProductMatcher matcher,
        PackUnitResolver packUnits,
        StockPreviewService preview,
        IPatronAuditService audit,
        StockAiOptions options,
        TimeProvider clock,
        ILogger<StockAiConversationService> log)
    {
        _extractor = extractor;
        _matcher = matcher;
        _packUnits = packUnits;
        _preview = preview;
        _audit = audit;
        _options = options;
        _clock = clock;
        _log = log;
    }

    /// <summary>
    /// The rate check runs before the extractor, so a rejected message never reaches it. Cancel is
    /// checked before any slot is touched. After that, quantity, unit and product query are applied
    /// in that order before advancing.
    /// </summary>
    public async Task<StockAiTurn> HandleMessageAsync(
        AuthenticatedScope scope, string patronUserId,
        string? conversationId, string text, CancellationToken ct)
    {
        // A rejected message creates no conversation. It echoes the caller's id, or a fresh one if
        // none was given.
        if (!AllowRate(scope.TenantId))
            return Error(conversationId ?? NewId(), "STARTED", "RATE_LIMITED",
                         "Çok fazla istek. Lütfen birkaç saniye sonra tekrar deneyin.");

        var extraction = await _extractor.ExtractAsync(text, ct);
        var conv = GetOrCreate(scope, conversationId);

        // The first message is recognised by OriginalText still being null. The ??= assignments
        // keep the first text and user on later turns.
        var first = conv.OriginalText is null;
        conv.OriginalText ??= text;
        conv.PatronUserId ??= patronUserId;
        // Any intent other than STOCK_OUT, including none, starts a STOCK_IN.
        if (first)
            conv.MovementKind = extraction.Intent == "STOCK_OUT" ? "STOCK_OUT" : "STOCK_IN";

        if (extraction.Cancel)
            return await CancelInternalAsync(scope, conv, ct);

        if (extraction.Quantity is { } qty)
        {
            SetQuantitySlot(conv, qty);
            await InvalidatePreviewAsync(scope, conv, ct);
        }

        if (extraction.Unit is { } unit)
            await SetUnitSlotAsync(scope, conv, unit, ct);

        // Once a product is chosen, product names in later messages are ignored, so they cannot
        // replace the selection.
        if (conv.ProductId is null && extraction.ProductQuery is { } q)
            conv.ProductQuery = q;

        var turn = await AdvanceAsync(scope, patronUserId, conv, ct);
        // Only this path reports the extractor's AI availability. Other entry points return the
        // default true from Turn.
        return turn with { AiAvailable = extraction.AiAvailable };
    }

    /// <summary>
    /// Looks the product up as active for the tenant. If it is missing, an error is returned and
    /// the slots stay untouched.
    /// </summary>
    public async Task<StockAiTurn> SelectProductAsync(
        AuthenticatedScope scope, string patronUserId,
        string? conversationId, string productId, CancellationToken ct)
    {
        var conv = GetOrCreate(scope, conversationId);
        var product = await _preview.GetActiveProductAsync(scope.TenantId, productId, ct);
        if (product is null)
            return Error(conv.ConversationId, "WAITING_PRODUCT_SELECTION", "PRODUCT_NOT_FOUND", "Ürün bulunamadı.");

        // The old preview is dropped before the product slots are overwritten. The unit slot is
        // kept; the multiplier belongs to the old product, so it is resolved again for a new one.
        await InvalidatePreviewAsync(scope, conv, ct);
        // Comparing before the overwrite means that re-selecting the same product keeps the
        // multiplier already known.
        if (conv.ProductId != product.ProductId)
            conv.PackMultiplierScaled = null;
        conv.ProductId = product.ProductId;
        conv.ProductName = product.Name;
        conv.BaseUnit = product.Unit;
        var turn = await AdvanceAsync(scope, patronUserId, conv, ct);
        return turn;
    }

    /// <summary>
    /// The unit is normalised and the multiplier cleared, so the following advance resolves the
    /// multiplier again for this unit.
    /// </summary>
    public async Task<StockAiTurn> SetUnitAsync(
        AuthenticatedScope scope, string patronUserId,
        string? conversationId, string unitCode, CancellationToken ct)
    {
        var conv = GetOrCreate(scope, conversationId);
        await SetUnitSlotAsync(scope, conv, unitCode, ct);
        var turn = await AdvanceAsync(scope, patronUserId, conv, ct);
        return turn;
    }

    public async Task<StockAiTurn> SetQuantityAsync(
        AuthenticatedScope scope, string patronUserId,
        string? conversationId, decimal quantity, CancellationToken ct)
    {
        var conv = GetOrCreate(scope, conversationId);
        // Zero or negative input is rejected before any slot or preview is touched.
        if (quantity <= 0)
            return Error(conv.ConversationId, "WAITING_QUANTITY", "INVALID_QUANTITY", "Miktar sıfırdan büyük olmalı.");
        SetQuantitySlot(conv, quantity);
        await InvalidatePreviewAsync(scope, conv, ct);
        var turn = await AdvanceAsync(scope, patronUserId, conv, ct);
        return turn;
    }

    /// <summary>User answered "how many pieces in a koli?" — optionally saving it as canonical.</summary>
    public async Task<StockAiTurn> SetPackMultiplierAsync(
        AuthenticatedScope scope, string patronUserId,
        string? conversationId, decimal multiplier, bool persist, CancellationToken ct)
    {
        var conv = GetOrCreate(scope, conversationId);
        if (multiplier <= 0)
            return Error(conv.ConversationId, "WAITING_PACK_MULTIPLIER", "INVALID_MULTIPLIER",
                         "Adet sayısı sıfırdan büyük olmalı.");
        // Both slots are required because the multiplier, and any persisted copy of it, belongs to
        // one product and unit pair.
        if (conv.ProductId is null || conv.InputUnit is null)
            return Error(conv.ConversationId, "STARTED", "STATE_INVALID", "Önce ürün ve birim seçilmeli.");

        // Stored in the conversation first. The persisted value is the same scaled number.
        conv.PackMultiplierScaled = StockPreviewService.Scale(multiplier);
        await InvalidatePreviewAsync(scope, conv, ct);
        // With persist set, the value is also written through UpsertAsync for this tenant, product
        // and unit. Otherwise it lives only in this conversation.
        if (persist)
            await _packUnits.UpsertAsync(scope.TenantId, conv.ProductId, conv.InputUnit,
                conv.PackMultiplierScaled.Value, false, _clock, ct);
        var turn = await AdvanceAsync(scope, patronUserId, conv, ct);
        return turn;
    }

    /// <summary>
    /// If the commit fails, the conversation and its token stay in place, so the user can retry or
    /// change slots.
    /// </summary>
    public async Task<StockAiTurn> ConfirmAsync(
        AuthenticatedScope scope, string patronUserId,
        string? conversationId, CancellationToken ct)
    {
        var conv = GetOrCreate(scope, conversationId);
        if (conv.PreviewToken is null)
            return Error(conv.ConversationId, "STARTED", "NO_PREVIEW", "Onaylanacak bir önizleme yok.");

        // The token is kept locally because it also serves as the audit idempotency key after the
        // commit.
        var previewToken = conv.PreviewToken;
        var result = await _preview.CommitAsync(scope, previewToken, ct);
        if (!result.Ok)
            return Error(conv.ConversationId, "WAITING_CONFIRMATION",
                result.ErrorCode, result.ErrorMessage);

        // Runs only after a successful commit. Input quantity and multiplier are descaled for the
        // record, and each is null when its slot is empty.
        await _audit.LogAsync(scope.TenantId, null,
            patronUserId ?? conv.PatronUserId, null,
            "patron.stock.ai_entry", "InventoryDocument", result.DocumentId, null,
            new
            {
                aiSource = "PREMIUM_PATRON_QWEN",
                movementKind = conv.MovementKind,
                conversationId = conv.ConversationId,
                originalText = conv.OriginalText,
                productId = conv.ProductId,
                productName = result.ProductName,
                inputUnit = conv.InputUnit,
                inputQuantity = conv.InputQuantityScaled is { } iq ? StockPreviewService.Descale(iq) : (decimal?)null,
                multiplier = conv.PackMultiplierScaled is { } pm ? StockPreviewService.Descale(pm) : (decimal?)null,
                baseQuantity = result.BaseQuantity,
                baseUnit = result.BaseUnit,
            },
            ipAddress: null, userAgent: null, deviceId: null, requestId: null,
            idempotencyKey: previewToken, success: true, errorCode: null, ct: ct);

        // The conversation is removed after commit. A second confirm with the same id therefore
        // creates a fresh conversation with no token and gets NO_PREVIEW.
        var was = conv.MovementKind;
        Remove(scope.TenantId, conv.ConversationId);
        // The 0.## format drops trailing zeros: 12.50 prints as 12.5 and 12 prints as 12.
        var doneText = was == "STOCK_OUT"
            ? $"✓ {result.BaseQuantity:0.##} {TurkishUnitNormalizer.Label(result.BaseUnit)} stoktan düşüldü (fire/zayi)."
            : $"✓ {result.BaseQuantity:0.##} {TurkishUnitNormalizer.Label(result.BaseUnit)} stoklara eklendi.";
        return new StockAiTurn(conv.ConversationId, "COMPLETED", doneText, null, null, null,
            new StockAiCommitted(result.DocumentId, result.ProductName, result.BaseQuantity, result.BaseUnit),
            null, true);
    }

    /// <summary>
    /// GetOrCreate may create a conversation here that CancelInternalAsync then removes straight
    /// away.
    /// </summary>
    public async Task<StockAiTurn> CancelAsync(
        AuthenticatedScope scope, string? conversationId, CancellationToken ct)
    {
        var conv = GetOrCreate(scope, conversationId);
        return await CancelInternalAsync(scope, conv, ct);
    }

    // ---- state machine ---------------------------------------------------------------------

    private async Task<StockAiTurn> AdvanceAsync(
        AuthenticatedScope scope, string patronUserId, Conversation conv, CancellationToken ct)
    {
        // 1) Product
        if (conv.ProductId is null)
        {
            // With no usable search text, the turn asks for a product name instead of searching.
            if (string.IsNullOrWhiteSpace(conv.ProductQuery))
                return Turn(conv, "WAITING_PRODUCT_SELECTION", "Hangi ürüne stok gireceğiz? Ürün adını yazın.");

            var candidates = await _matcher.SearchAsync(scope.TenantId, conv.ProductQuery!, ct);
            if (candidates.Count == 0)
                return Turn(conv, "WAITING_PRODUCT_SELECTION",
                    $"\"{conv.ProductQuery}\" için ürün bulamadım. Farklı bir isim ya da barkod deneyin.");

            // AutoSelect decides whether the candidates are unambiguous. When it returns null,
            // every candidate is offered as an option.
            var auto = StockProductMatcher.AutoSelect(candidates);
            if (auto is not null)
            {
                conv.ProductId = auto.ProductId;
                conv.ProductName = auto.Name;
                conv.BaseUnit = auto.Unit;
            }
            else
            {
                // Each option carries its product id as the value, plus a barcode detail line when
                // the product has a primary barcode.
                var opts = candidates.Select(c => new StockAiOption(c.Name, c.ProductId,
                    c.PrimaryBarcode is null ? null : "Barkod " + c.PrimaryBarcode)).ToList();
                return Turn(conv, "WAITING_PRODUCT_SELECTION", "Hangisini kastediyorsunuz?", opts, "product");
            }
        }

        // 2) Unit
        if (conv.InputUnit is null)
            return await BuildUnitTurnAsync(scope, conv, ct);

        // 3) Pack multiplier (only pack-type units; only ask for missing)
        if (conv.PackMultiplierScaled is null)
        {
            // Units the normaliser does not recognise are treated like non-pack units and never
            // prompt for a multiplier.
            var norm = TurkishUnitNormalizer.Normalize(conv.InputUnit);
            if (norm is not null && norm.IsPack)
            {
                var resolved = await _packUnits.ResolveMultiplierScaledAsync(
                    scope.TenantId, conv.ProductId!, conv.InputUnit, ct);
                // With no stored multiplier for this product and unit, the flow waits for
                // SetPackMultiplierAsync.
                if (resolved is null)
                    return Turn(conv, "WAITING_PACK_MULTIPLIER",
                        $"Bu ürün için 1 {TurkishUnitNormalizer.Label(conv.InputUnit)} kaç {UnitLabel(conv)} içeriyor?");
                conv.PackMultiplierScaled = resolved;
            }
            else
                conv.PackMultiplierScaled = 1000L;
        }

        // 4) Quantity
        if (conv.InputQuantityScaled is null)
            return Turn(conv, "WAITING_QUANTITY", $"Kaç {TurkishUnitNormalizer.Label(conv.InputUnit!)}?");

        // 5) Preview
        return await BuildPreviewTurnAsync(scope, patronUserId, conv, ct);
    }

    /// <summary>
    /// Offers the base unit (falling back to ADET), each stored pack unit with its multiplier, and
    /// KOLI when the base is countable and no stored KOLI exists. For example, a countable base
    /// with no packs yields two options: the base unit and koli.
    /// </summary>
    private async Task<StockAiTurn> BuildUnitTurnAsync(AuthenticatedScope scope, Conversation conv, CancellationToken ct)
    {
        var packs = await _packUnits.ListAsync(scope.TenantId, conv.ProductId!, ct);

        var opts = new List<StockAiOption>
        {
            new(TurkishUnitNormalizer.Label(conv.BaseUnit ?? "ADET"),
                conv.BaseUnit ?? "ADET", null),
        };
        foreach (var p in packs)
            opts.Add(new StockAiOption(
                $"{TurkishUnitNormalizer.Label(p.UnitCode)} (1 = {StockPreviewService.Descale(p.MultiplierScaled):0.##} {UnitLabel(conv)})",
                p.UnitCode, null));
        if (TurkishUnitNormalizer.IsCountableBase(conv.BaseUnit) &&
            packs.All(p => !p.UnitCode.Equals("KOLI", StringComparison.OrdinalIgnoreCase)))
            opts.Add(new StockAiOption("koli", "KOLI", null));

        // With quantity 5 already known, the prompt reads "5 <base label> mi, 5 koli mi?". With no
        // quantity, a plain selection prompt is used.
        var qty = conv.InputQuantityScaled is { } q ? $"{StockPreviewService.Descale(q):0.##} " : "";
        var text = conv.InputQuantityScaled is null
            ? "Birimi seçin."
            : $"{qty}{TurkishUnitNormalizer.Label(conv.BaseUnit ?? "ADET")} mi, {qty}koli mi?";
        return Turn(conv, "WAITING_UNIT", text, opts, "unit");
    }

    /// <summary>
    /// Re-checks that the product is still active just before previewing, since it may have been
    /// deactivated since selection.
    /// </summary>
    private async Task<StockAiTurn> BuildPreviewTurnAsync(
        AuthenticatedScope scope, string patronUserId, Conversation conv, CancellationToken ct)
    {
        var product = await _preview.GetActiveProductAsync(scope.TenantId, conv.ProductId!, ct);
        if (product is null)
        {
            // Clearing only ProductId makes the next advance search again with the stored
            // ProductQuery.
            conv.ProductId = null;
            return Turn(conv, "WAITING_PRODUCT_SELECTION", "Ürün artık aktif değil. Lütfen tekrar seçin.");
        }

        // Resolve a variant from the original text (size/color) before creating the preview.
        var variantId = await _preview.ResolveVariantFromTextAsync(
            scope.TenantId, product.ProductId, conv.OriginalText, ct);

        // Receives the scaled quantity and multiplier. The returned card carries the values that
        // the message text then formats.
        var card = await _preview.CreateAsync(scope, patronUserId, conv.ConversationId, product,
            conv.InputUnit!, conv.InputQuantityScaled!.Value, conv.PackMultiplierScaled!.Value, ct,
            conv.MovementKind, variantId);
        conv.PreviewToken = card.PreviewToken;

        var isOut = conv.MovementKind == "STOCK_OUT";
        var title = isOut ? "🗑️ Stok çıkışı (fire/zayi)" : "📦 Stok girişi";
        var delta = isOut ? $"-{card.BaseQuantity:0.##}" : $"+{card.BaseQuantity:0.##}";
        // The conversion part appears only when the multiplier is not 1. For example, 3 koli at 12
        // each shows "× 12 = 36" in the base unit.
        var text = $"{title}\n{card.ProductName}\n{card.InputQuantity:0.##} {TurkishUnitNormalizer.Label(card.InputUnit)}"
                 + (card.ConversionMultiplier != 1 ? $" × {card.ConversionMultiplier:0.##} = {card.BaseQuantity:0.##} {TurkishUnitNormalizer.Label(card.BaseUnit)}" : "")
                 + $"\nStok: {delta} {TurkishUnitNormalizer.Label(card.BaseUnit)} → {card.ResultingStock:0.##}"
                 + $"\nDepo: {card.WarehouseName}"
                 + "\nOnaylıyor musunuz?";
        return Turn(conv, "WAITING_CONFIRMATION", text, preview: card);
    }

    // ---- slot mutation ---------------------------------------------------------------------

    private static void SetQuantitySlot(Conversation conv, decimal quantity)
        => conv.InputQuantityScaled = StockPreviewService.Scale(quantity);

    /// <summary>
    /// Normalize maps known aliases to a canonical code. Any other code is stored upper-cased.
    /// </summary>
    private async Task SetUnitSlotAsync(AuthenticatedScope scope, Conversation conv, string unitCode, CancellationToken ct)
    {
        var norm = TurkishUnitNormalizer.Normalize(unitCode);
        conv.InputUnit = norm?.Canonical ?? unitCode.ToUpperInvariant();
        conv.PackMultiplierScaled = null; // re-resolved on next advance
        await InvalidatePreviewAsync(scope, conv, ct);
    }

    /// <summary>
    /// Clears the token locally and asks the preview service to cancel stored previews for this
    /// conversation, whether or not one exists.
    /// </summary>
    private async Task InvalidatePreviewAsync(AuthenticatedScope scope, Conversation conv, CancellationToken ct)
    {
        conv.PreviewToken = null;
        await _preview.CancelForConversationAsync(scope.TenantId, conv.ConversationId, ct);
    }

    /// <summary>
    /// The conversation leaves the store, yet the returned turn still carries its id.
    /// </summary>
    private async Task<StockAiTurn> CancelInternalAsync(AuthenticatedScope scope, Conversation conv, CancellationToken ct)
    {
        await InvalidatePreviewAsync(scope, conv, ct);
        Remove(scope.TenantId, conv.ConversationId);
        return new StockAiTurn(conv.ConversationId, "CANCELLED", "İşlem iptal edildi.", null, null, null, null, null, true);
    }

    private static string UnitLabel(Conversation conv) => TurkishUnitNormalizer.Label(conv.BaseUnit ?? "ADET");

    // ---- conversation store ----------------------------------------------------------------

    private Conversation GetOrCreate(AuthenticatedScope scope, string? conversationId)
    {
        // Every access first gives the store a chance to sweep expired conversations.
        PurgeExpired();
        // A blank id gets a new ULID. A supplied but unknown id starts a new conversation under
        // that same id.
        var id = string.IsNullOrWhiteSpace(conversationId) ? NewId() : conversationId;
        var key = Key(scope.TenantId, id);
        // GetOrAdd returns the existing conversation when there is one. LastActivity is refreshed
        // in both cases.
        var conv = _conversations.GetOrAdd(key, _ => new Conversation { ConversationId = id });
        conv.LastActivity = _clock.GetUtcNow();
        return conv;
    }

    private void Remove(string tenantId, string conversationId)
        => _conversations.TryRemove(Key(tenantId, conversationId), out _);

    private bool AllowRate(string tenantId)
    {
        // The window resets only once more than a minute has passed since its start. The count
        // rises even for rejected calls, so with a limit of 10, the 11th and later messages in the
        // same window are all refused.
        var now = _clock.GetUtcNow();
        var win = _rate.GetOrAdd(tenantId, _ => new RateWindow { WindowStart = now });
        lock (win)
        {
            if (now - win.WindowStart > TimeSpan.FromMinutes(1))
            {
                win.WindowStart = now;
                win.Count = 0;
            }
            win.Count++;
            return win.Count <= _options.MaxMessagesPerMinute;
        }
    }

    private void PurgeExpired()
    {
        // Below 256 stored conversations nothing expires, however old it is.
        if (_conversations.Count < 256) return; // cheap lazy sweep
        var now = _clock.GetUtcNow();
        foreach (var kv in _conversations)
            if (now - kv.Value.LastActivity > Ttl)
                _conversations.TryRemove(kv.Key, out _);
    }

    private string NewId() => Ulid.NewUlid(_clock.GetUtcNow());

    /// <summary>
    /// Tenant and conversation id are joined with "|" to form the store key.
    /// </summary>
    private static string Key(string tenantId, string conversationId) => tenantId + "|" + conversationId;

    /// <summary>
    /// Builds a normal turn with no committed result and no error, and marks AI as available.
    /// </summary>
    private static StockAiTurn Turn(Conversation conv, string state, string text,
        IReadOnlyList<StockAiOption>? options = null, string? optionKind = null, StockAiPreviewCard? preview = null)
        => new(conv.ConversationId, state, text, options, optionKind, preview, null, null, true);

    /// <summary>
    /// The message is returned both as the turn text and inside the error, next to its code.
    /// </summary>
    private static StockAiTurn Error(string conversationId, string state, string code, string message)
        => new(conversationId, state, message, null, null, null, null, new StockAiError(code, message), true);
}
