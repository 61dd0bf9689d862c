/*
 * Resolves the report time zone through a fallback chain and turns UTC instants and half-open UTC
 * ranges into local calendar dates and dd.MM.yyyy text. InclusiveLocalDates is shared by
 * FormatRange and the file naming code, so the shown range and the file name agree on the days.
 */
using System.Globalization;

namespace Drabeno.Reporting.Export;

/// <summary>Yerel saat dilimi ve içerici tarih aralığı yardımcıları.</summary>
public static class ReportTime
{
	public const string DefaultTimeZoneId = "Europe/Istanbul";

	/// <summary>
	/// Resolved once when the type is initialised.
	/// </summary>
	public static readonly TimeZoneInfo Istanbul = Resolve(DefaultTimeZoneId);

	/// <summary>
	/// Tries the given id, then the IANA id, then the Windows id, skipping blank ones. If none is
	/// found, it returns a fixed UTC+3 zone with no daylight saving rules.
	/// </summary>
	public static TimeZoneInfo Resolve(string? timeZoneId)
	{
		foreach (var id in new[] { timeZoneId, DefaultTimeZoneId, "Turkey Standard Time" })
		{
			if (string.IsNullOrWhiteSpace(id))
			{
				continue;
			}

			try
			{
				return TimeZoneInfo.FindSystemTimeZoneById(id);
			}
			catch (TimeZoneNotFoundException)
			{
				// try next
			}
			catch (InvalidTimeZoneException)
			{
				// try next
			}
		}

		return TimeZoneInfo.CreateCustomTimeZone(DefaultTimeZoneId, TimeSpan.FromHours(3), "Türkiye", "Türkiye");
	}

	public static DateTime ToLocal(DateTimeOffset value, TimeZoneInfo zone)
	{
		var converted = TimeZoneInfo.ConvertTime(value, zone);
		// DateTime drops the offset and keeps the zone's wall-clock time.
		return converted.DateTime;
	}

	/// <summary>
	/// [fromUtc, toUtcExclusive) UTC aralığını yerel takvim günlerine çevirir (bitiş dahil gösterim için -1 tick).
	/// </summary>
	public static (DateOnly FromDate, DateOnly ToDate) InclusiveLocalDates(
		DateTimeOffset fromUtc,
		DateTimeOffset toUtcExclusive,
		TimeZoneInfo zone)
	{
		var fromDate = DateOnly.FromDateTime(ToLocal(fromUtc, zone));
		// Local midnight of day 1 up to local midnight of day 2 becomes 23:59:59.9999999 of day 1,
		// which is a single day. An empty or inverted range uses the start instead.
		var toBase = toUtcExclusive > fromUtc ? toUtcExclusive.AddTicks(-1) : fromUtc;
		var toDate = DateOnly.FromDateTime(ToLocal(toBase, zone));

		if (toDate < fromDate)
		{
			toDate = fromDate;
		}

		return (fromDate, toDate);
	}

	public static string FormatDateTime(DateTimeOffset value, TimeZoneInfo zone) =>
		ToLocal(value, zone).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);

	public static string FormatRange(DateTimeOffset fromUtc, DateTimeOffset toUtcExclusive, TimeZoneInfo zone)
	{
		var (fromDate, toDate) = InclusiveLocalDates(fromUtc, toUtcExclusive, zone);
		return FormatRange(fromDate, toDate);
	}

	public static string FormatRange(DateOnly from, DateOnly toInclusive)
	{
		var left = from.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
		// The same day gives a single date; otherwise the result is "dd.MM.yyyy – dd.MM.yyyy" with
		// an en dash.
		return from == toInclusive
			? left
			: $"{left} – {toInclusive.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)}";
	}
}
