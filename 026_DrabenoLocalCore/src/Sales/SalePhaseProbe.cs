using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace Drabeno.LocalCore.Sales;

/// <summary>
/// Satış hattının aşama sürelerini (hazırlık, başlık, satırlar, commit…) milisaniye histogramına yazar.
/// </summary>
public static class SalePhaseProbe
{
    private static readonly Meter Meter = new("Drabeno.LocalCore.Sales");
    private static readonly Histogram<double> Duration =
        Meter.CreateHistogram<double>("drabeno.sale.phase.duration", "ms");

    public static long Start() => Stopwatch.GetTimestamp();

    public static void Record(string phase, long start) =>
        Duration.Record(Stopwatch.GetElapsedTime(start).TotalMilliseconds, new KeyValuePair<string, object?>("phase", phase));
}
