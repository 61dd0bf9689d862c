/*
 * Holds the scope and level records, basis-point money helpers and a validator that checks a
 * ProCariRule field by field. Rates are whole basis points, so 10_000 means 100%. Validate runs
 * every check without stopping and collects each failure through a local Err helper. Tiered models
 * go through ValidateTiers, and all others are checked on a single discount type and value. Both
 * paths use ValidateValue for amounts. A rule is valid when it has no errors, and warnings never
 * affect that.
 */
using Drabeno.Primitives;

namespace Drabeno.LocalCore.ProCari;

// ──────────────────────────────────────────────────────────────────────────────
// Kural modelleri ve doğrulama
// ──────────────────────────────────────────────────────────────────────────────

/// <summary>Kuralın kapsadığı alan — kategori ya da ürün.</summary>
public sealed record ProCariScope(string ScopeType, string ScopeId, string Mode);

public sealed record ProCariLevel(string DiscountType, long Value);

public static class ProCariMoney
{
    public const RoundingMode PercentRounding = RoundingMode.HalfUp;
    /// <summary>
    /// Scale for every rate in this file, so 1_500 basis points is 15%.
    /// </summary>
    public const long BasisPointsScale = 10_000;

    /// <summary>
    /// Returns zero for any non-positive base or rate. Otherwise it multiplies and then divides by
    /// the scale in HalfUp mode: 12_345 at 1_500 bp gives 18_517_500 / 10_000, which is 1851.75
    /// before rounding.
    /// </summary>
    public static long PercentOf(long baseAmount, long basisPoints)
    {
        if (baseAmount <= 0 || basisPoints <= 0) return 0;
        return MoneyMath.DivideRounded(baseAmount * basisPoints, BasisPointsScale, PercentRounding);
    }

    /// <summary>
    /// Same arithmetic as PercentOf, but the division uses RoundingMode.Up rather than HalfUp, so
    /// the fractional result is rounded in the Up direction.
    /// </summary>
    public static long CapByRate(long baseAmount, long basisPoints)
    {
        if (baseAmount <= 0 || basisPoints <= 0) return 0;
        return MoneyMath.DivideRounded(baseAmount * basisPoints, BasisPointsScale, RoundingMode.Up);
    }

    /// <summary>Fiili indirim oranı.</summary>
    public static long EffectiveRateBp(long discount, long baseAmount)
    {
        if (baseAmount <= 0) return 0;
        // This is the inverse of PercentOf, with the discount scaled up before dividing by the
        // base. For example, 1_852 off 12_345 gives 18_520_000 / 12_345, about 1500.2 before
        // rounding.
        return MoneyMath.DivideRounded(discount * BasisPointsScale, baseAmount, PercentRounding);
    }
}

public sealed record ProCariValidationIssue(string Field, string Code, string Message);

