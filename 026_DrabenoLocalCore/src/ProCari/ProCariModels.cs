using Drabeno.LocalCore.Sales;

namespace Drabeno.LocalCore.ProCari;

// ==== İstek gövdeleri ====

/// <summary>POST /api/pro-cari/{id}/make-pro — müşteriyi elle Pro yap.</summary>
public sealed record ProCariMakeProRequest(string RuleId, DateTimeOffset? StartDate, string Progression, string Reason);

/// <summary>POST /api/pro-cari/{id}/remove-pro — Pro yetkisini kaldır.</summary>
public sealed record ProCariRemoveProRequest(string Reason);

/// <summary>POST /api/pro-cari/{id}/change-rule — farklı kademeye taşı.</summary>
public sealed record ProCariChangeRuleRequest(string RuleId, string Reason);

/// <summary>POST /api/pro-cari/{id}/adjust — sipariş sayısı/harcama manuel ayarla (delta = pozitif veya negatif).</summary>
public sealed record ProCariAdjustmentRequest(long OrderDelta, long SpendDelta, string Reason);

/// <summary>POST /api/pro-cari/preview — önizleme (yalnızca hesaplar, kayıt yapmaz).</summary>
public sealed record ProCariPreviewRequest(string CariId, long TotalDiscount, List<CreateSaleLineRequest> Lines, string Channel);

// ==== Yanıt düğümleri ====

public sealed record ProCariLevelView(string DiscountType, long Value, string Text)
{
    /// <summary>
    /// Null in, null out, so an optional level such as the next one maps directly without a check
    /// at the call site.
    /// </summary>
    public static ProCariLevelView? From(ProCariLevel? l)
        => l is null ? null : new ProCariLevelView(l.DiscountType, l.Value, ProCariDiscountEngine.FormatLevel(l));
}

public sealed record ProCariProgressView(
    ProCariLevelView Current,
    ProCariLevelView? Next,
    long? OrdersToNextLevel,
    long? SpendToNextLevel,
    bool AtMaximum)
{
    /// <summary>
    /// The null-forgiving mark only silences the compiler; a null Current would still reach the
    /// response as null. Next is null whenever the progress has no next level.
    /// </summary>
    public static ProCariProgressView From(ProCariProgress p) => new(
        ProCariLevelView.From(p.Current)!,
        ProCariLevelView.From(p.Next),
        p.OrdersToNextLevel,
        p.SpendToNextLevel,
        p.AtMaximum);
}
