/*
 * Parses stored report timestamps, treating values that carry no offset as UTC.
 */
using System.Globalization;

namespace Drabeno.LocalCore.Features.Reports;

internal static class ReportTimeHelper
{
    public static DateTimeOffset ParseUtc(string value)
    {
        try
        {
            return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }
        catch (FormatException ex)
        {
            // Wraps the FormatException with the offending text, so a corrupt row shows up in the
            // error. Other exceptions pass through unchanged.
            throw new InvalidOperationException(
                $"Rapor verisinde bozuk bir zaman damgası bulundu ve ayrıştırılamadı: '{value}'.", ex);
        }
    }

    /// <summary>
    /// Non-throwing variant: null or unparseable input returns false and leaves result at its
    /// default value.
    /// </summary>
    public static bool TryParseUtc(string? value, out DateTimeOffset result)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out result);
}
