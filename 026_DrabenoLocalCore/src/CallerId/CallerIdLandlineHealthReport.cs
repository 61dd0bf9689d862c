/*
 * Carries one landline hardware report; a disconnect is flagged only for false, not null.
 */
namespace Drabeno.LocalCore.CallerId;

public sealed record CallerIdLandlineHealthReport(bool? HardwareConnected, string HardwareModel, string HardwareSerial, IReadOnlyList<int> LineSignals, string DllVersion, DateTimeOffset ReportedAt);
