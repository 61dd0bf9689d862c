/*
 * Holds five word sets for classifying Ödeal payment and basket statuses. WithAdditions builds new
 * sets from Default plus extra words, and In checks a status against one set after passing both
 * sides through Normalize. The sets overlap, so one word can land in more than one category.
 */
namespace Drabeno.Drivers.Fiscal.OdealD2D;

/// <summary>
/// Ödeal ödeme ve sepet durumlarını tanımak için bilinen durum kelimeleri.
/// </summary>
public sealed partial record OdealStatusVocabulary(
    IReadOnlyCollection<string> PaymentSucceeded,
    IReadOnlyCollection<string> PaymentFailed,
    IReadOnlyCollection<string> PaymentCancelled,
    IReadOnlyCollection<string> BasketCompleted,
    IReadOnlyCollection<string> BasketCancelled)
{
    /// <summary>
    /// COMPLETED and PAID are both payment success and basket completion words, and CANCELLED
    /// appears in both cancellation sets.
    /// </summary>
    public static readonly OdealStatusVocabulary Default = new(
        ["SUCCESS", "SUCCEEDED", "SUCCESSFUL", "PAYMENT_SUCCEEDED", "APPROVED", "PAID", "COMPLETED", "BASARILI"],
        ["FAILED", "FAIL", "FAILURE", "PAYMENT_FAILED", "ERROR", "DECLINED", "REJECTED", "BASARISIZ"],
        ["CANCELLED", "CANCELED", "PAYMENT_CANCELLED", "VOIDED", "VOID", "REFUNDED", "IPTAL"],
        ["COMPLETED", "PAID", "CLOSED", "SUCCESS", "DONE", "TAMAMLANDI", "ODENDI"],
        ["CANCELLED", "CANCELED", "DELETED", "IPTAL"]);

    /// <summary>Varsayılan kelimelere yenilerini ekler.</summary>
    public static OdealStatusVocabulary WithAdditions(
        IEnumerable<string> succeeded,
        IEnumerable<string> failed,
        IEnumerable<string> cancelled,
        IEnumerable<string> basketCompleted,
        IEnumerable<string> basketCancelled) =>
        new(
            Merge(Default.PaymentSucceeded, succeeded),
            Merge(Default.PaymentFailed, failed),
            Merge(Default.PaymentCancelled, cancelled),
            Merge(Default.BasketCompleted, basketCompleted),
            Merge(Default.BasketCancelled, basketCancelled));

    internal static bool In(IReadOnlyCollection<string> set, string value)
    {
        // An empty normalized value never matches, even against a set holding empty entries.
        var normalized = Normalize(value);
        // Set entries are normalized on each call, so raw Default words compare like merged ones.
        return normalized.Length > 0
            && set.Any(s => string.Equals(Normalize(s), normalized, StringComparison.Ordinal));
    }

    /// <summary>
    /// Null additions count as none; defaults stay first, empties drop, and duplicates keep their
    /// first occurrence.
    /// </summary>
    internal static IReadOnlyCollection<string> Merge(IReadOnlyCollection<string> known, IEnumerable<string>? additions) =>
        known.Concat(additions ?? Array.Empty<string>())
            .Select(Normalize)
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
}
