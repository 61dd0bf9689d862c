/*
 * Prices a kiosk cart from its input lines, and only an over-long cart throws. Each line that
 * fails a check is reported as an issue and kept as a zero-priced placeholder. The catalog
 * products and the active happy-hour rules are loaded once before the loop, while modifiers are
 * resolved per line. Once every line is priced, valid lines that share a bundle group and bundle
 * id are priced together and their discount shares are taken off line totals. Subtotal, discount,
 * promotions and issues are then collected into one cart view.
 */
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Drabeno.LocalCore.Auth;
using Drabeno.LocalCore.Restaurant;

namespace Drabeno.LocalCore.Kiosk;

/// <summary>
/// Kiosk cart pricing. Prices INCLUDE modifier deltas and line happy-hour
/// (via the ModifierPricing/HappyHourPricing kernels) and bundle discounts.
/// Issues never abort; unknown products become unavailable lines, never a throw.
/// </summary>
public sealed class KioskPricingService
{
    /// <summary>
    /// Allowed quantity range per line is 1 to 99 inclusive, so 0 and 100 both give an
    /// "invalid_quantity" issue.
    /// </summary>
    public const int MaxLineQuantity = 99;
    public const int MaxLines = 100;

    private readonly KioskCatalogService _catalog;
    private readonly KioskBundleService _bundles;
    /// <summary>
    /// Supplies both the pricing instant and the local time zone used for happy-hour windows.
    /// </summary>
    private readonly TimeProvider _clock;

    public KioskPricingService(KioskCatalogService catalog, KioskBundleService bundles, TimeProvider clock)
    {
        _catalog = catalog;
        _bundles = bundles;
        _clock = clock;
    }

    /// <summary>
    /// Carries the shown view together with the raw input. Lines with HasIssue set are left out of
    /// bundle grouping.
    /// </summary>
    public sealed record PricedLine(
        KioskCartLineView View,
        KioskCartLineInput Input,
        long HappyHourDiscountMinor,
        IReadOnlyList<string> ModifierOptionIds,
        bool HasIssue,
        long BundleDiscountMinor = 0)
    {
        public long TotalDiscountMinor => HappyHourDiscountMinor + BundleDiscountMinor;
    }

    public sealed record PricedCart(KioskCartView View, IReadOnlyList<PricedLine> Lines)
    {
        /// <summary>
        /// True for per-line issues and for bundle issues added after the main loop.
        /// </summary>
        public bool HasIssues => View.Issues.Count > 0;
    }

