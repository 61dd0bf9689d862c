/*
 * Runs a kiosk session's cart and payment steps. Cart edits are repriced and saved on the session
 * row. Checkout checks the price, the order limit and terminal readiness again, then creates a
 * deferred-fiscal draft sale through SalesService. Cancel, back-to-cart and the orphan sweep
 * abandon that draft. All session changes go through KioskSessionService.TransitionAsync callbacks
 * that edit the row, and each database read uses its own connection, disposed before sale calls or
 * transitions. When a method abandons the draft sale and then moves the session, it abandons
 * first, and a failed abandon stops it with a 409.
 */
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using Drabeno.DeviceSdk.Fiscal;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Data;
using Drabeno.LocalCore.Domain;
using Drabeno.LocalCore.EInvoice;
using Drabeno.LocalCore.Sales;
using Drabeno.Primitives;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Kiosk sepet/ödeme/iptal yönetimi. Ödeme taslak sale üzerinden SalesService ile yürür.
/// Terminal kimliği her zaman AuthenticatedScope.TerminalId'den gelir.
/// </summary>
public sealed class KioskCheckoutService
{
    private readonly IDbConnectionFactory _factory;
    private readonly KioskSessionService _sessions;
    private readonly KioskPricingService _pricing;
    private readonly KioskUpsellService _upsell;
    private readonly KioskConfigRepository _configs;
    private readonly KioskReadinessService _readiness;
    private readonly SalesService _sales;
    /// <summary>
    /// Supplies the time used to build each new sale id in CheckoutAsync.
    /// </summary>
    private readonly TimeProvider _clock;
    private readonly ILogger<KioskCheckoutService> _log;

    public KioskCheckoutService(IDbConnectionFactory factory, KioskSessionService sessions, KioskPricingService pricing, KioskUpsellService upsell,
        KioskConfigRepository configs, KioskReadinessService readiness, SalesService sales, TimeProvider clock, ILogger<KioskCheckoutService> log)
    {
        _factory = factory; _sessions = sessions; _pricing = pricing; _upsell = upsell; _configs = configs; _readiness = readiness;
        _sales = sales; _clock = clock; _log = log;
    }

    /// <summary>
    /// Reprices the submitted lines, may attach upsell suggestions, and saves the result on the
    /// session. It is allowed only from BROWSING, CART or PAYMENT_DECLINED; other states give 409
    /// and a missing session gives 404.
    /// </summary>
    public async Task<KioskSessionService.Row> UpdateCartAsync(AuthenticatedScope scope, string sessionId, KioskCartUpdateRequest request, CancellationToken ct)
    {
        var session = await _sessions.GetAsync(scope, sessionId, ct) ?? throw new KioskValidationException("KIOSK_SESSION_NOT_FOUND", "Oturum bulunamadı.", 404);
        if (session.State is not ("BROWSING" or "CART" or "PAYMENT_DECLINED")) throw new KioskValidationException("KIOSK_ILLEGAL_TRANSITION", "Bu aşamada sepet değiştirilemez.", 409);
        KioskPricingService.PricedCart priced;
        KioskConfig config;
        IReadOnlyList<KioskUpsellView>? upsell = null;
        using (var conn = _factory.Create())
        {
            conn.Open();
            // A null line list is priced as an empty cart, which later sends the session back to
            // BROWSING.
            priced = await _pricing.PriceAsync(conn, scope, request.Lines ?? Array.Empty<KioskCartLineInput>(), ct);
            config = await _configs.ResolveAsync(conn, scope.TenantId, scope.BranchId, scope.TerminalId, ct);
            // Upsell runs only when the config allows it and the cart has lines. Product ids are
            // deduplicated, so a product on three lines is looked up once for its category.
            if (config.AllowUpsell && priced.View.Lines.Count > 0)
            {
                var cats = await _pricing.CategoriesOfAsync(conn, scope, priced.View.Lines.Select(l => l.ProductId).Distinct().ToList(), ct);
                upsell = await _upsell.SuggestAsync(conn, scope, cats, priced.View.TotalMinor, ct);
                // Suggestions replace the view's Upsell only when there is at least one; otherwise
                // the priced view is kept as returned.
                if (upsell.Count > 0) priced = priced with { View = priced.View with { Upsell = upsell } };
            }
        }
        // Pricing runs before this block, so a request that fails pricing leaves the declined
        // draft sale and the session unchanged.
        if (session.State == "PAYMENT_DECLINED" && session.CurrentSaleId is { } stale)
        {
            // Ödeme reddinden sonra sepet değişiyorsa önceki taslak satışı önce iptal et.
            var abandoned = await _sales.AbandonUnfiscalizedSaleAsync(stale, ct);
            if (!abandoned) throw new KioskValidationException("KIOSK_SALE_NOT_ABANDONABLE", "Satış artık değiştirilemez.", 409);
            _log.LogInformation("kiosk_draft_sale_abandoned session={SessionId} sale={SaleId} reason=cart_edit_after_decline", sessionId, stale);
        }
        // For example, one line of quantity 2 gives CART, and zero lines gives BROWSING.
        var target = priced.View.Lines.Count == 0 ? "BROWSING" : "CART";
        return await _sessions.TransitionAsync(scope, sessionId, target, row =>
        {
            row.CartJson = System.Text.Json.JsonSerializer.Serialize(priced.View, KioskSessionService.Json);
            row.CartTotalMinor = priced.View.TotalMinor;
            row.ItemCount = priced.View.Lines.Sum(l => l.Quantity);
            // The sale reference is cleared only for a declined row, whose draft was abandoned
            // above; in other states it is left as stored.
            if (row.State == "PAYMENT_DECLINED") row.CurrentSaleId = null;
        }, ct);
    }

