namespace Drabeno.Drivers.Scale.SelesWtp;

/// <summary>
/// Regex ile okunan ağırlıklar için kabul ve yazılımsal kararlılık kuralları.
/// </summary>
public static class SelesWeightPolicy
{
    public sealed record CapacityCheckResult(bool Accepted, string? ErrorCode, string? ErrorMessage);

    private static readonly CapacityCheckResult AcceptedResult = new(true, null, null);

    /// <summary>
    /// Negatif ağırlık ve (tanımlıysa) kapasiteyi aşan ağırlık reddedilir.
    /// </summary>
    public static CapacityCheckResult CheckCapacity(decimal weightKg, decimal? capacityKg)
    {
        if (weightKg < 0m)
            return new CapacityCheckResult(false, "SELES_NEGATIVE_WEIGHT",
                $"Terazi negatif agirlik bildirdi ({weightKg:0.###} kg). Kefeyi bosaltip teraziyi sifirlayin.");

        if (capacityKg is decimal capacity && weightKg > capacity)
            return new CapacityCheckResult(false, "SELES_OVER_CAPACITY",
                $"Agirlik terazi kapasitesini asiyor ({weightKg:0.###} kg > {capacity:0.###} kg).");

        return AcceptedResult;
    }

    /// <summary>
    /// Sondan geriye, birbirine tolerans içinde kalan ardışık örnekler sayılır: en az
    /// <paramref name="stableSampleCount"/> örnek ve en az <paramref name="minimumStableDurationMs"/>
    /// süre kapsıyorlarsa okuma kararlıdır.
    /// </summary>
    public static bool IsSoftwareStable(
        IReadOnlyList<(decimal WeightKg, DateTimeOffset ReceivedAt)> samples,
        int stableSampleCount,
        decimal toleranceKg,
        int minimumStableDurationMs)
    {
        var last = samples.Count - 1;
        if (last < 0)
            return false;

        decimal min = samples[last].WeightKg, max = min;
        var first = last;
        for (var i = last - 1; i >= 0; i--)
        {
            var lo = Math.Min(min, samples[i].WeightKg);
            var hi = Math.Max(max, samples[i].WeightKg);
            if (hi - lo > toleranceKg)
                break;
            (min, max, first) = (lo, hi, i);
        }

        return last - first + 1 >= stableSampleCount &&
               (samples[last].ReceivedAt - samples[first].ReceivedAt).TotalMilliseconds >= minimumStableDurationMs;
    }

    /// <summary>
    /// Ağırlık bir önceki bayraksız okumayla tolerans içinde aynıysa true; önceki okuma yoksa false.
    /// </summary>
    public static bool IsConsistentWithPrevious(decimal weightKg, decimal? previousKg, decimal toleranceKg) =>
        previousKg is decimal previous && Math.Abs(weightKg - previous) <= toleranceKg;
}
