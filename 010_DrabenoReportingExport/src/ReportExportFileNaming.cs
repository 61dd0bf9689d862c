/*
 * Builds download names of the form "prefix_yyyyMMdd-yyyyMMdd_terminal.ext" from a report title or
 * fixed prefix, an inclusive local date range and a terminal name. The UTC overloads first pass
 * through ReportTime.InclusiveLocalDates, so an exclusive end at local midnight names the previous
 * day. Slugify reduces titles to lowercase ASCII letters, digits and dashes, folding some Turkish
 * letters. Sanitize only replaces control, whitespace and OS-invalid file name characters, and it
 * keeps case and other letters. Both collapse runs of dashes and trim dashes at the ends, and an
 * empty result falls back to a fixed word.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Drabeno.Reporting.Export;

/// <summary>
/// Tarih + terminal ile benzersiz indirme adı (ör. detayli-rapor_20260610-20260710_14.pdf).
/// </summary>
public static partial class ReportExportFileNaming
{
	public const string TerminalFallback = "tum-terminaller";

	public static string BuildDetailedReportFileName(
		DateTimeOffset fromUtc,
		DateTimeOffset toUtc,
		TimeZoneInfo zone,
		string? terminalName,
		string fileExtension)
	{
		var (fromDate, toDate) = ReportTime.InclusiveLocalDates(fromUtc, toUtc, zone);
		var fromStamp = fromDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
		var toStamp = toDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
		var terminalPart = Sanitize(terminalName);
		if (terminalPart.Length == 0)
		{
			terminalPart = TerminalFallback;
		}

		// All leading dots are removed and the rest is lowercased, so ".PDF" and "pdf" both give
		// "pdf".
		var safeExt = fileExtension.TrimStart('.').ToLowerInvariant();
		return $"detayli-rapor_{fromStamp}-{toStamp}_{terminalPart}.{safeExt}";
	}

	/// <summary>Dinamik rapor dışa aktarma: {slug}_{yyyyMMdd}-{yyyyMMdd}_{terminal}.{ext}</summary>
	public static string BuildTableReportFileName(
		string reportTitle,
		DateTimeOffset fromUtc,
		DateTimeOffset toUtc,
		TimeZoneInfo zone,
		string? terminalName,
		string fileExtension)
	{
		var (fromDate, toDate) = ReportTime.InclusiveLocalDates(fromUtc, toUtc, zone);
		return BuildTableReportFileName(reportTitle, fromDate, toDate, terminalName, fileExtension);
	}

	/// <summary>
	/// Takes dates that are already local and inclusive, so no time zone conversion happens here.
	/// </summary>
	public static string BuildTableReportFileName(
		string reportTitle,
		DateOnly fromLocal,
		DateOnly toLocalInclusive,
		string? terminalName,
		string fileExtension)
	{
		var reportSlug = Slugify(reportTitle);
		if (reportSlug.Length == 0)
		{
			reportSlug = "rapor";
		}

		var fromStamp = fromLocal.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
		var toStamp = toLocalInclusive.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
		var terminalPart = Sanitize(terminalName);
		if (terminalPart.Length == 0)
		{
			terminalPart = TerminalFallback;
		}

		var safeExt = fileExtension.TrimStart('.').ToLowerInvariant();
		return $"{reportSlug}_{fromStamp}-{toStamp}_{terminalPart}.{safeExt}";
	}

	/// <summary>
	/// For example, "Satış Özeti 2" lowercases to "satış özeti 2" and folds to "satis-ozeti-2".
	/// </summary>
	private static string Slugify(string? value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return string.Empty;
		}

		var builder = new StringBuilder(value.Length);
		foreach (var ch in value.Trim().ToLowerInvariant())
		{
			var norm = ch switch
			{
				'ı' or 'i' or 'î' => 'i',
				'ş' => 's',
				'ğ' => 'g',
				'ç' => 'c',
				'ö' => 'o',
				'ü' => 'u',
				'â' => 'a',
				_ => ch
			};

			// Any other character, including non-ASCII letters not folded above and punctuation,
			// becomes a dash; "A & B" gives "a---b" before collapsing.
			builder.Append(norm is >= 'a' and <= 'z' or >= '0' and <= '9' ? norm : '-');
		}

		// Collapsing comes before trimming, so "--a--b--" becomes "a-b".
		return CollapseDashes().Replace(builder.ToString(), "-").Trim('-');
	}

	/// <summary>
	/// Taken from the running OS, so the same terminal name can sanitize differently on Windows and
	/// Unix.
	/// </summary>
	private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

	/// <summary>
	/// For example, "Kasa 1/A" becomes "Kasa-1-A", since "/" is invalid on every platform.
	/// </summary>
	public static string Sanitize(string? value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return string.Empty;
		}

		var builder = new StringBuilder(value.Length);
		foreach (var ch in value.Trim())
		{
			if (char.IsControl(ch) || Array.IndexOf(InvalidFileNameChars, ch) >= 0)
			{
				builder.Append('-');
				continue;
			}

			if (char.IsWhiteSpace(ch))
			{
				builder.Append('-');
				continue;
			}

			builder.Append(ch);
		}

		return CollapseDashes().Replace(builder.ToString(), "-").Trim('-');
	}

	/// <summary>
	/// Source-generated regex that matches runs of two or more dashes.
	/// </summary>
	[GeneratedRegex("-{2,}")]
	private static partial Regex CollapseDashes();
}