    /// <summary>Ödemeye geç: fiyat yeniden doğrula → readiness gate → taslak sale → PAYMENT_PENDING.</summary>
    public async Task<CheckoutOutcome> CheckoutAsync(AuthenticatedScope scope, string sessionId, CancellationToken ct)
    {
        var session = await _sessions.GetAsync(scope, sessionId, ct) ?? throw new KioskValidationException("KIOSK_SESSION_NOT_FOUND", "Oturum bulunamadı.", 404);
        // Sessions already past checkout are returned with no reason and no state change, so a
        // repeated checkout call does not start a second sale.
        if (session.State is "PAYMENT_PENDING" or "PAYMENT_IN_PROGRESS" or "PAYMENT_SUCCESS" or "ORDER_CREATED" or "RESULT_UNKNOWN")
            return new CheckoutOutcome(session, null, null); // zaten ödeme akışında — istemci status'e baksın
        // The stored id is the sale's IdempotencyKey, so retrying with it lets CreateSaleAsync
        // return the existing sale instead of making a new one.
        if (session.State == "CHECKOUT" && session.CurrentSaleId is { } existing)
            return await CreateDraftAndAdvanceAsync(scope, session, existing, ct); // yarım kalan checkout: aynı sale id ile yeniden dene
        // A CHECKOUT session with no sale id falls through here and is handled like CART.
        if (session.State is not ("CART" or "CHECKOUT")) throw new KioskValidationException("KIOSK_ILLEGAL_TRANSITION", $"{session.State} durumunda ödemeye geçilemez.", 409);
        // Repricing starts from the cart stored on the session, not from client input, so price
        // changes since the last cart update are applied.
        var inputs = ToInputs(session.Cart);
        if (inputs.Count == 0) throw new KioskValidationException("KIOSK_CART_EMPTY", "Sepet boş.", 400);
        KioskPricingService.PricedCart priced;
        KioskConfig config;
        using (var conn = _factory.Create())
        {
            conn.Open();
            config = await _configs.ResolveAsync(conn, scope.TenantId, scope.BranchId, scope.TerminalId, ct);
            priced = await _pricing.PriceAsync(conn, scope, inputs, ct);
        }
        // Each early return saves the repriced cart and moves the session back to CART. The
        // product and limit cases also return that view so the issues can be shown.
        if (priced.HasIssues)
        {
            session = await StoreCartAsync(scope, session, priced.View, "CART", ct);
            return new CheckoutOutcome(session, "product_unavailable", priced.View);
        }
        // A cart whose lines price to zero or less, for example only free items, is rejected with
        // 400.
        if (priced.View.TotalMinor <= 0) throw new KioskValidationException("KIOSK_CART_EMPTY", "Sepet tutarı sıfır.", 400);
        // The limit is inclusive. With MaxOrderTotalMinor 50000, a total of 50000 passes and 50001
        // returns order_too_large.
        if (priced.View.TotalMinor > config.MaxOrderTotalMinor)
        {
            session = await StoreCartAsync(scope, session, priced.View, "CART", ct);
            return new CheckoutOutcome(session, "order_too_large", priced.View);
        }
        var verdict = await _readiness.EvaluateAsync(scope, config, ct);
        if (!verdict.Ready)
        {
            // Kiosk hazır değilse ödeme hiç başlatılmaz; sepet saklanır.
            session = await StoreCartAsync(scope, session, priced.View, "CART", ct);
            _log.LogWarning("kiosk_checkout_blocked session={SessionId} reason={Reason} technical={Technical}", sessionId, verdict.Reason, verdict.TechnicalReason);
            // The readiness block returns its reason but no cart view, unlike the other blocks.
            return new CheckoutOutcome(session, verdict.Reason, null);
        }
        // The id is recorded on the session before the draft sale exists, which is what lets an
        // interrupted checkout resume with the same key.
        var saleId = Ulid.NewUlid(_clock.GetUtcNow());
        // Passing the row version read at the start ties this transition to that read, so the new
        // sale id is recorded only against the session state checked above.
        session = await _sessions.TransitionAsync(scope, sessionId, "CHECKOUT", row =>
        {
            row.CartJson = System.Text.Json.JsonSerializer.Serialize(priced.View, KioskSessionService.Json);
            row.CartTotalMinor = priced.View.TotalMinor;
            row.ItemCount = priced.View.Lines.Sum(l => l.Quantity);
            row.CurrentSaleId = saleId;
            // SaleIds keeps every sale id started for the session; this one is appended to that
            // history.
            row.SaleIdsJson = System.Text.Json.JsonSerializer.Serialize(row.SaleIds.Append(saleId).ToArray(), KioskSessionService.Json);
        }, ct, expectedRowVersion: session.RowVersion);
        _log.LogInformation("{Event} kiosk_session_id={SessionId} sale_id={SaleId} total={Total} lines={Lines}", "kiosk_checkout_started", sessionId, saleId, priced.View.TotalMinor, priced.View.Lines.Count);
        return await CreateDraftAndAdvanceAsync(scope, session, saleId, ct);
    }

