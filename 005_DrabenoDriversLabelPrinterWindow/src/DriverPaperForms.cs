using System.Collections.Concurrent;
using System.Drawing.Printing;
using System.Runtime.Versioning;

namespace Drabeno.Drivers.LabelPrinter.WindowsDriver;

/// <summary>
/// Match a requested label page size against the forms a specific printer's driver exposes.
/// User-defined forms are skipped; only the driver's own named forms are considered.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DriverPaperForms
{
    /// <summary>
    /// Sizes are compared in hundredths of an inch; driver forms defined in mm round on
    /// conversion, so allow a small tolerance.
    /// </summary>
    private const int ToleranceHundredthsInch = 4;

    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Keyed by printer and size; a null Form is cached too, so a printer without a match or an
    /// invalid printer is not re-queried until the TTL ends.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime FetchedUtc, PaperSize? Form)> Cache = new();

    /// <summary>
    /// The form whose size matches the requested label within tolerance, or null when the printer
    /// has none. Among several matches the closest one wins.
    /// </summary>
    public static PaperSize? PickMatching(
        IEnumerable<PaperSize> forms,
        int widthHundredthsInch,
        int heightHundredthsInch)
    {
        // Each axis must lie within tolerance; e.g. for 400x600, a 402x601 form (distance 3) beats
        // 396x600 (distance 4).
        return forms
            .Where(p => p.RawKind != 0 // RawKind 0 = DMPAPER_USER: user-defined forms are not matched
                && Math.Abs(p.Width - widthHundredthsInch) <= ToleranceHundredthsInch
                && Math.Abs(p.Height - heightHundredthsInch) <= ToleranceHundredthsInch)
            .OrderBy(p => Math.Abs(p.Width - widthHundredthsInch) + Math.Abs(p.Height - heightHundredthsInch))
            .FirstOrDefault();
    }

    /// <summary>
    /// The printer's matching form, from a 10-minute cache — enumerating paper sizes is a driver
    /// round-trip the render path must not pay per batch. Driver changes surface within the TTL.
    /// An invalid printer resolves to null.
    /// </summary>
    public static PaperSize? Find(PrinterSettings settings, int widthHundredthsInch, int heightHundredthsInch)
    {
        // e.g. a 4x6 inch label on printer "P" gives "P|400x600".
        var key = $"{settings.PrinterName}|{widthHundredthsInch}x{heightHundredthsInch}";
        // An expired entry is refetched and overwritten below.
        if (Cache.TryGetValue(key, out var hit) && DateTime.UtcNow - hit.FetchedUtc < CacheTtl)
            return hit.Form;

        PaperSize? form;
        try
        {
            form = PickMatching(settings.PaperSizes.Cast<PaperSize>(), widthHundredthsInch, heightHundredthsInch);
        }
        catch (Exception ex) when (ex is InvalidPrinterException or System.ComponentModel.Win32Exception)
        {
            form = null;
        }

        // Concurrent misses may both fetch; the later write replaces the earlier.
        Cache[key] = (DateTime.UtcNow, form);
        return form;
    }
}
