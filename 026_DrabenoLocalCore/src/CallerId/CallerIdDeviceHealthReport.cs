/*
 * Carries one device's health flags; diagnostics raise codes only for explicit false, never null.
 */
namespace Drabeno.LocalCore.CallerId;

public sealed record CallerIdDeviceHealthReport(bool? CallLogPermission, bool? ScreeningRole, bool? BatteryOptimizationExempt, string LastNumberlessRingAt, DateTimeOffset ReportedAt);