    /// <summary>
    /// Builds the sale from the cart stored on the session. On a resume, that is the cart saved
    /// when the sale id was recorded, not a fresh pricing.
    /// </summary>
    private async Task<CheckoutOutcome> CreateDraftAndAdvanceAsync(AuthenticatedScope scope, KioskSessionService.Row session, string saleId, CancellationToken ct)
    {
        var cart = session.Cart;
        // Quantities are scaled by 1000, so 2 units become 2000. The discount is the shortfall
        // from the list total: unit 500, quantity 3 and line total 1200 give a discount of 300,
        // and a line total of 1500 or more gives zero.
        var lines = cart.Lines.Select(l => new CreateSaleLine(
            ProductId: l.ProductId,
            Quantity: new QuantityScaled(l.Quantity * 1000L),
            UnitPriceOverride: null,
            DiscountAmount: l.LineTotalMinor < l.UnitPriceMinor * l.Quantity ? new MoneyMinor(l.UnitPriceMinor * l.Quantity - l.LineTotalMinor) : MoneyMinor.Zero,
            VariantId: l.VariantId ?? "",
            ModifierOptionIds: l.Modifiers.Count == 0 ? null : l.Modifiers.Select(m => m.OptionId).ToList(),
            Note: l.Note, SourceBarcode: null)).ToList();
        // One CARD payment covers the full cart total. The session id goes in as the external
        // order reference, and the sale id as the idempotency key.
        var request = new CreateSaleCommand(IdempotencyKey: saleId, TenantId: scope.TenantId, BranchId: scope.BranchId, TerminalId: scope.TerminalId, WarehouseId: scope.WarehouseId,
            UserId: scope.UserId, ShiftId: null,
            TotalDiscount: MoneyMinor.Zero, CustomerId: null,
            Lines: lines,
            Payments: new[] { new CreateSalePayment("CARD", new MoneyMinor(cart.TotalMinor), MoneyMinor.Zero, null) },
            Note: null,
            SaleChannel: "kiosk", ExternalOrderRef: session.Id, DeferUntilFiscal: true, AllocateQueueNo: true,
            ServiceMode: session.ServiceMode);
        SaleResult result;
        try { result = await _sales.CreateSaleAsync(request, ct); }
        catch (SaleValidationException ex)
        {
            _log.LogWarning("kiosk_checkout_rejected session={SessionId} sale={SaleId} code={Code} msg={Message}", session.Id, saleId, ex.Code, ex.Message);
            // Only the two stock codes map to sold_out and VARIANT_REQUIRED to variant_required;
            // any other validation code becomes product_unavailable.
            var reason = ex.Code switch { "INSUFFICIENT_STOCK" or "INSUFFICIENT_STOCK_APPROVAL_REQUIRED" => "sold_out", "VARIANT_REQUIRED" => "variant_required", _ => "product_unavailable" };
            // The issue is pinned to the first cart line, or to an empty id when the cart has no
            // lines, and replaces any earlier issues.
            var flagged = cart with { Issues = new[] { new KioskCartIssueView(cart.Lines.FirstOrDefault()?.LineId ?? "", reason, null) } };
            // Clearing CurrentSaleId makes the next checkout generate a fresh id instead of
            // replaying the rejected key. SaleIds still records the rejected id.
            var s = await _sessions.TransitionAsync(scope, session.Id, "CART", row => { row.CartJson = System.Text.Json.JsonSerializer.Serialize(flagged, KioskSessionService.Json); row.CurrentSaleId = null; }, ct, errorCode: ex.Code);
            return new CheckoutOutcome(s, reason, flagged);
        }
        if (!result.WasAlreadyCreated)
        {
            // Paket etiketleri yalnızca yeni satışta yazılır; idempotent replay
            // mevcut satış satırlarına dokunmaz.
            if (cart.Lines.Any(l => l.BundleId != null)) await TagBundleLinesAsync(result.SaleId, cart, ct);
        }
        // PaymentAttemptCount grows on each pass that reaches here, including idempotent replays
        // of an existing sale.
        var s2 = await _sessions.TransitionAsync(scope, session.Id, "PAYMENT_PENDING", row => { row.QueueNo = result.QueueNo; row.PaymentAttemptCount += 1; }, ct);
        _log.LogInformation("kiosk_draft_sale_created session={SessionId} sale={SaleId} queueNo={QueueNo} replay={Replay}", session.Id, result.SaleId, result.QueueNo, result.WasAlreadyCreated);
        return new CheckoutOutcome(s2, null, null);
    }