    public async Task<PricedCart> PriceAsync(
        System.Data.IDbConnection conn, AuthenticatedScope scope,
        IReadOnlyList<KioskCartLineInput> inputs, CancellationToken ct)
    {
        if (inputs.Count > MaxLines)
            throw new KioskValidationException("KIOSK_CART_TOO_LARGE", $"Sepet en fazla {MaxLines} satır olabilir.", 400);

        // Read once, so every line is checked against the same happy-hour instant.
        var now = _clock.GetUtcNow();
        var products = await _catalog.LoadForPricingAsync(
            conn, scope, inputs.Select(i => i.ProductId).ToList(), ct);
        var happyHour = await HappyHourResolver.LoadActiveRulesAsync(
            conn, tx: null, scope: scope, ct: ct);

        var lines = new List<PricedLine>(inputs.Count);
        var issues = new List<KioskCartIssueView>();
        // Promotion key mapped to its summed amount. "HAPPY_HOUR" collects every line's happy-hour
        // discount, and each bundle gets its own "BUNDLE:" key.
        var promotions = new Dictionary<string, long>(StringComparer.Ordinal);
        long subtotal = 0, discount = 0;

        foreach (var input in inputs)
        {
            var lineId = LineIdFor(input);
            // Checks run in order and the first one that fails decides the single issue code for
            // the line.
            if (input.Quantity < 1 || input.Quantity > MaxLineQuantity)
            {
                issues.Add(new KioskCartIssueView(lineId, "invalid_quantity", null));
                lines.Add(Placeholder(lineId, input));
                continue;
            }
            if (!products.TryGetValue(input.ProductId, out var product))
            {
                issues.Add(new KioskCartIssueView(lineId, "product_unavailable", null));
                lines.Add(Placeholder(lineId, input));
                continue;
            }
            if (product.SoldOut)
            {
                issues.Add(new KioskCartIssueView(lineId, "sold_out", product.Name));
                lines.Add(Placeholder(lineId, input, product.Name));
                continue;
            }
            // An empty variant id counts as missing, just like null.
            if (product.HasVariants && string.IsNullOrEmpty(input.VariantId))
            {
                issues.Add(new KioskCartIssueView(lineId, "variant_required", product.Name));
                lines.Add(Placeholder(lineId, input, product.Name));
                continue;
            }

            // One resolve call per line, made without a transaction. Any error it returns is
            // reported as "modifier_required".
            var modifiers = await ModifierPricing.ResolveAsync(
                conn, null, scope: scope,
                productId: product.Id, optionIds: input.ModifierOptionIds, ct: ct);
            if (modifiers.IsError)
            {
                issues.Add(new KioskCartIssueView(lineId, "modifier_required", product.Name));
                lines.Add(Placeholder(lineId, input, product.Name));
                continue;
            }

            // Unit price includes modifier deltas. For example, base 1500 plus delta 250 gives
            // 1750, and quantity 2 gives a gross of 3500.
            var unit = product.BasePriceMinor + modifiers.Delta;
            if (unit < 0) // defensive: negative deltas must not produce negative unit prices
            {
                issues.Add(new KioskCartIssueView(lineId, "product_unavailable", product.Name));
                lines.Add(Placeholder(lineId, input, product.Name));
                continue;
            }

            var gross = unit * input.Quantity;
            var bp = await HappyHourResolver.ResolveBpAsync(
                happyHour, product.Id,
                () => Task.FromResult<string?>(product.CategoryId), now, _clock.LocalTimeZone);
            // The discount is worked out on the base price alone, so modifier deltas never get the
            // happy-hour rate. If Apply turned 1500 into 1200, the line would lose 300 per unit,
            // which is 600 at quantity 2, leaving a total of 2900.
            var hhDiscount = bp > 0
                ? (product.BasePriceMinor - HappyHourPricing.Apply(product.BasePriceMinor, bp)) * input.Quantity
                : 0L;
            var lineTotal = gross - hhDiscount;
            // Subtotal adds up gross amounts before discounts, and the cart total later subtracts
            // the summed discount.
            subtotal += gross;
            discount += hhDiscount;
            if (hhDiscount > 0)
                promotions["HAPPY_HOUR"] = promotions.GetValueOrDefault("HAPPY_HOUR") + hhDiscount;

            var view = new KioskCartLineView(
                LineId: lineId,
                ProductId: product.Id,
                VariantId: string.IsNullOrEmpty(input.VariantId) ? null : input.VariantId,
                Name: product.Name,
                Quantity: input.Quantity,
                UnitPriceMinor: unit,
                LineTotalMinor: lineTotal,
                Modifiers: modifiers.Options.Select(o => new KioskCartModifierView(o.OptionId, o.Name, o.PriceDelta)).ToList(),
                Note: Truncate(input.Note, 120),
                BundleGroupId: input.BundleGroupId,
                BundleId: input.BundleId);
            lines.Add(new PricedLine(view, input, hhDiscount,
                modifiers.Options.Select(o => o.OptionId).ToList(), HasIssue: false));
        }

        // Bundle pricing (groups of bundle-tagged lines; bundle name attached to the promotion)
        var bundleNames = new Dictionary<string, string>(StringComparer.Ordinal);
        // Each line is paired with its index in the list, so bundle results can replace the right
        // entry in the list.
        var groups = lines
            .Select((l, i) => (l, i))
            .Where(x => !x.l.HasIssue && x.l.Input.BundleId != null && x.l.Input.BundleGroupId != null)
            .GroupBy(x => (x.l.Input.BundleGroupId, x.l.Input.BundleId))
            .ToList();
        if (groups.Count > 0)
        {
            // Bundle definitions are loaded only when at least one bundle group exists.
            var definitions = await _bundles.ListAsync(conn, scope.TenantId, scope.BranchId, onlyActive: true, ct);
            var byId = definitions.ToDictionary(b => b.Id, StringComparer.Ordinal);
            foreach (var g in groups)
            {
                var members = g.ToList();
                // Item2 is the bundle id, which the filter has already made non-null. An id that
                // is unknown or inactive marks every member of the group as invalid.
                if (!byId.TryGetValue(g.Key.Item2!, out var def))
                {
                    foreach (var m in members) MarkBundleIssue(lines, issues, m.i, products);
                    continue;
                }
                // Only lines without issues are grouped, so each product id here is present in the
                // products map.
                var pricing = Kiosk.KioskBundleService.PriceGroup(def,
                    members.Select(m => (m.l.View.ProductId, m.l.View.Quantity,
                        products[m.l.View.ProductId].BasePriceMinor)).ToList());
                if (!pricing.Valid)
                {
                    foreach (var m in members) MarkBundleIssue(lines, issues, m.i, products);
                    continue;
                }
                // DiscountPerLine is read by position, in the same member order that was passed to
                // PriceGroup.
                for (var k = 0; k < members.Count; k++)
                {
                    var discountShare = pricing.DiscountPerLine[k];
                    if (discountShare <= 0) continue;
                    var li = members[k].i;
                    var pl = lines[li];
                    var view = pl.View with
                    {
                        LineTotalMinor = pl.View.LineTotalMinor - discountShare,
                        BundleDiscountMinor = discountShare,
                    };
                    lines[li] = pl with { View = view, BundleDiscountMinor = discountShare };
                    // Shares are added to the cart discount line by line. The promotion entry
                    // below is built from SavedMinor instead.
                    discount += discountShare;
                }
                if (pricing.SavedMinor > 0)
                {
                    var key = "BUNDLE:" + def.Id;
                    promotions[key] = promotions.GetValueOrDefault(key) + pricing.SavedMinor;
                    bundleNames[key] = def.Name;
                }
            }
        }

        // Bundle promotions are labelled with the bundle name, and fall back to the key when no
        // name was recorded.
        var applied = promotions
            .Select(kv => new KioskAppliedPromotionView(
                kv.Key,
                kv.Key == "HAPPY_HOUR" ? "Happy Hour" : bundleNames.GetValueOrDefault(kv.Key, kv.Key),
                kv.Value))
            .ToList();

        var cart = new KioskCartView(lines.Select(l => l.View).ToList(), subtotal, discount,
            subtotal - discount, applied, issues);
        return new PricedCart(cart, lines);
    }