public sealed record ProCariValidationResult(
    IReadOnlyList<ProCariValidationIssue> Errors,
    IReadOnlyList<ProCariValidationIssue> Warnings)
{
    /// <summary>
    /// Only errors decide validity. A rule with warnings and no errors passes.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}

public static class ProCariRuleValidator
{
    public const int NameMaxLength = 100;
    /// <summary>
    /// At 50% or more, a value still passes but gets a warning.
    /// </summary>
    public const long HighPercentWarningBp = 5_000;
    public const int MaxTiers = 50;

    public static ProCariValidationResult Validate(ProCariRule rule)
    {
        var errors = new List<ProCariValidationIssue>();
        var warnings = new List<ProCariValidationIssue>();
        // Every check appends through this helper instead of returning, so one call reports all
        // problems at once.
        void Err(string field, string code, string message) => errors.Add(new(field, code, message));

        // The length limit applies to the trimmed name, so surrounding spaces are not counted.
        if (string.IsNullOrWhiteSpace(rule.Name)) Err("name", "NAME_REQUIRED", "Kural adı zorunludur");
        else if (rule.Name.Trim().Length > NameMaxLength)
            Err("name", "NAME_TOO_LONG", $"Kural adı en fazla {NameMaxLength} karakter olabilir");

        if (!ProCariModels.All.Contains(rule.Model)) Err("model", "MODEL_INVALID", "Geçersiz indirim modeli");
        if (!ProCariStackingPolicies.All.Contains(rule.StackingPolicy)) Err("stackingPolicy", "STACKING_INVALID", "Geçersiz birleşme politikası");
        if (!ProCariResetPolicies.All.Contains(rule.ResetPolicy)) Err("resetPolicy", "RESET_INVALID", "Geçersiz sıfırlama politikası");
        if (!ProCariSpendPeriods.All.Contains(rule.SpendPeriod)) Err("spendPeriod", "SPEND_PERIOD_INVALID", "Geçersiz harcama dönemi");

        // Tiered models are checked only on their tiers. The rule-level discount type, value and
        // progression fields are not examined for them.
        if (ProCariModels.IsTiered(rule.Model)) ValidateTiers(rule, Err, warnings);
        else
        {
            if (!ProCariDiscountTypes.All.Contains(rule.DiscountType))
                Err("discountType", "DISCOUNT_TYPE_INVALID", "İndirim türü yüzde ya da tutar olmalıdır");
            else ValidateValue("discountValue", rule.DiscountType, rule.DiscountValue, Err, warnings);

            if (rule.Model == "PROGRESSIVE")
            {
                if (rule.ProgressionStep <= 0) Err("progressionStep", "STEP_NOT_POSITIVE", "Her alışverişteki artış sıfırdan büyük olmalıdır");
                // A missing cap is an error. When present, the cap may not be below the starting
                // value and must also pass the same value rules as that value.
                if (rule.ProgressionCap is not { } cap) { Err("progressionCap", "CAP_REQUIRED", "Artan indirimde azami değer zorunludur"); }
                else
                {
                    if (cap < rule.DiscountValue) Err("progressionCap", "CAP_BELOW_INITIAL", "Azami değer başlangıç değerinden küçük olamaz");
                    // The cap's range check needs a known discount type. With an unknown type,
                    // only the comparison against the start value runs.
                    if (ProCariDiscountTypes.All.Contains(rule.DiscountType))
                        ValidateValue("progressionCap", rule.DiscountType, cap, Err, warnings);
                }
            }
        }

        if (rule.MinimumOrderAmount < 0) Err("minimumOrderAmount", "NEGATIVE", "Asgari sipariş tutarı negatif olamaz");
        if (rule.MinimumOrderCount < 0) Err("minimumOrderCount", "NEGATIVE", "Asgari sipariş sayısı negatif olamaz");
        if (rule.MaximumDiscountAmount is { } amap && amap <= 0) Err("maximumDiscountAmount", "NOT_POSITIVE", "Azami indirim tutarı sıfırdan büyük olmalıdır");
        // The rate must be in 1..10_000 basis points, so 0% is rejected and 100% is allowed.
        if (rule.MaximumDiscountRateBp is { } bp && (bp <= 0 || bp > ProCariMoney.BasisPointsScale))
            Err("maximumDiscountRate", "RATE_OUT_OF_RANGE", "Azami indirim oranı %0'dan büyük, %100'den küçük ya da eşit olmalıdır");

        if (rule.ValidFrom is { } from && rule.ValidUntil is { } until && until <= from)
            Err("validUntil", "VALIDITY_RANGE", "Bitiş tarihi başlangıç tarihinden sonra olmalıdır");

        // The pattern "is not > 0" also matches null, so a missing day count gets the same error
        // as zero or a negative count.
        if (rule.ResetPolicy == "INACTIVITY_DAYS" && rule.ResetInactivityDays is not > 0)
            Err("resetInactivityDays", "REQUIRED", "Kaç gün alışveriş yapılmazsa sıfırlanacağı girilmelidir");
        if (rule.ResetPolicy == "FIXED_DATE" && rule.ResetAnchorAt is null)
            Err("resetAnchorAt", "REQUIRED", "Sıfırlama tarihi girilmelidir");
        if (rule.SpendPeriod == "CUSTOM")
        {
            if (rule.SpendPeriodFrom is null || rule.SpendPeriodUntil is null)
                Err("spendPeriodFrom", "REQUIRED", "Özel dönem için başlangıç ve bitiş tarihi girilmelidir");
            else if (rule.SpendPeriodUntil <= rule.SpendPeriodFrom)
                Err("spendPeriodUntil", "PERIOD_RANGE", "Dönem bitişi başlangıçtan sonra olmalıdır");
        }

        if (rule.Channels.Count == 0) Err("channels", "CHANNEL_REQUIRED", "En az bir satış kanalı seçilmelidir");
        // Each unknown channel, including a repeated one, adds its own error.
        foreach (var c in rule.Channels.Where(c => !ProCariChannels.All.Contains(c)))
            Err("channels", "CHANNEL_INVALID", "Bilinmeyen satış kanalı: " + c);

        if (rule.BranchScope is not ("ALL" or "SELECTED"))
            Err("branchScope", "INVALID", "Geçersiz şube kapsamı");
        else if (rule.BranchScope == "SELECTED" && rule.BranchIds.Count == 0)
            Err("branchIds", "BRANCH_REQUIRED", "En az bir şube seçilmelidir");

        if (rule.ProductScope is not ("ALL" or "SELECTED"))
            Err("productScope", "INVALID", "Geçersiz ürün kapsamı");
        else if (rule.ProductScope == "SELECTED" && rule.Scopes.Count == 0)
            Err("scopes", "SCOPE_REQUIRED", "En az bir kategori ya da ürün seçilmelidir");

        foreach (var s in rule.Scopes)
        {
            if (s.ScopeType is not ("CATEGORY" or "PRODUCT"))
                Err("scopes", "SCOPE_TYPE_INVALID", "Kapsam kategori ya da ürün olmalıdır");
            if (s.Mode is not ("INCLUDE" or "EXCLUDE"))
                Err("scopes", "SCOPE_MODE_INVALID", "Kapsam dahil ya da hariç olmalıdır");
            if (string.IsNullOrWhiteSpace(s.ScopeId)) Err("scopes", "SCOPE_ID_REQUIRED", "Kapsam hedefi boş olamaz");
        }
        // Scopes are duplicates when both type and id match, whatever their mode, so including and
        // excluding the same product is rejected.
        if (rule.Scopes.GroupBy(s => (s.ScopeType, s.ScopeId)).Any(g => g.Count() > 1))
            Err("scopes", "SCOPE_DUPLICATE", "Aynı kategori/ürün iki kez seçilemez");

        if (rule.Priority is < 0 or > 10_000) Err("priority", "OUT_OF_RANGE", "Öncelik 0–10000 arasında olmalıdır");

        // Channels with an ordinal "ONLINE_" prefix, plus KIOSK and QR, count as automatic. Any
        // number of them adds just one warning.
        var automatic = rule.Channels.Where(c => c.StartsWith("ONLINE_", StringComparison.Ordinal)
            || c == "KIOSK" || c == "QR").ToList();
        if (automatic.Count > 0)
            warnings.Add(new("channels", "ONLINE_CHANNEL", "Online platform / kiosk / QR kanallarında otomatik indirim riskli olabilir"));

        return new ProCariValidationResult(errors, warnings);
    }

    private static void ValidateTiers(ProCariRule rule, Action<string, string, string> err, List<ProCariValidationIssue> warnings)
    {
        // With no tiers, the remaining tier checks are skipped, because they would have nothing to
        // check.
        if (rule.Tiers.Count == 0) { err("tiers", "TIER_REQUIRED", "En az bir kademe tanımlanmalıdır"); return; }
        if (rule.Tiers.Count > MaxTiers) err("tiers", "TOO_MANY_TIERS", $"En fazla {MaxTiers} kademe tanımlanabilir");
        // Two tiers with the same starting threshold are an error, whatever their discount values.
        if (rule.Tiers.GroupBy(t => t.ThresholdFrom).Any(g => g.Count() > 1))
            err("tiers", "TIER_DUPLICATE", "Aynı eşikten iki kademe olamaz");

        // Order-count tiers must start at 1 or more, while amount-based tiers may start at 0.
        var minimum = rule.Model == "ORDER_COUNT_TIERED" ? 1 : 0;
        foreach (var t in rule.Tiers)
        {
            if (t.ThresholdFrom < minimum)
                err("tiers", "TIER_THRESHOLD",
                    rule.Model == "ORDER_COUNT_TIERED" ? "Sipariş kademesi 1'den başlamalıdır" : "Kademe eşiği negatif olamaz");
            if (!ProCariDiscountTypes.All.Contains(t.DiscountType))
                err("tiers", "DISCOUNT_TYPE_INVALID", "Kademe indirim türü yüzde ya da tutar olmalıdır");
            else ValidateValue("tiers", t.DiscountType, t.DiscountValue, err, warnings, allowZero: true);
        }
    }

    private static void ValidateValue(string field, string type, long value, Action<string, string, string> err, List<ProCariValidationIssue> warnings, bool allowZero = false)
    {
        // A failing sign check returns early, so a negative percent never reaches the range check.
        if (value < 0 || (!allowZero && value == 0)) { err(field, "VALUE_NOT_POSITIVE", "İndirim değeri sıfırdan büyük olmalıdır"); return; }
        if (type == "PERCENT")
        {
            // The HIGH_PERCENT warning is added at most once per validation, even when the value,
            // the cap and several tiers all cross 50%.
            if (value > ProCariMoney.BasisPointsScale) err(field, "PERCENT_OUT_OF_RANGE", "Yüzde indirim %100'ü aşamaz");
            else if (value >= HighPercentWarningBp && warnings.All(w => w.Code != "HIGH_PERCENT"))
                warnings.Add(new(field, "HIGH_PERCENT", "%50 ve üzeri indirim tanımlıyorsunuz"));
        }
    }
}