    /// <summary>
    /// Already-terminal sessions are returned unchanged, so cancelling twice is a no-op; only
    /// customer-cancellable states may go further.
    /// </summary>
    public async Task<KioskSessionService.Row> CancelAsync(AuthenticatedScope scope, string sessionId, CancellationToken ct)
    {
        var session = await _sessions.GetAsync(scope, sessionId, ct) ?? throw new KioskValidationException("KIOSK_SESSION_NOT_FOUND", "Oturum bulunamadı.", 404);
        if (KioskSessionTransitions.Terminal.Contains(session.State)) return session;
        if (!KioskSessionTransitions.CustomerCancellable.Contains(session.State)) throw new KioskValidationException("KIOSK_ILLEGAL_TRANSITION", "Ödeme sürerken iptal edilemez.", 409);
        // Önce taslak satışı iptal et, sonra oturumu kapat.
        if (session.CurrentSaleId is { } saleId)
        {
            var abandoned = await _sales.AbandonUnfiscalizedSaleAsync(saleId, ct);
            if (!abandoned) throw new KioskValidationException("KIOSK_SALE_NOT_ABANDONABLE", "Satış artık iptal edilemez.", 409);
            _log.LogInformation("kiosk_draft_sale_abandoned session={SessionId} sale={SaleId} reason=customer_cancel", sessionId, saleId);
        }
        return await _sessions.CancelAsync(scope, sessionId, ct);
    }

    /// <summary>"Sepete Dön": varsa taslak satışı bırakır ve oturumu CART durumuna alır.</summary>
    public async Task<KioskSessionService.Row> BackToCartAsync(AuthenticatedScope scope, string sessionId, CancellationToken ct)
    {
        var session = await _sessions.GetAsync(scope, sessionId, ct) ?? throw new KioskValidationException("KIOSK_SESSION_NOT_FOUND", "Oturum bulunamadı.", 404);
        // Sessions already in CART or BROWSING are returned unchanged.
        if (session.State is "CART" or "BROWSING") return session;
        if (session.State is not ("CHECKOUT" or "PAYMENT_DECLINED" or "PAYMENT_PENDING")) throw new KioskValidationException("KIOSK_ILLEGAL_TRANSITION", "Bu aşamada sepete dönülemez.", 409);
        if (session.CurrentSaleId is { } saleId)
        {
            var abandoned = await _sales.AbandonUnfiscalizedSaleAsync(saleId, ct);
            if (!abandoned) throw new KioskValidationException("KIOSK_SALE_NOT_ABANDONABLE", "Satış artık değiştirilemez.", 409);
            _log.LogInformation("kiosk_draft_sale_abandoned session={SessionId} sale={SaleId} reason=back_to_cart", sessionId, saleId);
        }
        // The stored cart is kept, and only the link to the abandoned sale is removed.
        return await _sessions.TransitionAsync(scope, sessionId, "CART", row => row.CurrentSaleId = null, ct);
    }