    /// <summary>Category map for orders.KioskLines.CategoryId (reporting provenance).</summary>
    public async Task<IReadOnlyDictionary<string, string?>> CategoriesOfAsync(
        System.Data.IDbConnection conn, AuthenticatedScope scope, IReadOnlyList<string> productIds, CancellationToken ct)
    {
        // Uses the same catalog load as pricing, so products that fail to load do not appear in
        // the map.
        var map = await _catalog.LoadForPricingAsync(conn, scope, productIds, ct);
        return map.ToDictionary(kv => kv.Key, kv => (string?)kv.Value.CategoryId, StringComparer.Ordinal);
    }

    private static string LineIdFor(KioskCartLineInput input)
    {
        // Builds a fixed identity from product, variant, modifier ids sorted ordinally, note and
        // bundle tags. The same choices in a different modifier order give the same id. The note
        // goes in raw, so a difference in whitespace alone changes the id.
        var raw = string.Join('|',
            input.ProductId,
            input.VariantId ?? "",
            string.Join(',', (input.ModifierOptionIds ?? Array.Empty<string>()).OrderBy(x => x, StringComparer.Ordinal)),
            input.Note ?? "",
            // bundle tags participate in merge identity:
            input.BundleGroupId ?? "",
            input.BundleId ?? "");
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Keeps the first 16 hex characters, which are the first 8 bytes of the SHA-256 digest.
        return Convert.ToHexString(hash)[..16];
    }

    private static void MarkBundleIssue(List<PricedLine> lines, List<KioskCartIssueView> issues,
        int index, Dictionary<string, KioskCatalogService.PricedProduct> products)
    {
        var pl = lines[index];
        // Falls back to the name already in the view when the product is not in the map.
        var name = products.TryGetValue(pl.View.ProductId, out var p) ? p.Name : pl.View.Name;
        issues.Add(new KioskCartIssueView(pl.View.LineId, "bundle_invalid", name));
        // Only the issue flag changes, and the line's prices are left as they are.
        lines[index] = pl with { HasIssue = true };
    }

    /// <summary>
    /// Unit price and total are zero and modifiers are empty. The name is empty when the product
    /// was not found.
    /// </summary>
    private static PricedLine Placeholder(string lineId, KioskCartLineInput input, string? name = null) => new(
        new KioskCartLineView(lineId, input.ProductId, input.VariantId, name ?? "",
            input.Quantity, 0, 0, Array.Empty<KioskCartModifierView>(), Truncate(input.Note, 120),
            input.BundleGroupId, input.BundleId),
        input, 0, Array.Empty<string>(), HasIssue: true);

    // Trims, then truncates by character count (not by bytes).
    private static string? Truncate(string? s, int max) =>
        string.IsNullOrWhiteSpace(s) ? null : (s.Trim().Length <= max ? s.Trim() : s.Trim()[..max]);
}