    /// <summary>Oturumu kapanmış (CANCELLED/EXPIRED/OUT_OF_SERVICE) ama taslak satışı
    /// kalmış kayıtları bulur ve bu taslakları iptal eder; iptal edilen sayıyı döner.</summary>
    public async Task<int> ReconcileOrphanDraftsAsync(AuthenticatedScope scope, CancellationToken ct)
    {
        List<(string SessionId, string SaleId)> orphans;
        using (var conn = _factory.Create())
        {
            conn.Open();
            // Only sessions of this tenant and terminal are checked, and only each session's
            // current sale when it is still Draft. Older ids kept only in SaleIds are not checked.
            var rows = await conn.QueryAsync<(string SessionId, string SaleId)>(new CommandDefinition(
                """
                SELECT ks.id AS SessionId, s.id AS SaleId
                  FROM kiosk_sessions ks
                  JOIN sales s ON s.id = ks.current_sale_id
                 WHERE ks.tenant_id=@TenantId AND ks.terminal_id=@TerminalId
                   AND ks.state IN ('CANCELLED','EXPIRED','OUT_OF_SERVICE')
                   AND s.status='Draft'
                """, new { TenantId = scope.TenantId, TerminalId = scope.TerminalId }, cancellationToken: ct));
            orphans = rows.ToList();
        }
        var count = 0;
        // An abandon that returns false is skipped without counting. An exception stops the sweep
        // and skips the remaining orphans.
        foreach (var (sessionId, saleId) in orphans)
        {
            var abandoned = await _sales.AbandonUnfiscalizedSaleAsync(saleId, ct);
            if (abandoned)
            {
                count++;
                _log.LogWarning("kiosk_orphan_draft_abandoned session={SessionId} sale={SaleId}", sessionId, saleId);
            }
        }
        return count;
    }

    /// <summary>
    /// Saves a cart view and its totals with no row-version check, leaving CurrentSaleId and
    /// SaleIds unchanged.
    /// </summary>
    private Task<KioskSessionService.Row> StoreCartAsync(AuthenticatedScope scope, KioskSessionService.Row session, KioskCartView view, string state, CancellationToken ct)
        => _sessions.TransitionAsync(scope, session.Id, state, row =>
        {
            row.CartJson = System.Text.Json.JsonSerializer.Serialize(view, KioskSessionService.Json);
            row.CartTotalMinor = view.TotalMinor;
            row.ItemCount = view.Lines.Sum(l => l.Quantity);
        }, ct);

    /// <summary>
    /// Maps cart lines to sale lines by position. The third cart line updates line_no 3, and lines
    /// without a BundleId are skipped without shifting the numbering.
    /// </summary>
    private async Task TagBundleLinesAsync(string saleId, KioskCartView cart, CancellationToken ct)
    {
        using var conn = _factory.Create();
        conn.Open();
        for (var i = 0; i < cart.Lines.Count; i++)
        {
            var l = cart.Lines[i];
            if (l.BundleId is null) continue;
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE sale_lines SET bundle_id=@BundleId, bundle_group_id=@GroupId WHERE sale_id=@SaleId AND line_no=@LineNo",
                new { l.BundleId, GroupId = l.BundleGroupId, SaleId = saleId, LineNo = i + 1 }, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Turns stored cart lines back into pricing input, carrying the bundle fields. An empty
    /// modifier list becomes null.
    /// </summary>
    internal static List<KioskCartLineInput> ToInputs(KioskCartView cart)
        => cart.Lines.Select(l => new KioskCartLineInput(l.ProductId, l.Quantity, l.VariantId,
            l.Modifiers.Count == 0 ? null : l.Modifiers.Select(m => m.OptionId).ToList(), l.Note, l.BundleGroupId, l.BundleId)).ToList();

    /// <summary>
    /// A null Reason means checkout went ahead or was already in payment. CartWithIssues is set
    /// only for unavailable products, an order over the limit, or a rejected sale.
    /// </summary>
    public sealed record CheckoutOutcome(KioskSessionService.Row Session, string? Reason, KioskCartView? CartWithIssues)
    {
        public bool Blocked => Reason is not null;
    }
}
